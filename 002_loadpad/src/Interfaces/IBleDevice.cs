using System;
using System.Threading.Tasks;
using CommonLib.Classes;
using Xamarin.Forms;
using loadpad.Helpers;
using CommonLib.Interfaces;

namespace loadpad.Interfaces
{
    //! Generalized device definiton
    public interface IBleDevice : IBaseDescription, IDescriptionWithAreas, IBleCommand
    {
        /// <summary>
        /// Confirmation code for a finished flash erase, meant to be passed to WaitForConfirmation.
        /// </summary>
        public const int FlashErasedConfirmationCode = 49;
        /// <summary>
        /// Default wait in seconds, used by WaitForConfirmation when no timeout is given.
        /// </summary>
        public const int DefaultTimeoutSec = 5;

        // predefeined for everything
        bool IsConnected { get; set; }

        /// <summary>
        /// Read-only here, unlike IsConnected, which callers may set.
        /// </summary>
        bool IsConnecting { get; }

        bool NeedReconnect { get; set; }

        bool IsDiscovered { get; set; }

        bool IsSelected { get; set; }

        bool IsManualConnection { get; set; }

        bool IsMeasurementStarted { get; set; }

        bool WasStopped { get; set; }

        string Name { get; set; }

        string Address { get; set; }

        string FriendlyName { get; }

        Color TotalColor { get; set; }

        string LeftRightImage { get; }

        /// <summary>
        /// Measurements per update, settable by callers.
        /// </summary>
        int MeasPerUpdate { get; set; }

        byte StoredScanPeriod { get; set; }

        // Not new protocol attributes
        LeftRightEnum LeftRight { get; set; }

        int Resolution { get; set; }

        int SensorLocation { get; set; }

        bool IsBatteryLow { get; }

        int TotalFramesCount { get; set; }

        double Multiplier { get; set; }

        int Rssi { get; set; }

        DateTime StartTime { get; set; }

        SYNCTimer SynchForTimer { get; set; }

        SYNCResponce SyncForResponceStop { get; set; }

        // Non-lin attributes
        string SoftwareVersion { get; set; }

        FirmwareVersions FirmwareVersion { get; set; }

        int MinorFirmwareVersion { get; set; }


        StreamTypes StreamType { get; set; }

        int DataSize { get; set; }

        int BasePacketSize { get; set; }

        /// <summary>
        /// Same zone array shape as on IPdoDeviceDescription.
        /// </summary>
        PdoZone[] PdoZones { get; }

        //! Connect to device
        /// <summary>
        /// Заведено, чтобы учитывать различную реакцию в процессе попытки вручную и автоматического подключения,
        ///  в разных ситуациях - устройство может ошибочно пытаться 
        ///  подключаться к нескольким наушникам и запутаться.
        /// </summary>
        /// <param name="isManualConnection"></param>
        void Connect(bool isManualConnection);

        //! Disconnect of device
        void Disconnect();

        //! Get common characteristics like name, MAC etc
        Task<bool> ReadCommonCharacteristics();

        //! refresh serial number and ADC Voltage MCU Battery Temperature
        void RefreshCharacteristics();

        //! Get new battery level value
        void ReadBatteryLevel();

        //! Processing Low battery level indication
        void MakeLowBatteryAlert();

        void ProceedLowBatteryCase();

        //! Load settings for current device
        void Load();

        //! Save settings for current device
        void Save();

        // register callback
        void RegisterCallback(ICallback callback);

        void UnregisterCallback(ICallback callback);

        /// <summary>
        /// Обязательная процедура
        /// </summary>
        void SetupSubscription(bool value);

        /// <summary>
        /// Takes the callback that will receive data once measurement begins.
        /// </summary>
        void PrepareToMeasurement(ICallback callback);

        bool IsNewProtocol();

        //! If distance between two adjunement high achives some value
        bool DataTooHigh(float testData);

        bool IsCorruptedData(IRawMeasurementData data);

        bool Ready { get; }

        bool NotEmptyCount { get; }

        void DoConnected(IMeasurer measurer);

        void DoDisconnected(IMeasurer measurer);

        void DoForceData(IMeasurer measurer, IRawMeasurementData data);

        Task<bool> CheckForObmMode();

        //! Force data has arrived since the measurement was started
        bool IsStreamStarted { get; }

        //! The last error the device reported, empty when none
        string ErrorMessage { get; }

        //! The start command was not answered and has to be sent again
        bool NeedToResend { get; }

        //! True when the radio module reported errors that end the measurement
        bool RadioModuleErrorsProcess();

        //! The device's last total force, or its average peak force
        float GetCurrentForce(bool average);

        //! The device was checked against the zero-variance limit in this measurement
        bool VarianceLimitsMeasured { get; set; }

        /// <summary>
        /// Runs command, then waits up to timeoutSec for confirmationCode; failedAction is optional
        /// and may be null. The result can be Unknown, Confirmed or NotConfirmed.
        /// </summary>
        Task<ConfirmationCheckResult> WaitForConfirmation(int confirmationCode, Action command, Action failedAction = null, int timeoutSec = DefaultTimeoutSec);
    }
}
