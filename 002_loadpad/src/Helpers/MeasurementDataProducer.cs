/*
 * Keeps one InternalDataProducer per device name in a concurrent dictionary, along with global
 * status flags for the measurement session. Raw data is routed by its device name to that device's
 * producer, which is created on first use. IsMeasurementStarted and IsDisconnected push each
 * change down to every producer already registered, while the other logged flags only store and
 * log their value. Clear resets the producers and then the flags.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommonLib.Interfaces;
using loadpad.Interfaces;

namespace loadpad.Helpers;

public static class MeasurementDataProducer
{
    public static ConcurrentDictionary<string, InternalDataProducer> DictionaryDataProducer;

    private static bool isMeasurementStarted;

    public static bool IsLowBattery;

    private static bool connectionLost;

    private static bool corruptedData;

    public static bool IsBadMtu;

    private static bool _isDisconnected;

    private static bool fullReconnect;

    public static bool IsMeasurementStarted
    {
        get
        {
            return isMeasurementStarted;
        }
        set
        {
            // Acts only on a change of value, so producers are updated and a log line written once
            // per transition; producers created afterwards are not told by this setter.
            if (isMeasurementStarted != value)
            {
                isMeasurementStarted = value;
                foreach (InternalDataProducer item in DictionaryDataProducer.Values)
                {
                    item.IsMeasurementStarted = value;
                }

                App.Logger.WriteDebugLog("MeasurementDataProducer: IsMeasurementStarted = " + IsMeasurementStarted);
            }
        }
    }

    public static bool ConnectionLost
    {
        get
        {
            return connectionLost;
        }
        set
        {
            connectionLost = value;
            App.Logger.WriteDebugLog("MeasurementDataProducer: ConnectionLost = " + connectionLost);
        }
    }

    public static bool CorruptedData
    {
        get
        {
            return corruptedData;
        }
        set
        {
            corruptedData = value;
            App.Logger.WriteDebugLog("MeasurementDataProducer: CorruptedData = " + corruptedData);
        }
    }

    public static bool IsDisconnected
    {
        get
        {
            return _isDisconnected;
        }
        set
        {
            if (_isDisconnected != value)
            {
                _isDisconnected = value;
                foreach (InternalDataProducer item in DictionaryDataProducer.Values)
                {
                    item.IsDisconnected = value;
                }

                App.Logger.WriteDebugLog("MeasurementDataProducer: IsDisconnected = " + _isDisconnected);
            }
        }
    }

    public static bool FullReconnect
    {
        get
        {
            return fullReconnect;
        }
        set
        {
            fullReconnect = value;
            App.Logger.WriteDebugLog("MeasurementDataProducer: FullReconnect = " + fullReconnect);
        }
    }

    public static bool AnyDeviceWasRegistered => DictionaryDataProducer.Values.Any((InternalDataProducer producer) => producer.IsDeviceRegistered);

    static MeasurementDataProducer()
    {
        DictionaryDataProducer = new ConcurrentDictionary<string, InternalDataProducer>();
        // The dictionary is still empty here and both propagating flags are already false, so
        // Clear only resets and logs the remaining flags.
        Clear();
    }

    public static void Clear()
    {
        foreach (KeyValuePair<string, InternalDataProducer> item in DictionaryDataProducer)
        {
            item.Value.Clear();
        }

        // Runs after each producer has been cleared; if the flag is already false, the setter does
        // nothing.
        IsMeasurementStarted = false;
        ClearFlags();
    }

    public static void ClearFlags()
    {
        IsLowBattery = false;
        ConnectionLost = false;
        CorruptedData = false;
        IsBadMtu = false;
        IsDisconnected = false;
        FullReconnect = false;
    }

    public static InternalDataProducer GetDeviceProducer(string deviceName)
    {
        // ContainsKey followed by TryAdd can race with another thread; TryAdd then fails for one
        // of them, and both read back the single stored instance. A null name makes the indexer
        // throw ArgumentNullException, and an empty name is never added, so it throws
        // KeyNotFoundException unless such a key exists.
        if (!string.IsNullOrEmpty(deviceName) && !DictionaryDataProducer.ContainsKey(deviceName))
        {
            DictionaryDataProducer.TryAdd(deviceName, new InternalDataProducer());
        }

        return DictionaryDataProducer[deviceName];
    }

    public static void Produce(IRawMeasurementData rawData)
    {
        GetDeviceProducer(rawData.Device.DeviceName).Produce(rawData);
    }

    public static bool CanAddAcceleration()
    {
        // Acceleration is accepted only while a measurement runs, the battery is not low and at
        // least one producer reports a registered device.
        return IsMeasurementStarted && !IsLowBattery && AnyDeviceWasRegistered;
    }
}
