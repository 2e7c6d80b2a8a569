using CommonLib.Classes;
using System.Xml.Serialization;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// User settings persisted through Load and Save; SetDefaultValues restores defaults.
    /// </summary>
    public interface IGlobalSettings
    {
        bool Acceleration { get; set; }

        AudioOnType AudioOn { get; set; }

        bool Autostoring { get; set; }

        bool AutostoringToCloud { get; set; }

        bool AutostoringToServer { get; set; }

        bool AutostoringWithASCII { get; set; }

        bool AutostoringWithComments { get; set; }

        int AveragedCycles { get; set; }

        bool AveragePeakForce { get; set; }

        bool AveragePeakPressure { get; set; }

        bool Biofeedback { get; set; }

        float BodyWeight { get; set; }

        /// <summary>
        /// BodyWeight converted to newtons from the chosen Units.
        /// </summary>
        float BodyWeightInNewtons { get; }

        int CadenceOverSecs { get; set; }

        int ClockValue { get; set; }

        bool ClockValueEnabled { get; set; }

        DefaultLeftRightOrder DefaultLR { get; set; }

        bool EnabledWebChart { get; set; }

        FeedbackKind FeedbackGoodOrBad { get; set; }

        FeedbackType FeedbackSoundOrVibrate { get; set; }

        float FileBodyWeight { get; set; }

        /// <summary>
        /// Body weight stored in the file, in newtons, as opposed to the user's current value.
        /// </summary>
        float FileBodyWeightInNewtons { get; }

        bool ForceAsxBW { get; set; }

        int IntervalLength { get; set; }

        bool LeftRightOrder { get; set; }

        /// <summary>
        /// Separate thresholds for file replay and live measurement, matching CalculationType.
        /// </summary>
        float LowerThresholdFile { get; set; }

        float LowerThresholdMeasure { get; set; }

        int MaxCycle { get; set; }

        double MaxForce { get; set; }

        double MaxPressure { get; set; }

        /// <summary>
        /// Measurement length used by TrimBadData to cut the tail of a recording.
        /// </summary>
        int MeasurementTime { get; set; }

        int MinCycle { get; set; }

        /// <summary>
        /// Password fields are plain strings here; treat them with care when saving settings.
        /// </summary>
        string AccountPassword { get; set; }

        bool PatientMode { get; set; }

        string UserPasswordForProtectedMode { get; set; }

        string MasterPasswordForProtectedMode { get; set; }

        string PatientID { get; set; }

        int Port_id { get; set; }

        bool Protected { get; set; }

        int ReconnectTime { get; set; }

        string Server_IP { get; set; }

        bool ShowForceLines { get; set; }

        bool ShowSumOfInsoleForces { get; set; }

        string SubjectName { get; set; }

        WeightUnits Units { get; set; }

        /// <summary>
        /// UpperLimit and LowerLimit apply to force; the pressure limits apply when
        /// PressureInsteadOfForces is set.
        /// </summary>
        float UpperLimit { get; set; }

        float LowerLimit { get; set; }

        bool UseMaxForceFromFile { get; set; }

        bool VisualFeedback { get; set; }

        bool FractionForces { get; set; }

        bool PressureInsteadOfForces { get; set; }

        AreaUnits AreaUnits { get; set; }

        float UpperPressureLimit { get; set; }

        float LowerPressureLimit { get; set; }

        /// <summary>
        /// Data name and unit texts follow PressureInsteadOfForces and the chosen units.
        /// </summary>
        string DataUnits { get; }

        string DataName { get; }

        string DataNameLower { get; }

        string DataNameWithUnits { get; }

        string DataNameLowerWithUnits { get; }

        /// <summary>
        /// when modified in second version becomes to represent if pressure settings were found on page
        /// </summary>
        bool IsPressurePresent { get; set; }


        void Load();

        void Save();

        void SetDefaultValues();

        /// <summary>
        /// takes properties that are not directly converted to DataNameLower 
        /// and returns correct Property based on User Preferrence
        /// </summary>
        float GetUpperLimit();

        /// <summary>
        /// takes properties that are not directly converted to DataNameLower 
        /// and returns correct Property based on User Preferrence
        /// </summary>
        float GetLowerLimit();

        /// <summary>
        /// Compare input with master and user keys, returns user if equals
        /// </summary>
        /// <param name="password">input</param>
        bool IsValidPasswordForProtectedMode(string password);
    }
}
