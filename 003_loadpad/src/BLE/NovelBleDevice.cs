/*
 * Drives one BLE pressure sensor through Android's GATT API. Connect opens a GATT link on the main
 * thread and passes the executor as the callback, and the On... handlers below take the resulting
 * events. A successful connection starts service discovery. OnServicesDiscovered then finds the
 * sensor service and queues reads of device info and sensor properties, the force-data
 * subscription, battery, RSSI and MTU. Every read, write and subscription is queued on the one
 * shared BleGattExecutor from the main thread, and gattProfile is swapped under lockObject. Read
 * results are parsed in OnCharacteristicRead into base-class properties, and force notifications
 * go to NotifyOnForceData.
 */
using System;
using System.Threading.Tasks;
using Android.Bluetooth;
using CommonLib.Classes;
using loadpad.BleNovel;
using loadpad.Classes;
using loadpad.Droid.BLE;
using loadpad.Droid.Helpers;
using loadpad.Interfaces;
using Xamarin.Forms;

namespace loadpad.BLE
{
    public sealed class NovelBleDevice : NovelBleDeviceBase, IAndroidBleDevice, IBleExecutorListener
    {
        /// <summary>
        /// Queues GATT operations and is also the callback handed to ConnectGatt. It is created
        /// once in Init and reused for every connection of this device.
        /// </summary>
        private BleGattExecutor executor;
        public int ActualSensorType = 1;
        /// <summary>
        /// Guards the replacement and closing of gattProfile, which both the main-thread connect
        /// code and the connection-state callback touch.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Sensor service found after discovery. Until OnServicesDiscovered finds it, subscription
        /// and sensor reads or writes through it return early.
        /// </summary>
        private BluetoothGattService novelService;
        /// <summary>
        /// Current GATT link. Each Connect replaces it, and a Disconnected state closes it and sets
        /// it to null.
        /// </summary>
        private BluetoothGatt gattProfile;

        /// <summary>
        /// Builds a device known only by its address. CheckDevice resolves the BluetoothDevice
        /// later, when Connect runs.
        /// </summary>
        public NovelBleDevice(NovelDevicesList owner, string id)
        {
            Init(owner);
            Address = id;
        }

        /// <summary>
        /// Used for scanned devices; setting Device copies its name and address and marks it
        /// discovered.
        /// </summary>
        public NovelBleDevice(NovelDevicesList owner, BluetoothDevice device, int rssi)
        {
            Init(owner);
            // Must come after Init, because Init resets Device to null.
            Device = device;
            Rssi = rssi;
        }

        private BluetoothDevice device;

        /// <summary>
        /// A non-null value marks the device discovered and copies Name and Address from it. Null
        /// only clears IsDiscovered and leaves the earlier Name and Address in place.
        /// </summary>
        public BluetoothDevice Device
        {
            get => device;

            set
            {
                device = value;
                IsDiscovered = device != null;
                if (IsDiscovered)
                {
                    Name = device.Name;
                    Address = device.Address;
                }
            }
        }

        /// <summary>
        /// Last MTU passed to OnMtuChanged; zero until one is reported.
        /// </summary>
        public int Mtu;

        /// <summary>
        /// Setup shared by both constructors: a fresh executor bound to this device, no GATT link
        /// and no resolved device.
        /// </summary>
        protected override void Init(NovelDevicesList owner)
        {
            base.Init(owner);

            executor = new BleGattExecutor(this);
            gattProfile = null;
            Device = null;
        }

        /// <summary>
        /// Looks up a method named refresh on the Java class of the profile by reflection and
        /// invokes it, so that service lookups are not served from a stale cache. A null profile, a
        /// missing method or any exception gives false, and exceptions are logged.
        /// </summary>
        private bool RefreshDeviceCache(BluetoothGatt profile)
        {
            try
            {
                if (profile == null) return false;

                var refresh = profile.Class.GetMethod("refresh");
                if (refresh != null)
                {
                    return (bool) refresh.Invoke(profile);
                }
            }
            catch (Exception e)
            {
                WriteDebugLog("An exception occurred while refreshing device: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Asks the manager for the device by Address when none is resolved. Device stays null if
        /// the manager has none, and Connect then gives up.
        /// </summary>
        private void CheckDevice()
        {
            if ((Device == null) || (!IsDiscovered))
            {
                Device = NovelBleManager.Manager.GetDevice(Address);
            }
        }

        /// <summary>
        /// Ignored while disposed, connecting or already connected. IsConnecting is set before the
        /// posted main-thread work, so a second call in the meantime returns early.
        /// </summary>
        public override void Connect(bool isManualConnection)
        {
            if (_disposed || IsConnecting || IsConnected) return;

            CheckDevice();
            if (Device == null) return;

            IsManualConnection = isManualConnection;
            IsConnecting = true;
            // An active discovery scan is cancelled before connecting; the result of the cancel is
            // only logged.
            if (BluetoothAdapter.DefaultAdapter.IsDiscovering)
                WriteDebugLog("Cancelling discovery... " + BluetoothAdapter.DefaultAdapter.CancelDiscovery());

            // The GATT work runs later on the main thread, so Connect returns before any link
            // exists.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // Any earlier link is disconnected and closed first, so only one GATT client
                    // stays open for this device. A failure here is logged and the new connection
                    // still goes ahead.
                    lock (lockObject)
                    {
                        gattProfile?.Disconnect();
                        gattProfile?.Close();
                    }
                }
                catch (Exception e)
                {
                    WriteDebugLog(e.Message);
                }

                lock (lockObject)
                {
                    // autoConnect is false, which asks for a direct connection over LE transport.
                    // The executor receives all GATT callbacks for this link.
                    gattProfile = Device.ConnectGatt(Android.App.Application.Context, false, executor, BluetoothTransports.Le);
                    if (gattProfile == null) return;

                    // The same flag holds each call's result only so it can be logged; none of the
                    // results changes the flow.
                    var refreshHere = gattProfile.RequestConnectionPriority(GattConnectionPriority.High);
                    WriteDebugLog("gattProfile.RequestConnectionPriority(): " + refreshHere);

                    refreshHere = gattProfile.Connect();
                    WriteDebugLog("gattProfile.Connect(): " + refreshHere);

                    refreshHere = false;
                    // Tries the cache refresh at most twice: i takes the values 1 and 2, and the
                    // loop stops at the first true.
                    for (int i = 1; !refreshHere && i < 3; i++)
                    {
                        refreshHere = RefreshDeviceCache(gattProfile);
                    }

                    WriteDebugLog("RefreshDeviceCache: " + refreshHere);
                }
            });

            WriteDebugLog("Connect");
        }

        /// <summary>
        /// Base bookkeeping runs at once, but the GATT disconnect is posted to the main thread. The
        /// profile is not closed here; that happens when OnConnectionStateChange receives the
        /// Disconnected state.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                lock (lockObject)
                {
                    gattProfile?.Disconnect();
                }
            });

            WriteDebugLog("Disconnect");
        }

        /// <summary>
        /// Turns force-data updates on or off for whichever of notify and indicate the force
        /// characteristic offers, and sets both if it has both. Does nothing before discovery has
        /// found the service.
        /// </summary>
        public override void SetupSubscription(bool value)
        {
            try
            {
                if ((novelService == null) || (gattProfile == null)) return;

                var forceCharacteristic = novelService.GetCharacteristic(Consts.NovelPedopedForceMeas.FromGuid());
                if (forceCharacteristic == null) return;

                var hasNotify = (forceCharacteristic.Properties & GattProperty.Notify) > 0;
                var hasIndicate = (forceCharacteristic.Properties & GattProperty.Indicate) > 0;

                if (hasNotify) EnableNotification(novelService, forceCharacteristic.Uuid.FromUuid(), value);

                if (hasIndicate) EnableIndication(novelService, forceCharacteristic.Uuid.FromUuid(), value);
            }
            catch (Exception e)
            {
                WriteDebugLog("SetupSubscription. ", e);
            }
        }

        /// <summary>
        /// Handles link-state changes from the GATT callback. Every exception is logged and
        /// swallowed, so none escapes into the callback.
        /// </summary>
        public void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            try
            {
                if (gatt == null) return;

                WriteDebugLog(string.Format("OnConnectionStateChange: GattStatus {0}, ProfileState {1}", status, newState));

                switch (newState)
                {
                    case ProfileState.Connected:
                        WriteDebugLog("Connected with status " + status);
                        // A Connected report that arrives after IsConnected is already set is
                        // ignored.
                        if (!IsConnected)
                        {
                            if (status == GattStatus.Success)
                            {
                                // Service discovery starts from the main thread. The started sound
                                // plays only when discovery starts while a measurement is already
                                // running.
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (gatt.DiscoverServices())
                                    {
                                        if (IsMeasurementStarted)
                                        {
                                            DependencyService.Get<IMainActivity>().PlaySound(FeedbackSoundType.Connect);
                                        }
                                    }
                                    else
                                        ConnectFailure("gatt.DiscoverServices failure", false);
                                });
                            }
                            else
                                ConnectFailure("GattStatus " + status);
                        }
                        break;
                    case ProfileState.Disconnected:
                        WriteDebugLog("Disconnect with status " + status);
                        // Base disconnect bookkeeping runs only for a fully connected device. The
                        // profile is closed and dropped in both branches below.
                        if (IsConnected) Disconnect();
                        // An attempt that ended is no longer connecting, so the retry below runs.
                        IsConnecting = false;
                        // The four listed status codes close the profile and may play a sound and
                        // reconnect; any other status only closes it.
                        switch ((int) status)
                        {
                            case 8:
                            case 22:
                            case 62:
                            case 133:
                            {
                                lock (lockObject)
                                {
                                    gattProfile?.Close();
                                    gattProfile = null;
                                }
                                if(IsMeasurementStarted)
                                {
                                    // Only two of the four codes play the stopped sound, and only
                                    // during a measurement.
                                    if (((int)status == 8) || ((int)status == 62))
                                    {
                                        DependencyService.Get<IMainActivity>().PlaySound(FeedbackSoundType.Disconnect);
                                    }
                                }
                                // Reconnects as a non-manual connection. Connect builds a new
                                // profile, because the old one is already closed and null.
                                if (NeedReconnect) Connect(false);
                            }
                                break;

                            default:
                            {
                                lock (lockObject)
                                {
                                    gattProfile?.Close();
                                    gattProfile = null;
                                }
                            }
                                break;
                        }
                        break;
                    case ProfileState.Connecting:
                        NotifyOnConnecting(this);
                        break;
                    default:
                        WriteDebugLog("switch (newState) - default");
                        break;
                }
            }
            catch (Exception e)
            {
                WriteDebugLog("OnConnectionStateChange. ", e);
            }
        }

        private void GetPedopedService(BluetoothGatt gatt)
        {
            novelService = gatt.GetService(Consts.NovelPedopedService.FromGuid());
        }

        /// <summary>
        /// Two status codes end the attempt as a connect failure. If the sensor service is missing,
        /// the cache is refreshed once and the same gatt is asked again before the device is
        /// rejected.
        /// </summary>
        public void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            if (((int) status == 257) || ((int) status == 129))
            {
                ConnectFailure("OnServicesDiscovered");
                return;
            }

            WriteDebugLog("Discovered");
            GetPedopedService(gatt);
            if (novelService == null)
            {
                RefreshDeviceCache(gattProfile);
                GetPedopedService(gatt);
                if (novelService == null)
                {
                    ConnectFailure("Not novel device!");
                    return;
                }
            }

            // The startup operations are only queued here, and their results arrive later.
            // IsConnected is set even if queuing throws, after the error has been tracked.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    ReadCommonCharacteristics();
                    RefreshCharacteristics();
                    SetupSubscription(true);
                    ReadBatteryLevel();
                    ReadRssi();
                    ChangeMtu();
                }
                catch (Exception e)
                {
                    Helpers.Utilities.TrackError(e, new []{new System.Collections.Generic.KeyValuePair<string, string>("Error in OnServicesDiscovered", Name)});
                }
                IsConnected = true;
            });
        }

        /// <summary>
        /// Re-reads the sensor properties, which refills the sensor count, timing, layout and
        /// calibration fields in OnCharacteristicRead.
        /// </summary>
        public override void RefreshCharacteristics()
        {
            ReadCharacteristic(novelService, Consts.NovelPedopedSensorProperties);
        }

        public void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            // Only the force characteristic is forwarded, as raw bytes without parsing.
            if (IsForceCharacteristic(characteristic)) NotifyOnForceData(this, characteristic.GetValue());
        }

        /// <summary>
        /// Dispatches a finished read by characteristic UUID. After every successful read, device
        /// info is announced whenever all five version strings are non-empty, so the announcement
        /// can repeat. Each failed read queues the same read again.
        /// </summary>
        public void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            if ((characteristic == null) || (characteristic.Uuid == null) || (characteristic.Service == null))
            {
                WriteDebugLog("Characteristic is NULL");
                return;
            }

            const GattFormat bt16bit = GattFormat.Uint16;

            if (status == GattStatus.Success)
            {
                if (characteristic.Uuid.AreEqual(Consts.NovelPedopedSensorProperties))
                {
                    // Byte layout: 0 sensor count, 1 measurements per update, 2-3 a 16-bit time
                    // per frame, 4 location, 5 layout, 6 type, 7 resolution. A count of zero is
                    // treated as a bad read and ends the connection.
                    SensorCount = Convert.ToByte(characteristic.GetIntValue(GattFormat.Uint8, 0));
                    if (SensorCount == 0)
                    {
                        ConnectFailure("Error reading properties!");
                        return;
                    }

                    MeasPerUpdate = (int) characteristic.GetIntValue(GattFormat.Uint8, 1);
                    TimePerFrame = Convert.ToByte(characteristic.GetIntValue(bt16bit, 2));
                    SensorLocation = (int) characteristic.GetIntValue(GattFormat.Uint8, 4);
                    MultiSensorLayout = Convert.ToByte(characteristic.GetIntValue(GattFormat.Uint8, 5));
                    SensorType = Convert.ToByte(characteristic.GetIntValue(GattFormat.Uint8, 6));
                    Resolution = (int) characteristic.GetIntValue(GattFormat.Uint8, 7);
                    // When IsNewProtocol holds, byte 8 gives the offset where the calibration
                    // block starts and bytes 9-10 give the sensor technology. From that offset
                    // come SensorCount 16-bit calibration values, then the zero values. For
                    // example, offset 12 with 3 sensors reads calibration at 12, 14 and 16, and
                    // the zero values start at 18.
                    if (IsNewProtocol())
                    {
                        offsetCalibrationZero = (int) characteristic.GetIntValue(GattFormat.Uint8, 8);
                        LibUtilities.Utility.WriteDebugLog("OffsetCalibrationZero = " + offsetCalibrationZero);
                        SensorTechnology = (short) (int) characteristic.GetIntValue(bt16bit, 9);
                        CalibrationValues = new short[SensorCount];
                        ZeroValues = new int[SensorCount];
                        var pos = offsetCalibrationZero;
                        for (var i = 0; i < SensorCount; i++)
                        {
                            // GetIntValue yields null when the offset is past the end of the
                            // payload, and that missing value is stored as 0.
                            var calibrationValue = characteristic.GetIntValue(bt16bit, pos)?.IntValue() ?? 0;
                            CalibrationValues[i] = (short) calibrationValue;
                            pos += 2;
                        }

                        for (var i = 0; i < SensorCount; i++)
                        {
                            // Each zero value is 3 bytes wide: a 16-bit low part and a high byte.
                            var zeroValue = (characteristic.GetIntValue(bt16bit, pos)?.IntValue() ?? 0) | (characteristic.GetIntValue(GattFormat.Uint8, pos + 2)?.IntValue() ?? 0) << 16;
                            ZeroValues[i] = zeroValue;
                            pos += 3;
                        }
                    }

                    // Runs only after a valid properties read, once the fields above are set.
                    SetDefaultColors(SensorLocation);
                    CheckScanPeriod();
                }
                else if (characteristic.Uuid.AreEqual(Consts.BatteryLevel))
                {
                    BatteryLevel = (int) characteristic.GetIntValue(GattFormat.Uint8, 0);
                    WriteDebugLog(string.Format("BatteryLevel {0}", BatteryLevel));
                }
                else if (characteristic.Uuid.AreEqual(Consts.ModelNumber))
                {
                    modelName = characteristic.GetStringValue(0);
                }
                else if (characteristic.Uuid.AreEqual(Consts.ManufacturerName))
                {
                    manufacturerName = characteristic.GetStringValue(0);
                }
                else if (characteristic.Uuid.AreEqual(Consts.HardwareRevision))
                {
                    hardwareVersion = characteristic.GetStringValue(0);
                }
                else if (characteristic.Uuid.AreEqual(Consts.SoftwareRevision))
                {
                    SoftwareVersion = characteristic.GetStringValue(0);
                }
                else if (characteristic.Uuid.AreEqual(Consts.FirmwareRevison))
                {
                    internalVersion = characteristic.GetStringValue(0);
                    WriteDebugLog("internalVersion " + internalVersion);
                }

                WriteDebugLog("Novel read " + characteristic.Uuid);
                if ((modelName != "") && (manufacturerName != "") && (hardwareVersion != "") && (SoftwareVersion != "") && (internalVersion != ""))
                {
                    NotifyOnDeviceInfoAvailable();
                }
            }
            else
            {
                WriteDebugLog("Failed reading characteristic " + characteristic.Uuid);
                ReadCharacteristic(characteristic.Service, characteristic.Uuid.FromUuid());
            }
        }

        /// <summary>
        /// Rssi is updated only on success; a failed reading is only logged.
        /// </summary>
        public void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
            if (status == GattStatus.Success)
            {
                Rssi = rssi;
            }

            WriteDebugLog("OnReadRemoteRssi: " + status + ", rssi: " + rssi);
        }

        /// <summary>
        /// Settings commands go to the settings characteristic; a null or empty payload is dropped
        /// without a write.
        /// </summary>
        protected override void Send(byte[] data)
        {
            if ((data != null) && (data.Length > 0)) WriteService(novelService, Consts.NovelPedopedSensorSettings, data);
        }

        private bool IsForceCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            return JavaHelpers.AreEqual(characteristic?.Uuid, Consts.NovelPedopedForceMeas);
        }

        /// <summary>
        /// BatteryLevel is -1 until OnCharacteristicRead stores a new value. If the battery service
        /// is missing, ReadService ignores the null service and the level stays -1.
        /// </summary>
        public override void ReadBatteryLevel()
        {
            BatteryLevel = -1;
            if (gattProfile != null) ReadCharacteristic(gattProfile.GetService(Consts.ServiceBattery.FromGuid()), Consts.BatteryLevel);
        }

        /// <summary>
        /// Same path as ReadDescriptor, with Guid.Empty in place of a descriptor UUID.
        /// </summary>
        public void ReadCharacteristic(BluetoothGattService service, Guid characteristicGuid)
        {
            WriteDebugLog("Read " + characteristicGuid);
            ReadService(service, characteristicGuid, Guid.Empty);
        }

        /// <summary>
        /// Queues the five device-information reads and returns at once. True only means they were
        /// queued; the values arrive later in OnCharacteristicRead.
        /// </summary>
        public override Task<bool> ReadCommonCharacteristics()
        {
            if (gattProfile == null) return Task.FromResult(false);

            var service = gattProfile.GetService(Consts.ServiceDeviceInfo.FromGuid());
            foreach (var guid in new[] {Consts.ModelNumber, Consts.ManufacturerName, Consts.HardwareRevision, Consts.SoftwareRevision, Consts.FirmwareRevison})
            {
                ReadCharacteristic(service, guid);
            }

            return Task.FromResult(true);
        }

        public void ReadDescriptor(BluetoothGattService service, Guid characteristicGuid, Guid descriptorGuid)
        {
            ReadService(service, characteristicGuid, descriptorGuid);
        }

        /// <summary>
        /// A null service is ignored, but a missing GATT profile disconnects the device. The read
        /// is queued and the executor is run on the main thread, and a false result from Execute
        /// also disconnects.
        /// </summary>
        private void ReadService(BluetoothGattService service, Guid characteristicGuid,
            Guid descriptorGuid)
        {
            if (service == null) return;

            if (gattProfile == null)
            {
                WriteDebugLog("readService: BluetoothAdapter not initialized");
                Disconnect();
                return;
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.Read(service, characteristicGuid, descriptorGuid);
                if (!executor.Execute(gattProfile)) Disconnect();
            });
        }

        /// <summary>
        /// Follows the same rules as ReadService, for a write.
        /// </summary>
        public void WriteService(BluetoothGattService service, Guid characteristicGuid, byte[] value)
        {
            if (service == null) return;

            if (gattProfile == null)
            {
                WriteDebugLog("writeService: BluetoothAdapter not initialized");
                Disconnect();
                return;
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.Write(service, characteristicGuid, value);
                if (!executor.Execute(gattProfile)) Disconnect();
            });
        }

        /// <summary>
        /// Unlike reads and writes, a false result from Execute here does not disconnect.
        /// </summary>
        private void EnableNotification(BluetoothGattService service, Guid characteristicGuid, bool enabled)
        {
            if (service == null) return;

            if (gattProfile == null)
            {
                WriteDebugLog("enableNotification: BluetoothAdapter not initialized");
                Disconnect();
                return;
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.EnableNotification(service, characteristicGuid, enabled);
                executor.Execute(gattProfile);
            });
        }

        private void EnableIndication(BluetoothGattService service, Guid characteristicGuid, bool enabled)
        {
            if (service == null) return;

            if (gattProfile == null)
            {
                WriteDebugLog("enableNotification: BluetoothAdapter not initialized");
                Disconnect();
                return;
            }

            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.EnableIndication(service, characteristicGuid, enabled);
                executor.Execute(gattProfile);
            });
        }

        /// <summary>
        /// Queued without checking gattProfile, so it has to be called once a link exists.
        /// </summary>
        public void ReadRssi()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.ReadRssi();
                executor.Execute(gattProfile);
            });
        }

        /// <summary>
        /// Queued like ReadRssi; Mtu changes only when OnMtuChanged is called.
        /// </summary>
        private void ChangeMtu()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                executor.ChangeMtu();
                executor.Execute(gattProfile);
            });
        }

        /// <summary>
        /// Base cleanup runs first; then the executor and the Java wrappers for the service and
        /// profile are disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            executor?.Dispose();
            novelService?.Dispose();
            gattProfile?.Dispose();
        }

        public void OnMtuChanged(int mtu)
        {
            Mtu = mtu;
        }
    }
}
