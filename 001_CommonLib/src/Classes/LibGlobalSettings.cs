/*
 * The settings every part reads through the static Settings. The app makes its own subclass the
 * instance with InitInstance and persists it in Load and Save; the base keeps the values in memory.
 */
using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    public class LibGlobalSettings : IGlobalSettings
    {
        public static LibGlobalSettings Settings { get; private set; } = new LibGlobalSettings();

        public static T InitInstance<T>() where T : LibGlobalSettings, new()
        {
            var settings = new T();
            Settings = settings;
            return settings;
        }

        public LibGlobalSettings()
        {
            SetDefaultValues();
        }

        public bool Acceleration { get; set; }

        public AudioOnType AudioOn { get; set; }

        public bool Autostoring { get; set; }

        public bool AutostoringToCloud { get; set; }

        public bool AutostoringToServer { get; set; }

        public bool AutostoringWithASCII { get; set; }

        public bool AutostoringWithComments { get; set; }

        public int AveragedCycles { get; set; }

        public bool AveragePeakForce { get; set; }

        public bool AveragePeakPressure { get; set; }

        public bool Biofeedback { get; set; }

        public float BodyWeight { get; set; }

        public virtual float BodyWeightInNewtons => Utility.ConvertWeight(BodyWeight, Units, WeightUnits.N);

        public int CadenceOverSecs { get; set; }

        public int ClockValue { get; set; }

        public bool ClockValueEnabled { get; set; }

        public DefaultLeftRightOrder DefaultLR { get; set; }

        public bool EnabledWebChart { get; set; }

        public FeedbackKind FeedbackGoodOrBad { get; set; }

        public FeedbackType FeedbackSoundOrVibrate { get; set; }

        public float FileBodyWeight { get; set; }

        public virtual float FileBodyWeightInNewtons => Utility.ConvertWeight(FileBodyWeight, Units, WeightUnits.N);

        public bool ForceAsxBW { get; set; }

        public int IntervalLength { get; set; }

        public bool LeftRightOrder { get; set; }

        public float LowerThresholdFile { get; set; }

        public float LowerThresholdMeasure { get; set; }

        public int MaxCycle { get; set; }

        public double MaxForce { get; set; }

        public double MaxPressure { get; set; }

        /// <summary>
        /// The longest measurement in seconds.
        /// </summary>
        public virtual int MeasurementTime { get; set; }

        public int MinCycle { get; set; }

        public string AccountPassword { get; set; }

        public bool PatientMode { get; set; }

        public string UserPasswordForProtectedMode { get; set; }

        public string MasterPasswordForProtectedMode { get; set; }

        public string PatientID { get; set; }

        public int Port_id { get; set; }

        public bool Protected { get; set; }

        public int ReconnectTime { get; set; }

        public string Server_IP { get; set; }

        public bool ShowForceLines { get; set; }

        public bool ShowSumOfInsoleForces { get; set; }

        public virtual string SubjectName { get; set; }

        public WeightUnits Units { get; set; }

        public float UpperLimit { get; set; }

        public float LowerLimit { get; set; }

        public bool UseMaxForceFromFile { get; set; }

        public bool VisualFeedback { get; set; }

        public bool FractionForces { get; set; }

        public bool PressureInsteadOfForces { get; set; }

        public AreaUnits AreaUnits { get; set; }

        public float UpperPressureLimit { get; set; }

        public float LowerPressureLimit { get; set; }

        public string DataUnits => IsPressurePresent ? "kPa" : "N";

        public string DataName => IsPressurePresent ? "Pressure" : "Force";

        public string DataNameLower => DataName.ToLower();

        public string DataNameWithUnits => DataName + " [" + DataUnits + "]";

        public string DataNameLowerWithUnits => DataNameLower + " [" + DataUnits + "]";

        public bool IsPressurePresent { get; set; }

        /// <summary>
        /// When set, a measurement stops if a device still reads no more than
        /// UpperZeroLimitVarianceMeasurement after WidthOfZeroDispersion.
        /// </summary>
        public bool IgnoreDisbalance { get; set; }

        public System.TimeSpan WidthOfZeroDispersion { get; set; }

        public float UpperZeroLimitVarianceMeasurement { get; set; }

        private static LibUtilities Utility => LibUtilities.Utility;

        public virtual void Load()
        {
        }

        public virtual void Save()
        {
        }

        public virtual void SetDefaultValues()
        {
            Acceleration = false;
            AudioOn = AudioOnType.Force;
            Autostoring = false;
            AutostoringToCloud = false;
            AutostoringToServer = false;
            AutostoringWithASCII = false;
            AutostoringWithComments = true;
            AveragedCycles = 5;
            AveragePeakForce = false;
            AveragePeakPressure = false;
            Biofeedback = false;
            BodyWeight = 70;
            Units = WeightUnits.kg;
            CadenceOverSecs = 10;
            ClockValue = 0;
            ClockValueEnabled = false;
            DefaultLR = DefaultLeftRightOrder.RedBlue;
            EnabledWebChart = false;
            FeedbackGoodOrBad = FeedbackKind.Good;
            FeedbackSoundOrVibrate = FeedbackType.Sound;
            FileBodyWeight = 0;
            ForceAsxBW = false;
            IntervalLength = 10;
            LeftRightOrder = false;
            LowerThresholdFile = 30;
            LowerThresholdMeasure = 30;
            MaxCycle = 2000;
            MinCycle = 200;
            MaxForce = 1200;
            MaxPressure = 1200;
            MeasurementTime = 600;
            AccountPassword = "";
            PatientMode = false;
            UserPasswordForProtectedMode = "";
            PatientID = "";
            Port_id = 443;
            Protected = false;
            ReconnectTime = 30;
            Server_IP = "";
            ShowForceLines = true;
            ShowSumOfInsoleForces = false;
            SubjectName = "Subject";
            UpperLimit = 800;
            LowerLimit = 50;
            UseMaxForceFromFile = false;
            VisualFeedback = false;
            FractionForces = false;
            PressureInsteadOfForces = false;
            AreaUnits = AreaUnits.cm2;
            UpperPressureLimit = 400;
            LowerPressureLimit = 50;
            IsPressurePresent = false;
            IgnoreDisbalance = false;
            WidthOfZeroDispersion = System.TimeSpan.FromSeconds(5);
            UpperZeroLimitVarianceMeasurement = 5;
        }

        public float GetUpperLimit() => IsPressurePresent ? UpperPressureLimit : UpperLimit;

        public float GetLowerLimit() => IsPressurePresent ? LowerPressureLimit : LowerLimit;

        public bool IsValidPasswordForProtectedMode(string password)
        {
            return !string.IsNullOrEmpty(password) &&
                   (password == UserPasswordForProtectedMode || password == MasterPasswordForProtectedMode);
        }
    }
}
