/*
 * Turns raw BLE parcels from one insole device into per-frame measurement records and stores them
 * in the FileListClass.FLC list for that device. It also keeps that list aligned in time with the
 * wall clock and with the other side's list. Produce is the single entry point: it binds the
 * device on the first accepted parcel, back-fills lost parcels through RecoverLostFrames, splits
 * the parcel into frames, and runs desync checks that pad the list with copied frames when it lags
 * or trim its tail when it runs ahead. After a reconnect, the WasReconnected and
 * SynchronizeAfterReconnect flags make following frames be dropped until a check realigns the
 * list. Some state is static and so shared by every producer: the latest left and right parcel
 * numbers, the desync lock, the synchronized flag and StConnectTime.
 */
using System;
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Interfaces;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using LibGlobalSettings = CommonLib.Classes.LibGlobalSettings;

namespace loadpad.Helpers
{
    public class InternalDataProducer : IDataProducer
    {
        /// <summary>
        /// Serializes Produce calls on this instance only. The desync checks also take the static
        /// desyncLocker, which every instance shares, so the left and right producers cannot run
        /// those sections at the same moment.
        /// </summary>
        private readonly object produceLocker = new object();
        private bool _isMeasurementStarted;
        private static readonly object desyncLocker = new object();
        /// <summary>
        /// Milliseconds between desync checks. It is turned into desyncCounter only at registration
        /// in Produce, so values the checks assign later do not change desyncCounter for the device
        /// already registered.
        /// </summary>
        private float desyncInterval = 30000f;
        /// <summary>
        /// -1 means no parcel has been recorded or the measurement is stopped; RecoverLostFrames
        /// does nothing while it holds this value.
        /// </summary>
        private int lastParcelNumber = -1;

        //new desync parameters:
        internal  int desyncCounter;
        /// <summary>
        /// Running total of parcels back-filled by RecoverLostFrames; only Clear resets it.
        /// </summary>
        public int SkippedParcelsCount;
        /// <summary>
        /// Latest parcel numbers reported by the left and right devices. They are static, so each
        /// producer can read the other side's value, as CheckDesyncLong2 does.
        /// </summary>
        private static ushort FirstParcelNum = 0;
        private static ushort SecondParcelNum = 0;
        private IBleDevice _device;
        private bool _synchronizeAfterReconnect;
        /// <summary>
        /// Counts parcels processed while Device.NotEmptyCount holds; the periodic desync checks
        /// fire when it is a multiple of 15 or 75.
        /// </summary>
        private int packetCount = 0;
        /// <summary>
        /// Static flag shared by all producers. CheckDesync sets it when a post-reconnect
        /// synchronization completes and requires it for its fast-resync branch after a device
        /// stop.
        /// </summary>
        private static bool _isSynchronized = false;

        public bool IsMeasurementStarted
        {
            get => _isMeasurementStarted;
            set
            {
                _isMeasurementStarted = value;
                LastParcelNumber = IsMeasurementStarted ? 1 : -1; //fix to ""delete unexpectded part of the device""  
                App.Logger.WriteDebugLog($"{Device?.DeviceName} InternalDataProducer: IsMeasurementStarted = {_isMeasurementStarted}");
            }
        }

        public int LastParcelNumber
        {
            get => lastParcelNumber;
            set
            {
                lastParcelNumber = value;
                App.Logger.WriteDebugLog($"{Device?.DeviceName} InternalDataProducer: LastParcelNumber = {lastParcelNumber}");
            }
        }

        /// <summary>
        /// Zero while no device is bound.
        /// </summary>
        public int TotalFramesCount => Device?.TotalFramesCount ?? 0;

        internal IBleDevice Device
        {
            get => _device;
            // Every newly assigned device starts with a zero frame count, so counts from an
            // earlier measurement on the same device object do not carry over.
            set
            {
                _device = value;
                if (_device != null)
                {
                    _device.TotalFramesCount = 0;
                }
            }
        }

        /// <summary>
        /// While true, Produce drops incoming frames when the device has data and runs a per-frame
        /// desync check; the checks set it back to false once the list is realigned.
        /// </summary>
        public bool SynchronizeAfterReconnect
        {
            get => _synchronizeAfterReconnect;
            set
            {
                _synchronizeAfterReconnect = value;
                App.Logger.WriteDebugLog($"{Device?.DeviceName} InternalDataProducer: SynchronizeAfterReconnect = {SynchronizeAfterReconnect}");
            }
        }

        private bool isDeviceRegistered;

        /// <summary>
        /// Static copy of ReceiveConTime from the most recent registration by any producer.
        /// </summary>
        public static DateTime StConnectTime;

        /// <summary>
        /// Setting it to true stamps the bound device's start time; setting it to false leaves
        /// StartTime unchanged.
        /// </summary>
        public bool IsDeviceRegistered
        {
            get => isDeviceRegistered;
            set
            {
                isDeviceRegistered = value;
                if (isDeviceRegistered && Device != null)
                {
                    Device.StartTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Frames per parcel, fixed at registration as forces length divided by sensor count; stays
        /// 1 when the first parcel carries no forces.
        /// </summary>
        public int FramesInParcel;
        /// <summary>
        /// Set outside this class when the link was re-established; Produce reads it and clears it
        /// after every accepted parcel.
        /// </summary>
        public bool WasReconnected = false;

        /// <summary>
        /// Estimated time of the first frame, that is registration time minus one parcel's
        /// duration. Every desync check measures elapsed time from it.
        /// </summary>
        public DateTime ReceiveConTime { get; set; }

        public DateTime DisconnectTime { get; set; }

        /// <summary>
        /// True when RecoverLostFrames inserted frames during the current Produce call; that
        /// suppresses CheckDesyncLong3Updated for the parcel.
        /// </summary>
        private bool _wasRecoveredFrame;

        private bool _isDisconnected;
        /// <summary>
        /// Countdown after a reconnect. -1 means idle; from the reconnect parcel on, it counts
        /// parcels, and lost-frame recovery stays off until it passes 10.
        /// </summary>
        public int SilentRecover = -1;

        public bool IsDisconnected
        {
            get => _isDisconnected;
            set
            {
                _isDisconnected = value;
                App.Logger.WriteDebugLog($"{Device?.DeviceName} InternalDataProducer: IsDisconnected = {_isDisconnected}");
            }
        }

        public InternalDataProducer()
        {
            // Runs the property setters, so construction already writes debug log lines.
            Clear();
        }

        /// <summary>
        /// Resets per-measurement state. It leaves Device, ReceiveConTime, desyncCounter and the
        /// static parcel numbers and synchronized flag untouched. Because IsDeviceRegistered
        /// becomes false, the first parcel after the measurement is started again re-registers the
        /// device.
        /// </summary>
        public void Clear()
        {
            IsMeasurementStarted = false;
            LastParcelNumber = -1;
            if (Device != null)
            {
                Device.TotalFramesCount = 0;
            }
            SkippedParcelsCount = 0;
            IsDeviceRegistered = false;
            packetCount = 0;
            WasReconnected = false;
            desyncInterval = 30000f;

            SignalRcount = 0;
            SignalRFrameCount = 0;
            SynchronizeAfterReconnect = false;

            SilentRecover = -1;
        }

        /// <summary>
        /// Handles one parcel under produceLocker, ignoring it while the measurement is stopped or
        /// when it is a service packet. The order matters. Registration comes first because Device,
        /// FramesInParcel and ReceiveConTime are set there. The lost-frame check runs before the
        /// loop adds the new frames, so recovered frames are added ahead of them.
        /// </summary>
        public void Produce(IRawMeasurementData rawData)
        {
            lock (produceLocker)
            {
                var isNewDevice = false;
                // Reset on each call so that only recovery within this parcel can veto the
                // 75-parcel check.
                _wasRecoveredFrame = false;
                if (!IsMeasurementStarted)
                {
                    return;
                }

                if (rawData.IsService)
                {
                    return;
                }

                // The first accepted parcel after Clear binds the producer to its device and
                // derives the timing constants from it.
                if (!IsDeviceRegistered)
                {
                    Device = rawData.Device;
                    FileListClass.FLC.GetDataList(Device.DeviceName);
                    
                    IsDeviceRegistered = true;
                    

                    //new desync parameters
                    desyncCounter = (int)(desyncInterval / rawData.Device.StoredScanPeriod);

                    // Example: 24 force values from an 8-sensor device give 3 frames per parcel.
                    // At a 10 ms scan period, desyncCounter is 30000 / 10 = 3000 frames.
                    FramesInParcel = 1;
                    if (rawData.Forces.Length != 0 && Device != null)
                    {
                        FramesInParcel = Convert.ToInt16(rawData.Forces.Length / Device.SensorCount);
                    }

                    isNewDevice = true;

                    // Backdating by one parcel counts the first parcel's frames as already
                    // elapsed; 3 frames at 10 ms put ReceiveConTime 30 ms before now.
                    ReceiveConTime = DateTime.Now - TimeSpan.FromMilliseconds(FramesInParcel * rawData.Device.StoredScanPeriod);
                    StConnectTime = ReceiveConTime;

                    Device.TotalFramesCount = 0; //resetting frame counter, becuase of handling MAC SidMac for Android 9 devices
                }

                // Records this side's parcel number in the static fields used for the cross-side
                // comparison.
                if (rawData.Device.LeftRight == LeftRightEnum.Left)
                {
                    FirstParcelNum = rawData.CurrentParcelNumber;
                } 
                else if (rawData.Device.LeftRight == LeftRightEnum.Right)
                {
                    SecondParcelNum = rawData.CurrentParcelNumber;
                }

                //checking and recovering lost frames due to BLE connection lags (if count is > 0 and not recovering):
                if (WasReconnected == false && (SilentRecover > 10 || SilentRecover < 0))
                {
                    // Runs only when no reconnect is flagged and SilentRecover is idle (-1) or
                    // past 10. Trace: the reconnect parcel takes the else branch and ends with
                    // SilentRecover 0. The next eleven parcels (SilentRecover 0 to 10) take it
                    // too, and the twelfth runs recovery and resets SilentRecover to -1. In the
                    // else branch the parcel number is only recorded, so the next gap is measured
                    // from it.
                    RecoverLostFrames(rawData); //skipping seamless recovering 1st device reconnection
                    SilentRecover = -1;
                }
                else
                {
                    //skipping check for lost parcels if there was reconnect nearby
                    LastParcelNumber = rawData.CurrentParcelNumber;
                }

                // Ends up holding the last frame built from this parcel, which the periodic checks
                // use as the reference frame; with no forces it stays an empty record for the
                // device's side.
                IMeasurementData dataRet = new MeasurementData(rawData.Device.LeftRight);

                // Forces are flat, with SensorCount values per frame. With 8 sensors, i = 0, 8 and
                // 16 start frames 0, 1 and 2, and sensor j of frame k is Forces[k*8 + j].
                for (var i = 0; i < rawData.Forces.Length; i++)
                {
                    if (i % rawData.Device.SensorCount == 0)
                    {
                        IMeasurementData data = MeasurementDataFactory.Create(rawData, false);
                        for (var j = 0; j < rawData.Device.SensorCount; j++)
                        {
                            data.SetForce(j, rawData.Forces[i + j]);
                        }

                        // While synchronizing, frames are not stored and the frame count is
                        // lowered instead, clamped at zero. Add takes data by ref, so data can
                        // refer to another object afterwards, and that object is what the checks
                        // below receive.
                        if (SynchronizeAfterReconnect && Device.NotEmptyCount)
                        {
                            rawData.Device.TotalFramesCount--;
                            if (rawData.Device.TotalFramesCount < 0) //because we are adding frame in AddTail after
                            {
                                rawData.Device.TotalFramesCount = 0;
                            }
                        }
                        else
                        {
                            FileListClass.FLC.Add(ref data, Device.DeviceName);
                        }

                        // Per-frame check during synchronization: scan periods under 20 ms use
                        // CheckDesync, 20 ms and above use CheckDesyncLong2. If a reconnect is
                        // flagged and no sync is running, the flag is raised here so the following
                        // frames are dropped and checked.
                        if (SynchronizeAfterReconnect && Device.NotEmptyCount)
                        {
                            if (Device.StoredScanPeriod < 20)
                            {
                                CheckDesync(data, Device, rawData);
                            }
                            else
                            {
                                //new desync checking algorithm:
                                CheckDesyncLong2(data, Device, rawData);
                            }
                        }
                        else if (WasReconnected)
                        {
                            SynchronizeAfterReconnect = true;
                        }

                        dataRet = data;
                    }
                }

                // Periodic check, counted in parcels. Above 20 ms, CheckDesyncLong3 runs every
                // 15th parcel, including packetCount 0. At 20 ms or less, CheckDesyncLong3Updated
                // runs every 75th parcel, except for the registration parcel and parcels that
                // needed recovery. At 10 ms with 3 frames per parcel, 75 parcels are 2.25 s of
                // data.
                if (Device.NotEmptyCount)
                {
                    if (Device.StoredScanPeriod > 20)
                    {
                        if (packetCount % 15 == 0)
                        {             
                            CheckDesyncLong3(dataRet, Device, rawData);
                        }
                    }
                    else if (packetCount % 75 == 0)
                    {
                        if (!isNewDevice)
                        {
                            if (!_wasRecoveredFrame)
                            {
                                CheckDesyncLong3Updated(dataRet, rawData);
                            }
                        }
                    }
                    packetCount += 1;
                }

                // Advances the post-reconnect countdown used by the recovery condition above; the
                // reconnect flag is then consumed for this parcel.
                if (WasReconnected || SilentRecover >= 0)
                {
                    SilentRecover += 1;
                }
                WasReconnected= false;


                //SignalR message for SwayIndex
                if (Device.IsConnected && LibGlobalSettings.Settings.EnabledWebChart)
                {
                    // SignalRcount cycles from 0 to 4, so the chart is updated on every fifth
                    // parcel. Failures are reported and swallowed so frame processing continues.
                    if (SignalRcount == 4)
                    {
                        try
                        {
                            UpdateWebChart(rawData);
                        }
                        catch (Exception ex)
                        {
                            Utilities.TrackError(ex);
                        }

                        SignalRcount = 0;
                    }
                    else
                    {
                        SignalRcount += 1;
                    }                  
                }
            }
        }


        /// <summary>
        /// SignalRcount counts parcels since the last chart update. SignalRFrameCount is the index
        /// in the device list of the first frame not yet sent to the chart.
        /// </summary>
        private int SignalRcount = 0;
        private int SignalRFrameCount = 0;

        /// <summary>
        /// Sends the frames added to the device list since the previous call. The resume index
        /// moves to the list end on every exit except three: no device list, and the two null
        /// checks made after the arrays are built. In those cases the same frames are included
        /// again next time.
        /// </summary>
        private void UpdateWebChart(IRawMeasurementData rawData)
        {
            IDataList dataList = FileListClass.FLC.GetDataList(rawData.Device.DeviceName);

            if (dataList == null)
            {
                return;
            }

            if (!Utilities.HasNetworkConnection())
            {
                App.Logger.WriteDebugLog("No internet connection, exiting...");
                // Frames received while offline are skipped rather than queued.
                SignalRFrameCount = dataList.Count;
                return;
            }

            // Zero or negative when the list did not grow or was trimmed by a desync check. Such
            // values, and counts above 32767, only move the index.
            int newFrames = dataList.Count - SignalRFrameCount;

            if ((newFrames > 0) && (newFrames <= 32767))
            {

                // Flattened frame-major, the same layout as the incoming parcel: frame i, sensor j
                // sits at i*SensorCount + j.
                float[] forces = new float[newFrames * rawData.Device.SensorCount];
                float[] timestamps = new float[newFrames];

                for (int i = 0; i < newFrames; i++)
                {
                    for (int j = 0; j < rawData.Device.SensorCount; j++)
                    {
                        forces[i * rawData.Device.SensorCount + j] = dataList[SignalRFrameCount + i].GetForce(j);
                    }
                    timestamps[i] = dataList[SignalRFrameCount + i].CurrentTime;
                }
                
                if (MainPageSecondTry.WebChartModel== null)
                {
                    App.Logger.WriteDebugLog("!!! WebChartModel == null");
                    return;
                }

                if (rawData.Device == null)
                {
                    App.Logger.WriteDebugLog("!!! rawData.Device");
                    return;
                }

                MainPageSecondTry.WebChartModel.SendRealtimeMessage(timestamps, forces, newFrames, rawData.Device.SensorCount, Convert.ToInt16(rawData.Device.MultiSensorLayout), rawData.Device.DeviceName, LibGlobalSettings.Settings.PatientID);
                SignalRFrameCount = dataList.Count;
            }
            else
            {
               SignalRFrameCount = dataList.Count;
            }
           
        }    

        //desync check & parcel loss recovery functions
        private void CheckDesync(IMeasurementData data, IBleDevice device, IRawMeasurementData rawData)
        {
            // For scan periods under 20 ms, called per frame during synchronization. Compares the
            // list's last time with the seconds elapsed since ReceiveConTime. It trims the tail
            // when the list is ahead, or pads it with copies of the last frame when it is behind.
            // An empty list returns at once.
            IDataList dataList = FileListClass.FLC.GetDataList(device.DeviceName);
            if ((dataList != null) && (dataList.Count == 0))
            {
                return;
            }

            App.Logger.WriteDebugLog("Entering CheckDesync...");
            TimeSpan ts = DateTime.Now - ReceiveConTime;

            lock (desyncLocker)
            {
                // Fast resync: more than 10 s after connecting, a device flagged as stopped that
                // had synchronized before gets a 2000 ms interval and is checked now. Otherwise,
                // outside synchronization, a check runs only when the frame count is a multiple of
                // desyncCounter, for example every 3000 frames.
                if (((ts.TotalSeconds > 10) && (WasReconnected == false)) && device.WasStopped && SynchronizeAfterReconnect == false && _isSynchronized)
                {
                    desyncInterval = 2000f;
                    device.WasStopped = false;
                    _isSynchronized = false;
                }
                else if (!SynchronizeAfterReconnect && device.TotalFramesCount % desyncCounter != 0 && WasReconnected == false)
                {
                    App.Logger.WriteDebugLog("Exiting CheckDesync...");
                    return;
                }

                IMeasurementData lastData = data;

                if (WasReconnected == false)
                {
                    int framesCount;
                    if (((ts.TotalMilliseconds / 1000f) < dataList.MaxTime) && !SynchronizeAfterReconnect)
                    {
                        // The list's lead over the clock in frames. Example: MaxTime 60.50 s,
                        // elapsed 60.20 s, 10 ms period gives 0.30 / 0.01 = 30 frames. They are
                        // removed if that is at least FramesInParcel / 2, which for 3 frames is 1
                        // by integer division.
                        int modifier = (int)Math.Round((((dataList.MaxTime - ((ts.TotalMilliseconds / 1000f))) / (rawData.Device.StoredScanPeriod / 1000f))), 0);

                        if (modifier >= (FramesInParcel / 2))
                        {
                            framesCount = modifier;
                            FileListClass.FLC.RemoveTailSeveral(device.DeviceName, framesCount);

                            App.Logger.WriteDebugLog("CheckDesync, removing: " + device.Name + ", " + (framesCount).ToString());
                            device.TotalFramesCount -= framesCount;
                        }
                    }
                    else
                    {
                        // List behind, or synchronizing: the target is the later of the elapsed
                        // time and FLC.MaxTime. Example: target 61.00 s, last frame 60.95 s, 10 ms
                        // period gives 5 frames to add.
                        float maxTime = ((((float)ts.TotalMilliseconds / 1000f) > FileListClass.FLC.MaxTime) ?
                                ((float)ts.TotalMilliseconds / 1000f) :
                                FileListClass.FLC.MaxTime);

                        double framesCountAdd = (maxTime - dataList[dataList.Count - 1].CurrentTime) / (rawData.Device.StoredScanPeriod / 1000f);
                        // Padding continues from the list's last stored frame when it differs from
                        // the frame just built.
                        lastData = (IMeasurementData)data != (IMeasurementData)dataList[dataList.Count - 1] ? dataList[dataList.Count - 1] : data;

                        if (framesCountAdd >= (FramesInParcel / 2))
                        {
                            framesCount = (int)Math.Round(framesCountAdd, 0);
                            App.Logger.WriteDebugLog("CheckDesync, adding: " + device.Name + ", " + framesCount.ToString());
                            for (var i = 0; i < framesCount; i++)
                            {
                                var synchronizeAfterReconnect = SynchronizeAfterReconnect;
                                // Each padded frame is created from the previous one. Outside
                                // synchronization it also copies that frame's forces, repeating
                                // the last reading.
                                IMeasurementData newData = MeasurementDataFactory.Create(lastData, synchronizeAfterReconnect, rawData, device.SensorCount);
                                if (!synchronizeAfterReconnect)
                                {
                                    newData.CopyForces(lastData.GetForces());
                                }

                                FileListClass.FLC.Add(ref newData, device.DeviceName);
                                lastData = newData;
                            }
                        }
                    }

                    // Values above 30000 fall back to 30000 and others double, so starting from
                    // 2000 the interval goes 4000, 8000, 16000, 32000, 30000, 60000, 30000.
                    desyncInterval = desyncInterval > 30000f ? 30000f : desyncInterval * 2f;

                    // Completing a post-reconnect sync sets the static synchronized flag, which
                    // enables the fast-resync branch above for a later stop.
                    if (SynchronizeAfterReconnect)
                    {
                        _isSynchronized = true;
                        SynchronizeAfterReconnect = false;
                    }

                    device.WasStopped = false;
                }
                else
                {
                    // A reconnect seen during the check keeps synchronization mode on with a 3000
                    // ms interval and makes no adjustment.
                    SynchronizeAfterReconnect = true;
                    desyncInterval = 3000f;
                }
            }
        }

        private void CheckDesyncLong2(IMeasurementData data, IBleDevice device, IRawMeasurementData rawData)
        {
            // For scan periods of 20 ms and above, called per frame during synchronization. Pads
            // only in whole parcels and compares the list's drift with the other side's parcel
            // position.
            IDataList dataList = FileListClass.FLC.GetDataList(device.DeviceName);
            if((dataList != null) && (dataList.Count == 0))
            {
                return;
            }

            App.Logger.WriteDebugLog("Entering CheckDesyncLong2...");
            TimeSpan ts = DateTime.Now - ReceiveConTime;

            // Outside synchronization the check runs only every desyncCounter frames; this gate is
            // evaluated before the lock is taken.
            if (!SynchronizeAfterReconnect && device.TotalFramesCount % desyncCounter != 0 && WasReconnected == false)
            {
                return;
            } 

            IMeasurementData lastData = data;

            if (WasReconnected == false)
            {
                lock (desyncLocker)
                {
                    int framesCount = 0;

                    // Target time is the later of the elapsed time and FLC.MaxTime; during a full
                    // reconnect it is the elapsed time alone.
                    float maxTime = ((((float)ts.TotalMilliseconds / 1000f) > FileListClass.FLC.MaxTime) ? ((float)ts.TotalMilliseconds / 1000f) : FileListClass.FLC.MaxTime);
                    if (MeasurementDataProducer.FullReconnect) { maxTime = (float)(ts.TotalMilliseconds / 1000f); }
                    double framesCountAdd = (double)((maxTime - dataList[dataList.Count - 1].CurrentTime) / (double)((double)rawData.Device.StoredScanPeriod / 1000d));
                    lastData = (IMeasurementData)data != (IMeasurementData)dataList[dataList.Count - 1] ? dataList[dataList.Count - 1] : data;

                    // Padding needs a gap of at least one parcel and is rounded to whole parcels.
                    // A 7.4-frame gap with 3 frames per parcel gives 7, and round(7 / 3) = 2
                    // parcels, so 6 frames are added. Math.Round here rounds half to even.
                    if (framesCountAdd >= (double)FramesInParcel)
                    {
                        framesCount = (int)Math.Round(framesCountAdd, 0);
                        int rem = (int)Math.Round((float)framesCount / (float)FramesInParcel,0);
                        int FramesAddNum = rem * FramesInParcel;
                        for (var i = 0; i < FramesAddNum; i++)
                        {
                            var synchronizeAfterReconnect = SynchronizeAfterReconnect;
                            IMeasurementData newData = MeasurementDataFactory.Create(lastData, synchronizeAfterReconnect, rawData, device.SensorCount);
                            if (!synchronizeAfterReconnect)
                            {
                                newData.CopyForces(lastData.GetForces());
                            }

                            FileListClass.FLC.Add(ref newData, device.DeviceName);
                            lastData = newData;
                        }
                    }

                    // FramesMod is the distance between the list's MaxTime and the elapsed time in
                    // frames, rounded to whole parcels. KDiff adds the other side's parcel lead
                    // over this parcel, plus one, in frames. Example: FramesMod 6, other side at
                    // parcel 12, this one at 10, 3 frames per parcel gives 6 + (12 - 10 + 1) * 3 =
                    // 15.
                    int FramesMod = (int)Math.Round((float)(Math.Abs((float)dataList.MaxTime - (float)(ts.TotalSeconds)) /  (float)((float)rawData.Device.StoredScanPeriod / 1000f)), 0);
                    int remr = (int)Math.Round((float)FramesMod / (float)FramesInParcel, 0);
                    FramesMod = remr * FramesInParcel;
                    int KDiff = 0;
                    KDiff = FramesMod + ((data.LeftRight == LeftRightEnum.Left ? SecondParcelNum : FirstParcelNum) - rawData.CurrentParcelNumber + 1) * FramesInParcel;

                    // The window spans two parcels either side of framesCount: with 3 frames per
                    // parcel and framesCount 6, KDiff from 0 to 12 falls inside. A full reconnect
                    // skips this test.
                    if (!((KDiff >= framesCount - FramesInParcel * 2) && (KDiff <= framesCount + FramesInParcel * 2)) && !MeasurementDataProducer.FullReconnect)
                    {
                        if (framesCount > 0 && KDiff < framesCount)
                        {
                            if (dataList[dataList.Count - 1].CurrentTime != dataList[dataList.Count - 1].CurrentTime)
                            {
                                if (KDiff >= FramesInParcel)
                                {
                                    framesCount = KDiff;
                                    FileListClass.FLC.RemoveTailSeveral(device.DeviceName, framesCount);
                                    device.TotalFramesCount -= framesCount;
                                }
                            }
                        }
                    }

                    // Full-reconnect mode ends once both sides have reported parcel numbers above
                    // 6.
                    if (FirstParcelNum > 6 && SecondParcelNum > 6)
                    {
                        MeasurementDataProducer.FullReconnect = false;
                    }

                    // Same capped doubling as in CheckDesync; ending a synchronization doubles the
                    // interval once more.
                    desyncInterval = desyncInterval > 30000f ? 30000f : desyncInterval * 2f;

                    if (SynchronizeAfterReconnect)
                    {
                        SynchronizeAfterReconnect = false;

                        desyncInterval *= 2;
                    }
                }
            }
            else
            {
                SynchronizeAfterReconnect = true;
                desyncInterval = 5000f;
            }
        }

        private void CheckDesyncLong3(IMeasurementData data, IBleDevice device, IRawMeasurementData rawData)
        {
            // Periodic check for scan periods above 20 ms, run every 15th parcel whether or not a
            // sync is in progress. Pads with a truncated frame count and trims the tail when the
            // list leads the clock by more than a parcel.
            IDataList dataList = FileListClass.FLC.GetDataList(device.DeviceName);
            if ((dataList != null) && (dataList.Count == 0))
            {
                return;
            }

            App.Logger.WriteDebugLog("Entering CheckDesyncLong3...");
            TimeSpan ts = DateTime.Now - ReceiveConTime;

            IMeasurementData lastData = data;

            int SPeriod;
            // SPeriod is the gap in ms that padding must exceed. It is twice the scan period below
            // 30 ms (25 ms gives 50 ms) and one period otherwise.
            if (rawData.Device.StoredScanPeriod < 30) { SPeriod = rawData.Device.StoredScanPeriod * 2; }
            else { SPeriod = rawData.Device.StoredScanPeriod; }

            if (WasReconnected == false)
            {
                float maxTime = ((((float)ts.TotalMilliseconds / 1000f) > FileListClass.FLC.MaxTime) ? ((float)ts.TotalMilliseconds / 1000f) : FileListClass.FLC.MaxTime);
                if (MeasurementDataProducer.FullReconnect) { maxTime = (float)(ts.TotalMilliseconds / 1000f); }
                float fill = (float)((maxTime - dataList[dataList.Count - 1].CurrentTime) / (double)((double)rawData.Device.StoredScanPeriod / 1000d));
                lastData = (IMeasurementData)data != (IMeasurementData)dataList[dataList.Count - 1] ? dataList[dataList.Count - 1] : data;

                // fill is the gap in frames, and fill times the period is the gap in ms. Example:
                // 25 ms period and last frame 75 ms behind target give fill 3; 75 > 50, so 3
                // frames are added.
                if (SPeriod < fill*rawData.Device.StoredScanPeriod) {
                    int framesCount = (int)fill;
                    for (var i = 0; i < framesCount; i++)
                    {
                        var synchronizeAfterReconnect = SynchronizeAfterReconnect;
                        IMeasurementData newData = MeasurementDataFactory.Create(lastData, synchronizeAfterReconnect, rawData, device.SensorCount);
                        if (!synchronizeAfterReconnect)
                        {
                            newData.CopyForces(lastData.GetForces());
                        }
                        FileListClass.FLC.Add(ref newData, device.DeviceName);
                        lastData = newData;

                    }
                }

                // The list's lead over the elapsed clock in frames; negative when the list lags.
                int modifier = (int)Math.Round((((dataList.Count == 0 ? (dataList.MaxTime - ((ts.TotalMilliseconds / 1000f))) : (dataList.MaxTime - ((ts.TotalMilliseconds / 1000f)))) / (rawData.Device.StoredScanPeriod / 1000f))), 0);
                if ((float)modifier <= Math.Abs((float)(dataList[dataList.Count - 1].CurrentTime) - (float)(dataList[dataList.Count - 1].CurrentTime)) / (float)rawData.Device.StoredScanPeriod)
                { 
                    if ((Math.Abs((float)(dataList[dataList.Count - 1].CurrentTime) - (float)(dataList[dataList.Count - 1].CurrentTime)) > ((rawData.Device.StoredScanPeriod * 2) / 1000.0)) && (SPeriod * 2 < (float)(modifier * (float)rawData.Device.StoredScanPeriod)))
                    {
                        int framesCount = modifier;
                        FileListClass.FLC.RemoveTailSeveral(device.DeviceName, framesCount);
                        device.TotalFramesCount -= framesCount;
                    }
                }
                else if (modifier > FramesInParcel)
                {
                    // A lead of more than one parcel is removed whole. 0.2 s ahead at 25 ms is 8
                    // frames, more than 3 frames per parcel, so 8 are trimmed and the frame count
                    // is lowered to match.
                    int framesCount = modifier;
                    FileListClass.FLC.RemoveTailSeveral(device.DeviceName, framesCount);
                    device.TotalFramesCount -= framesCount;
                }

                if (FirstParcelNum > 6 && SecondParcelNum > 6)
                {
                    MeasurementDataProducer.FullReconnect = false;
                }

                desyncInterval = desyncInterval > 30000f ? 30000f : desyncInterval * 2f;

                if (SynchronizeAfterReconnect)
                {
                    SynchronizeAfterReconnect = false;

                    desyncInterval *= 2;
                }
            }
            else
            {
                SynchronizeAfterReconnect = true;
                desyncInterval = 5000f;
            }
        }

        private void CheckDesyncLong3Updated(IMeasurementData data, IRawMeasurementData rawData)
        {
            // Periodic check for scan periods up to 20 ms, run every 75th parcel. Pads when the
            // clock has passed the list's MaxTime. Otherwise it trims the tail when the list
            // leads, judged partly against the slowest of all device lists.
            App.Logger.WriteDebugLog("Entering CheckDesyncLong3Updated...");
            IDataList dataList = FileListClass.FLC.GetDataList(Device.DeviceName);
            if ((dataList != null) && (dataList.Count == 0))
            {
                return;
            }
            TimeSpan ts = DateTime.Now - ReceiveConTime;

            IMeasurementData lastData = data;
            int SPeriod = rawData.Device.StoredScanPeriod;

            // A reconnect only switches on synchronization mode with a 5000 ms interval; no frames
            // are added or removed.
            if (WasReconnected)
            {
                SynchronizeAfterReconnect = true;
                desyncInterval = 5000f;
            }
            else
            {           
                lock (desyncLocker)
                {
                    // Minimum padding is a third of a parcel by integer division: 6 frames per
                    // parcel give 2, while 1 or 2 give 0.
                    int framesCount = SPeriod == 5 ? FramesInParcel / 3 : FramesInParcel / 3;

                    if (dataList == null)
                    {
                        return;
                    }                        

                    lastData = dataList[dataList.Count - 1];
                    float tsSeconds = (float)ts.TotalMilliseconds / 1000f;
                    // Padding happens only when the elapsed time has reached the list's MaxTime
                    // and no synchronization is running.
                    if (((dataList.Count == 0 && tsSeconds >= dataList.MaxTime) || (tsSeconds >= dataList.MaxTime)) && SynchronizeAfterReconnect == false)
                    {
                        float maxTime;
                        if (MeasurementDataProducer.FullReconnect) { maxTime = tsSeconds; }
                        else { maxTime = ((tsSeconds > FileListClass.FLC.MaxTime) ? (tsSeconds) : FileListClass.FLC.MaxTime); }

                        float fill = (float)((maxTime - dataList[dataList.Count - 1].CurrentTime) / (float)((float)rawData.Device.StoredScanPeriod / 1000f));
                        lastData = data != dataList[dataList.Count - 1] ? dataList[dataList.Count - 1] : data;

                        // Example: at a 10 ms period with the last frame 35 ms behind the target,
                        // fill is 3.5; 10 < 35 and the truncated count 3 is at least 2, so 3
                        // copies are added.
                        if ((float)SPeriod < fill * rawData.Device.StoredScanPeriod)
                        {
                            int fN = (int)(fill);
                            if (fN >= framesCount)
                            {
                                
                                App.Logger.WriteDebugLog("CheckDesyncLong3Updated, adding: " + Device.Name + ", " + fN.ToString());
                                for (var i = 0; i < fN; i++)
                                {
                                    var synchronizeAfterReconnect = SynchronizeAfterReconnect;
                                    IMeasurementData newData = MeasurementDataFactory.Create(lastData, synchronizeAfterReconnect, rawData, Device.SensorCount);
                                    if (!synchronizeAfterReconnect)
                                    {
                                        newData.CopyForces(lastData.GetForces());
                                    }
                                    FileListClass.FLC.Add(ref newData, Device.DeviceName);
                                    lastData = newData;

                                }
                            }
                        }
                    }
                    else
                    {
                        int modifier;
                        // Lead of this list over the elapsed clock in frames.
                        modifier = (int)(Math.Round(((dataList.MaxTime - tsSeconds) / (float)((float)rawData.Device.StoredScanPeriod / 1000f)), 0));

                        float lastCT = Single.MaxValue;
                        // lastCT becomes the smallest last-frame time over every device list, with
                        // an empty list counting as 0.
                        foreach (var dataList2 in FileListClass.FLC.InsoleDataDictionary.Values)
                        {
                            float CT = 0;
                            if (dataList2.Count > 0)
                            {
                                CT = dataList2[dataList2.Count - 1].CurrentTime;
                            }
                            lastCT = Math.Min(lastCT, CT);
                        }

                        // Besides the bound in its first test, this rule needs a positive lead, a
                        // last frame more than two scan periods away from the slowest list's, and
                        // a lead longer than twice SPeriod in ms.
                        if ((float)modifier <= (Math.Abs((float)dataList[dataList.Count - 1].CurrentTime - lastCT) / (float)rawData.Device.StoredScanPeriod) && modifier > 0)
                        {
                            if ((Math.Abs((float)dataList[dataList.Count - 1].CurrentTime - lastCT) > ((rawData.Device.StoredScanPeriod * 2) / 1000.0)) && SPeriod * 2 < (float)modifier * (float)rawData.Device.StoredScanPeriod)
                            {
                                framesCount = modifier;
                                FileListClass.FLC.RemoveTailSeveral(Device.DeviceName, framesCount);
                                App.Logger.WriteDebugLog("CheckDesyncLong3Updated, removing: " + Device.Name + ", " + framesCount);
                                Device.TotalFramesCount -= framesCount;
                            }
                        }
                        else if (modifier > FramesInParcel / 2)
                        {
                            // A lead of more than half a parcel is trimmed: 0.05 s ahead at 10 ms
                            // is 5 frames, more than 6 / 2 = 3, so 5 frames are removed.
                            framesCount = modifier;
                            if (framesCount >= (FramesInParcel / 2)) { 
                                FileListClass.FLC.RemoveTailSeveral(rawData.Device.DeviceName, framesCount);
                                App.Logger.WriteDebugLog("CheckDesyncLong3Updated, removing: " + Device.Name + ", " + framesCount);
                                Device.TotalFramesCount -= framesCount;
                            }
                        }

                        if (FirstParcelNum > 6 && SecondParcelNum > 6)
                        {
                            MeasurementDataProducer.FullReconnect = false;
                        }
                    }

                    // Same capped doubling as the other checks, doubled again when a
                    // synchronization ends.
                    desyncInterval = desyncInterval > 30000f ? 30000f : desyncInterval * 2f;

                    if (SynchronizeAfterReconnect)
                    {
                        SynchronizeAfterReconnect = false;

                        desyncInterval *= 2;
                    }
                }
            }
        }

        private void RecoverLostFrames(IRawMeasurementData data)
    {            
            // Back-fills each parcel skipped in the numbering with FramesInParcel recovered frames
            // built from the current parcel. Nothing happens before the device has frames, during
            // synchronization, or while LastParcelNumber is -1. These exits come before the try
            // block, so they leave LastParcelNumber unchanged.
            if (Device.TotalFramesCount == 0 || data.IsService)
            {
                return;
            }

            //skipping check for lost parcels if there was reconnect nearby
            if (SynchronizeAfterReconnect)
            {
                return;
            }

            if (LastParcelNumber == -1)
            {
                return; //fix to ""delete unexpectded part of the device""
            }

            try {
                // Parcel numbers wrap at 256. Example: last 254 and current 2 give 2 - 254 - 1 =
                // -253, plus 256 = 3 lost parcels (255, 0, 1). A repeated number gives -1 and the
                // next number gives 0, so nothing is added.
                var lostParcelsCount = data.CurrentParcelNumber - LastParcelNumber - 1;

                if(LastParcelNumber > data.CurrentParcelNumber)
                {
                    lostParcelsCount += 256; //add 256: byte overflow
                }

                if (lostParcelsCount <= 0)
                {
                    return;
                }

                var logText = $"Device: {data.Device.Name}, data.CurrentParcelNumber: {data.CurrentParcelNumber}, lastParcelNumber: {LastParcelNumber}, lostParcelsCount: {lostParcelsCount} Left Rigth : {data.Device.LeftRight}";
                App.Logger.WriteDebugLog(logText);

                SkippedParcelsCount += lostParcelsCount;

                // Frames for the i-th lost parcel get a parcel number lostParcelsCount - i below
                // the current one. In the example that is 3, 2 and then 1 below, oldest first, so
                // they precede the current parcel.
                for (var i = 0; i < lostParcelsCount; i++)
                {
                    for (var j = 0; j < FramesInParcel; j++)
                    {
                        // Tells Produce to skip CheckDesyncLong3Updated for this parcel.
                        _wasRecoveredFrame = true;
                        IMeasurementData recoveredData = MeasurementDataFactory.Create(data, true);

                        recoveredData.CurrentParcelNumber -= (byte)(lostParcelsCount - i);

                        FileListClass.FLC.Add(ref recoveredData, Device.DeviceName);

                        if (j == 0)
                        {
                            logText = $"   recoveredFrames: {recoveredData.CurrentTimeTSstring}";
                        }

                        if (j == FramesInParcel - 1)
                        {
                            logText += $" ... {recoveredData.CurrentTimeTSstring}";
                        }
                    }

                    App.Logger.WriteDebugLog(logText);
                }

                // One dropped-parcel sound per call that recovered anything, whatever the number
                // of parcels.
                DependencyService.Get<IMainActivity>().PlaySound(FeedbackSoundType.Dropped);
            }
            finally
            {
                // Runs after every path through the try block, including the no-loss return, so
                // the next gap is measured from this parcel.
                LastParcelNumber = data.CurrentParcelNumber;
            }
        }
    }
}
