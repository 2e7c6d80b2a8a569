/*
 * What every insole is, whatever the radio stack: its description (name, side, sensors, zones,
 * colours), its state (connected, measuring, battery), the callbacks that hear of it, the parcels
 * it notifies turned into measurement data, its stored settings, and the commands it takes.
 *
 * Command layout: every command is one write to the settings characteristic; byte 0 is the command
 * code, the parameters follow little endian. A command the insole answers is answered with a
 * service parcel (see RawMeasurementData) carrying the response code named beside it:
 *   Zero              01                                         -> ResponseZeroDone
 *   Calibrate         02 force:int16 resolution:u8               -> ResponseCalibrationLoaded
 *   Start (stream)    03                                            force parcels follow
 *   Stop              04 time:8                                  -> ResponseStopped
 *   SetFrequency      05 frequency:u16
 *   SaveCalibration   06                                         -> ResponseCalibrationSaved
 *   SaveProperties    07 type:u8 (layout<<4|side):u8 timePerFrame:u8 0:u8
 *   SetBlePower       08 power:int8
 *   SaveName          09 name:UTF-8
 *   Correction        0A factor:int32
 *   SensorCorrection  0B sensor:u16 factor:int32
 *   SaveCorrection    0C
 *   Start stream+flash 0D, start flash only 0E time:8 (-> ResponseRecording), start partial 0F
 *   InsoleNames       10 names:UTF-8, each ended by 00
 *   ObmStatus         11                                         -> ResponseRecording or ResponseNotRecording
 *   StreamFromFlash   12                                            the recording follows in parcels
 *   DataSize          13                                         -> size in 128 KiB blocks (at least 1)
 *   EraseFlash        14 type:u8                                 -> FlashErasedConfirmationCode
 *   StopFlashStream   15
 *   EraseFirmware     16
 * time:8 is year-2000, month, day, hour, minute, second (one byte each) and milliseconds (int16).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CommonLib.Classes;
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using Plugin.Settings;
using Xamarin.Forms;

namespace loadpad.BleNovel
{
    public abstract class NovelBleDeviceBase : PdoDeviceDescription, IBleDevice, INotifyPropertyChanged, IDisposable
    {
        public const byte CommandZero = 0x01;
        public const byte CommandCalibrate = 0x02;
        public const byte CommandStart = 0x03;
        public const byte CommandStop = 0x04;
        public const byte CommandSetFrequency = 0x05;
        public const byte CommandSaveCalibration = 0x06;
        public const byte CommandSaveProperties = 0x07;
        public const byte CommandSetBlePower = 0x08;
        public const byte CommandSaveName = 0x09;
        public const byte CommandCorrection = 0x0A;
        public const byte CommandSensorCorrection = 0x0B;
        public const byte CommandSaveCorrection = 0x0C;
        public const byte CommandStartStreamAndFlash = 0x0D;
        public const byte CommandStartFlashOnly = 0x0E;
        public const byte CommandStartPartialStreamAndFlash = 0x0F;
        public const byte CommandInsoleNames = 0x10;
        public const byte CommandObmStatus = 0x11;
        public const byte CommandStreamFromFlash = 0x12;
        public const byte CommandDataSize = 0x13;
        public const byte CommandEraseFlash = 0x14;
        public const byte CommandStopFlashStream = 0x15;
        public const byte CommandEraseFirmware = 0x16;

        public const int ResponseZeroDone = 0;
        public const int ResponseCalibrationLoaded = 1;
        public const int ResponseRecording = 2;
        public const int ResponseCalibrationSaved = 3;
        public const int ResponseStopped = 4;
        public const int ResponseNotRecording = 0;

        /// <summary>
        /// Below this charge in percent the insole's battery counts as low.
        /// </summary>
        public const int LowBatteryLevel = 10;

        protected bool _disposed;
        protected int offsetCalibrationZero;
        protected string modelName = "";
        protected string manufacturerName = "";
        protected string hardwareVersion = "";
        protected string internalVersion = "";

        private readonly List<ICallback> _callbacks = new List<ICallback>();
        private NovelDevicesList _owner;
        private bool _isConnected;
        private bool _isConnecting;
        private bool _isSelected;
        private int _batteryLevel = -1;
        private int _rssi;
        private int _dataSize = -1;
        private string _softwareVersion = "";
        private (int code, TaskCompletionSource<bool> done) _confirmation;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            var args = new PropertyChangedEventArgs(name);
            PropertyChanged?.Invoke(this, args);
            _owner?.DoCollectionChanged(this, args);
        }

        /// <summary>
        /// A device is itself: two insoles with equal descriptions are still two.
        /// </summary>
        public override bool Equals(object obj) => ReferenceEquals(this, obj);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        protected virtual void Init(NovelDevicesList owner)
        {
            _owner = owner;
            StreamType = StreamTypes.Stream;
            SynchForTimer = SYNCTimer.TimerDisabled;
            SyncForResponceStop = SYNCResponce.Disabled;
        }

        #region Description and state

        /// <summary>
        /// The advertised name; the device's name in files and lists is the same text.
        /// </summary>
        public string Name
        {
            get => DeviceName;
            set
            {
                DeviceName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DeviceName));
                OnPropertyChanged(nameof(FriendlyName));
            }
        }

        public string Address { get; set; }

        public string FriendlyName => Name + (LeftRight == LeftRightEnum.None ? "" : " (" + LeftRight + ")");

        public string LeftRightImage => LeftRight == LeftRightEnum.Left ? "foot_l.png" : LeftRight == LeftRightEnum.Right ? "foot_r.png" : "";

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value)
                {
                    return;
                }

                _isConnected = value;
                IsConnecting = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ConnectedImage));
                if (value)
                {
                    if (!IsMeasurementStarted)
                    {
                        // A reconnect during a measurement sounds when its discovery starts.
                        DependencyService.Get<IMainActivity>()?.PlaySound(FeedbackSoundType.Connect);
                    }

                    ForEachCallback(callback => callback.OnConnected(this));
                }
                else
                {
                    ForEachCallback(callback => callback.OnDisconnected(this));
                }
            }
        }

        public bool IsConnecting
        {
            get => _isConnecting;
            set => _isConnecting = value;
        }

        public bool NeedReconnect { get; set; }

        public bool IsDiscovered { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsManualConnection { get; set; }

        public bool IsMeasurementStarted { get; set; }

        public bool WasStopped { get; set; }

        public int MeasPerUpdate { get; set; }

        public byte StoredScanPeriod { get; set; }

        public int Resolution { get; set; }

        public int SensorLocation { get; set; }

        public short SensorTechnology { get; set; }

        public short[] CalibrationValues { get; set; }

        public int[] ZeroValues { get; set; }

        public int BatteryLevel
        {
            get => _batteryLevel;
            set
            {
                _batteryLevel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(BatteryImage));
                if (IsBatteryLow)
                {
                    MakeLowBatteryAlert();
                }
            }
        }

        public bool IsBatteryLow => BatteryLevel >= 0 && BatteryLevel < LowBatteryLevel;

        public int TotalFramesCount { get; set; }

        public double Multiplier { get; set; } = 1;

        public int Rssi
        {
            get => _rssi;
            set
            {
                _rssi = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RssiImage));
            }
        }

        public DateTime StartTime { get; set; }

        public SYNCTimer SynchForTimer { get; set; }

        public SYNCResponce SyncForResponceStop { get; set; }

        /// <summary>
        /// "major.minor": major 1 and 2 speak the old parcel protocol, 3 the new one, 4 and later
        /// can also record into their flash; the minor number tells the flash layout.
        /// </summary>
        public string SoftwareVersion
        {
            get => _softwareVersion;
            set
            {
                _softwareVersion = value ?? "";
                var parts = _softwareVersion.Split('.');
                int.TryParse(parts[0], out var major);
                MinorFirmwareVersion = parts.Length > 1 && int.TryParse(parts[1], out var minor) ? minor : 0;
                FirmwareVersion = major >= 4 ? FirmwareVersions.v4 : major == 3 ? FirmwareVersions.v3 : FirmwareVersions.v1;
            }
        }

        public FirmwareVersions FirmwareVersion { get; set; }

        public int MinorFirmwareVersion { get; set; }

        public StreamTypes StreamType { get; set; }

        public int DataSize
        {
            get => _dataSize;
            set
            {
                _dataSize = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DataSizeMb));
            }
        }

        public int BasePacketSize { get; set; }

        public string ConnectedImage => IsConnected ? "connected.png" : "not_connected.png";

        public string BatteryImage => BatteryLevel < 0 ? "" : IsBatteryLow ? "battery_low.png" : "battery.png";

        public string RssiImage => Rssi > -70 ? "rssi_good.png" : "rssi_bad.png";

        public string DataSizeMb => DataSize < 0 ? "" : $"{DataSize / (1024.0 * 1024.0):F1} MB";

        public bool Ready => IsConnected && SensorCount > 0;

        public bool NotEmptyCount => FileListClass.FLC.GetDataList(DeviceName)?.Count > 0;

        public bool IsStreamStarted { get; private set; }

        public string ErrorMessage { get; private set; } = "";

        /// <summary>
        /// The insoles answer a start with data or not at all, so nothing is ever resent.
        /// </summary>
        public bool NeedToResend => false;

        public bool VarianceLimitsMeasured { get; set; }

        /// <summary>
        /// The insoles report no radio module errors.
        /// </summary>
        public bool RadioModuleErrorsProcess() => false;

        public float GetCurrentForce(bool average)
        {
            var list = FileListClass.FLC.GetDataList(DeviceName);
            if (list == null || list.Count == 0)
            {
                return 0;
            }

            return average ? (float)list.AvgPeakForce(list.Count - 1) : list.LastForce;
        }

        public bool IsNewProtocol() => FirmwareVersion != FirmwareVersions.v1;

        /// <summary>
        /// A force more than ten times the plot's maximum can't come from a foot.
        /// </summary>
        public bool DataTooHigh(float testData) => testData > LibGlobalSettings.Settings.MaxForce * 10;

        /// <summary>
        /// A parcel whose forces don't split into whole frames is corrupted.
        /// </summary>
        public bool IsCorruptedData(IRawMeasurementData data) =>
            !data.IsService && (SensorCount == 0 || data.Forces == null || data.Forces.Length % SensorCount != 0);

        /// <summary>
        /// The side comes with the sensor properties (1 left, 2 right); the colours of a device
        /// with no stored colours follow it.
        /// </summary>
        protected void SetDefaultColors(int sensorLocation)
        {
            LeftRight = sensorLocation == 1 ? LeftRightEnum.Left : sensorLocation == 2 ? LeftRightEnum.Right : LeftRightEnum.None;
            OnPropertyChanged(nameof(FriendlyName));
            if (TotalColor.A <= 0)
            {
                TotalColor = Utilities.GetDefaultColorFor(LeftRight);
            }

            for (var i = 0; i < PdoZones.Length; i++)
            {
                if (PdoZones[i].ZoneColor.A <= 0)
                {
                    PdoZones[i].ZoneColor = ColorTable.TryReadColor(i + 1);
                }

                PdoZones[i].Name ??= "Zone " + (i + 1);
            }

            Multiplier = IsNewProtocol() ? ResolutionTable.GetMultiplierS3(Resolution) : ResolutionTable.GetMultiplier(Resolution);
        }

        /// <summary>
        /// Frames arrive every TimePerFrame milliseconds.
        /// </summary>
        protected void CheckScanPeriod()
        {
            StoredScanPeriod = TimePerFrame;
        }

        #endregion

        #region Radio, implemented by the platform's device

        public abstract void Connect(bool isManualConnection);

        /// <summary>
        /// The bookkeeping of a link that ends.
        /// </summary>
        public virtual void Disconnect()
        {
            IsConnecting = false;
            IsConnected = false;
        }

        public abstract Task<bool> ReadCommonCharacteristics();

        public abstract void RefreshCharacteristics();

        public abstract void ReadBatteryLevel();

        public abstract void SetupSubscription(bool value);

        /// <summary>
        /// Writes one command to the insole.
        /// </summary>
        protected abstract void Send(byte[] data);

        public virtual void Dispose()
        {
            _disposed = true;
            lock (_callbacks)
            {
                _callbacks.Clear();
            }
        }

        #endregion

        #region Callbacks

        public void RegisterCallback(ICallback callback)
        {
            lock (_callbacks)
            {
                if (callback != null && !_callbacks.Contains(callback))
                {
                    _callbacks.Add(callback);
                }
            }
        }

        public void UnregisterCallback(ICallback callback)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(callback);
            }
        }

        private void ForEachCallback(Action<ICallback> action)
        {
            ICallback[] callbacks;
            lock (_callbacks)
            {
                callbacks = _callbacks.ToArray();
            }

            foreach (var callback in callbacks)
            {
                try
                {
                    action(callback);
                }
                catch (Exception e)
                {
                    WriteDebugLog("Callback failed", e);
                }
            }
        }

        protected void NotifyOnConnecting(IBleDevice device)
        {
            ForEachCallback(callback => callback.OnConnecting(device));
        }

        protected void NotifyOnDeviceInfoAvailable()
        {
            ForEachCallback(callback => callback.OnDeviceInfoAvailable());
        }

        /// <summary>
        /// Turns a notified parcel into the data of the current stream (the recording streamed
        /// from the flash, or forces in the insole's protocol), settles a confirmation that waits
        /// for its response code and hands it to every callback.
        /// </summary>
        protected void NotifyOnForceData(IBleDevice device, byte[] value)
        {
            if (value == null || value.Length == 0)
            {
                return;
            }

            IRawMeasurementData data = StreamType == StreamTypes.Flash
                ? new ObmRawMeasurementData(value, this)
                : IsNewProtocol()
                    ? new NewRawMeasurementData(value, this)
                    : new OldRawMeasurementData(value, this);
            var confirmation = _confirmation;
            if (data.IsService && confirmation.done != null && confirmation.code == data.ResponceCode)
            {
                confirmation.done.TrySetResult(true);
            }

            ForEachCallback(callback => callback.OnForceData(device, data));
        }

        protected void ConnectFailure(string message, bool disconnect = true)
        {
            WriteDebugLog("Connect failure: " + message);
            ErrorMessage = message;
            IsConnecting = false;
            DependencyService.Get<IMainActivity>()?.PlaySound(FeedbackSoundType.Noconnect);
            ForEachCallback(callback => callback.OnConnectFailed(this, message));
            if (disconnect)
            {
                Disconnect();
            }
        }

        public void MakeLowBatteryAlert()
        {
            ForEachCallback(callback => callback.OnBatteryLow(this));
        }

        public void ProceedLowBatteryCase()
        {
            Device.BeginInvokeOnMainThread(() =>
                DependencyService.Get<IMainActivity>()?.MakeLongToast($"The battery of {Name} is low ({BatteryLevel} %)"));
        }

        protected void WriteDebugLog(string message)
        {
            App.Logger?.WriteDebugLog($"{Name} {Address}: {message}");
        }

        protected void WriteDebugLog(string message, Exception e)
        {
            App.Logger?.WriteDebugLog($"{Name} {Address}: {message}", e);
        }

        #endregion

        #region Measurement

        /// <summary>
        /// The measurement service starts hearing the insole.
        /// </summary>
        public void PrepareToMeasurement(ICallback callback)
        {
            RegisterCallback(callback);
            TotalFramesCount = 0;
            IsStreamStarted = false;
            ErrorMessage = "";
            VarianceLimitsMeasured = false;
        }

        /// <summary>
        /// A link back during a measurement: the data producer fills the gap, the stream starts
        /// again.
        /// </summary>
        public void DoConnected(IMeasurer measurer)
        {
            if (!measurer.IsMeasurementStarted || !IsMeasurementStarted)
            {
                return;
            }

            ErrorMessage = "";
            MeasurementDataProducer.IsDisconnected = false;
            var producer = MeasurementDataProducer.GetDeviceProducer(DeviceName);
            producer.WasReconnected = true;
            Send(new[] { CommandStart });
        }

        /// <summary>
        /// A link lost during a measurement: the insole reconnects by itself; when it is not back
        /// within the settings' reconnect time, the measurement has lost it.
        /// </summary>
        public void DoDisconnected(IMeasurer measurer)
        {
            if (!measurer.IsMeasurementStarted || !IsMeasurementStarted)
            {
                return;
            }

            ErrorMessage = $"Connection to {Name} is lost";
            MeasurementDataProducer.IsDisconnected = true;
            MeasurementDataProducer.GetDeviceProducer(DeviceName).DisconnectTime = DateTime.Now;
            if (!measurer.IsReconnectNeeded)
            {
                MeasurementDataProducer.ConnectionLost = true;
                return;
            }

            Device.StartTimer(TimeSpan.FromSeconds(Math.Max(1, LibGlobalSettings.Settings.ReconnectTime)), () =>
            {
                if (!IsConnected && IsMeasurementStarted && measurer.IsMeasurementStarted)
                {
                    MeasurementDataProducer.ConnectionLost = true;
                }

                return false;
            });
        }

        /// <summary>
        /// Force parcels go to the measurement and its crash backup.
        /// </summary>
        public void DoForceData(IMeasurer measurer, IRawMeasurementData data)
        {
            if (data.IsService || !measurer.IsMeasurementStarted)
            {
                return;
            }

            IsStreamStarted = true;
            MeasurementDataProducer.Produce(data);
            measurer.SerializeForce(this);
        }

        /// <summary>
        /// Sends the command and waits for the insole's answer with the response code.
        /// </summary>
        public async Task<ConfirmationCheckResult> WaitForConfirmation(int confirmationCode, Action command, Action failedAction = null, int timeoutSec = IBleDevice.DefaultTimeoutSec)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _confirmation = (confirmationCode, done);
            command();
            var confirmed = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSec))) == done.Task;
            _confirmation = (0, null);
            if (!confirmed)
            {
                failedAction?.Invoke();
            }

            return confirmed ? ConfirmationCheckResult.Confirmed : ConfirmationCheckResult.NotConfirmed;
        }

        /// <summary>
        /// True when the insole is still recording into its flash.
        /// </summary>
        public async Task<bool> CheckForObmMode()
        {
            var result = await WaitForConfirmation(ResponseRecording, () => SendGetOBMStatusCommand(), null, 2);
            return result == ConfirmationCheckResult.Confirmed;
        }

        #endregion

        #region Stored settings

        private string Prefix => "Dev_" + Address + "_";

        /// <summary>
        /// Keeps what the user set for the insole: selection, colours, zone names and areas.
        /// </summary>
        public void Save()
        {
            var settings = CrossSettings.Current;
            settings.AddOrUpdateValue(Prefix + "Name", Name ?? "");
            settings.AddOrUpdateValue(Prefix + "IsSelected", IsSelected);
            settings.AddOrUpdateValue(Prefix + "TotalColor", ColorTable.GetColorPosition(TotalColor));
            settings.AddOrUpdateValue(Prefix + "Resolution", Resolution);
            for (var i = 0; i < PdoZones.Length; i++)
            {
                PdoZones[i].Save(settings, Prefix, i);
            }
        }

        public void Load()
        {
            var settings = CrossSettings.Current;
            Name = settings.GetValueOrDefault(Prefix + "Name", Name ?? "");
            IsSelected = settings.GetValueOrDefault(Prefix + "IsSelected", IsSelected);
            var color = settings.GetValueOrDefault(Prefix + "TotalColor", -1);
            if (color >= 0)
            {
                TotalColor = ColorTable.TryReadColor(color);
            }

            Resolution = settings.GetValueOrDefault(Prefix + "Resolution", Resolution);
            for (var i = 0; i < PdoZones.Length; i++)
            {
                PdoZones[i].Load(settings, Prefix, i);
            }
        }

        #endregion

        #region Commands

        private int Command(byte code, params byte[] parameters)
        {
            if (!IsConnected)
            {
                return -1;
            }

            Send(new[] { code }.Concat(parameters).ToArray());
            return 0;
        }

        private static byte[] TimeBytes(DateTime time)
        {
            return new[] { (byte)Math.Max(0, time.Year - 2000), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second }
                .Concat(BitConverter.GetBytes((short)time.Millisecond)).ToArray();
        }

        public int SendZeroMeasurementCommand() => Command(CommandZero);

        public int SendCalibrateTheSensorCommand(short calibrationForce, byte aResolution) =>
            Command(CommandCalibrate, BitConverter.GetBytes(calibrationForce).Append(aResolution).ToArray());

        public int SendStartMeasurementCommand()
        {
            IsMeasurementStarted = true;
            WasStopped = false;
            IsStreamStarted = false;
            return Command(CommandStart);
        }

        public int SendStopMeasurementCommand(DateTime time)
        {
            IsMeasurementStarted = false;
            WasStopped = true;
            return Command(CommandStop, TimeBytes(time));
        }

        public int SendSetFrequencyCommand(ushort frequency) => Command(CommandSetFrequency, BitConverter.GetBytes(frequency));

        public int SendSaveCalibrationDataCommand() => Command(CommandSaveCalibration);

        public int SendSaveSensorPropertiesDataCommand(int val) => Command(CommandSaveProperties, BitConverter.GetBytes(val));

        public int SendSetBLEPowerCommand(int powerValue) => Command(CommandSetBlePower, (byte)(sbyte)powerValue);

        public int SendSaveNameCommand(string name) => Command(CommandSaveName, Encoding.UTF8.GetBytes(name ?? ""));

        public int SendCalibrationCorrectionFactorCommand(int val) => Command(CommandCorrection, BitConverter.GetBytes(val));

        public int SendAdvancedCalibrationCorrectionFactorCommand(ushort snum, int val) =>
            Command(CommandSensorCorrection, BitConverter.GetBytes(snum).Concat(BitConverter.GetBytes(val)).ToArray());

        public int SendSaveAdvancedCalibrationCorrectionFactorCommand() => Command(CommandSaveCorrection);

        /// <summary>
        /// Reads the sensor properties again, which hold the new calibration values.
        /// </summary>
        public int UpdateSensorPropertiesCommand()
        {
            RefreshCharacteristics();
            return 0;
        }

        public int SendStartMeasurementStreamAndFlashCommand() => Command(CommandStartStreamAndFlash);

        public int SendStartMeasurementFlashOnlyCommand(DateTime time) => Command(CommandStartFlashOnly, TimeBytes(time));

        public int SendStartMeasurementPartialStreamAndFlashCommand() => Command(CommandStartPartialStreamAndFlash);

        public int SendInsoleNamesCommand(ObservableCollection<IBleDevice> devices) =>
            Command(CommandInsoleNames, devices.SelectMany(d => Encoding.UTF8.GetBytes(d.Name ?? "").Append((byte)0)).ToArray());

        public int SendGetOBMStatusCommand() => Command(CommandObmStatus);

        public int SendStreamDataFromFlashCommand() => Command(CommandStreamFromFlash);

        public int SendRequestDataSizeFromFlashCommand() => Command(CommandDataSize);

        public int SendEraseFlashCommand(EraseType type) => Command(CommandEraseFlash, (byte)type);

        public int SendStopStreamDataFromFlashCommand() => Command(CommandStopFlashStream);

        public int SendEraseFirmwareCommand() => Command(CommandEraseFirmware);

        #endregion
    }
}
