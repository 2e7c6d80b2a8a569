/*
 * Holds the app's settings beyond those of LibGlobalSettings and moves its values between
 * properties and the CrossSettings key-value store, under keys of the form "GS_" plus a name. The
 * constructor fills in defaults and the list of workflow-defining property names. Load then reads
 * each key, mostly with the property's current value as the fallback, so it relies on those
 * defaults being set first, and Save writes the values back. Several setters normalize or clamp on
 * the way in, including during Load. Stored BLE devices use separate indexed keys, and the static
 * helpers work on the shared Settings instance rather than on this.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using loadpad.Classes;
using loadpad.Interfaces;
using Plugin.Settings;

namespace loadpad.Helpers
{
    /// <summary>
    /// GConfiguration reaches GoogleApiServer by casting LibGlobalSettings.Settings to this type,
    /// so the Google addresses depend on the shared instance being a GlobalSettings.
    /// </summary>
    public class GlobalSettings : LibGlobalSettings
    {
        /// <summary>
        /// Only GetLimit builds keys from this constant; every other key spells the prefix out
        /// literally, so changing it affects only the four limit reads.
        /// </summary>
        private const string Prefix = "GS_";
        /// <summary>
        /// Names of the properties whose values GetHashCode adds up; filled once by the
        /// constructor.
        /// </summary>
        private List<string> _valuableProperties;
        private string _ownCloudServer;

        public int VideoShift { get; set; }

        public int VideoQuality { get; set; }

        public bool CommentAsFilename { get; set; }

        public bool AutostoringToOwnCloud { get; set; }

        public string OwnCloudServer
        {
            get => _ownCloudServer;
            set
            {
                _ownCloudServer = value?.ToLower();
                if (!string.IsNullOrWhiteSpace(_ownCloudServer))
                {
                    if (_ownCloudServer?.IndexOf("https://") == -1)
                    {
                        if (_ownCloudServer?.IndexOf("http://") == -1)
                            _ownCloudServer = "https://" + _ownCloudServer;
                    }
                }
            }
        }

        public string OwnCloudUserName { get; set; }

        public string OwnCloudPassword { get; set; }

        /// <summary>
        /// Root address of Google's APIs, GConfiguration.GoogleApis by default; a local replacement
        /// of Drive and the sign-in (e.g. "http://127.0.0.1:5080/") is set here for runs and tests.
        /// </summary>
        public string GoogleApiServer { get; set; }

        public bool AutostoringToICloud { get; set; }

        public bool CursorDetailed { get; set; }

        public float AccelerationYAxisMinValue { get; set; }

        public float AccelerationYAxisMaxValue { get; set; }

        public AverageLeftRightMode AverageLeftRightInBar { get; set; }

        public bool UseDefaultSertificate { get; set; }

        /// <summary>
        /// Converts through the static WeightInNewtons, which takes the source units from
        /// Settings.Units rather than from this instance's Units.
        /// </summary>
        public override float BodyWeightInNewtons => WeightInNewtons(BodyWeight);

        public override float FileBodyWeightInNewtons => WeightInNewtons(FileBodyWeight);

        private string subjectName;
        public override string SubjectName 
        {
            get => subjectName;
            // Every assignment, including the one in Load, is passed through
            // Utilities.CleanForbiddenSymbols first.
            set => subjectName = Utilities.CleanForbiddenSymbols(value);
        }

        private int measurementTime;
        public override int MeasurementTime 
        {
            get => measurementTime;
            // Values above Consts.MaxMeasurementTime are cut down to it; lower values, negatives
            // included, are kept as given.
            set
            {
                measurementTime = value;
                if (measurementTime > Consts.MaxMeasurementTime)
                    measurementTime = Consts.MaxMeasurementTime;
            }
        }

        private int _inactivityTime;
        public int InactivityTime
        {
            get => _inactivityTime;
            // Negative values are stored as 0, so a stored -5 loads as 0.
            set => _inactivityTime = value < 0 ? 0 : value;
        }

        public bool ClearFlashAfterBtTransfer { get; set; }

        public DefaulMeasurementMode DefaulMeasurementMode { get; set; }


        /// <summary>
        /// True only when server, user name and password are all non-blank; it does not look at the
        /// AutostoringToOwnCloud flag.
        /// </summary>
        public bool AutostoringToOwnCloudEnabled
            => !string.IsNullOrWhiteSpace(OwnCloudServer) &&
               !string.IsNullOrWhiteSpace(OwnCloudUserName) &&
               !string.IsNullOrWhiteSpace(OwnCloudPassword);

        /// <summary>
        /// True only when the server address, patient ID and password are non-blank and the port is
        /// not 0; it does not read AutostoringToServer.
        /// </summary>
        public bool AutostoringToNovelServerEnabled =>
            !string.IsNullOrWhiteSpace(Server_IP) &&
            Port_id != 0 &&
            !string.IsNullOrWhiteSpace(PatientID) &&
            !string.IsNullOrWhiteSpace(AccountPassword);

        public GlobalSettings()
        {
            // Defaults go first so that Load, which mostly falls back to the current property
            // values, finds them in place.
            SetDefaultValues();
            FillValuableProperties();
        }

        /// <summary>
        /// Fills all properties from GlobalSettings which are directly defining workflow and can't be changed when data measurement or visualization is not complete.
        /// This function should be called once (from constructor of GlobalSettings)
        /// </summary>
        private void FillValuableProperties() =>
            _valuableProperties = new List<string>
            {
                "BodyWeight",
                "Units",
                "ForceAsxBW",
                "MaxForce",
                "MaxPressure",
                "UseMaxForceFromFile",
                "ShowForceLines",
                "UpperLimit",
                "UpperPressureLimit",
                "LowerPressureLimit",
                "LowerLimit",
                "MeasurementTime",
                "AveragePeakForce",
                "AveragedCycles",
                "LowerThresholdMeasure",
                "LowerThresholdFile",
                "CadenceOverSecs",
                "MaxCycle",
                "MinCycle",
                "PressureInsteadOfForces",
                "LowerPressureThresholdMeasure",
                "LowerPressureThresholdFile",
                "UpperPressureLimit",
                "LowerPressureLimit"
            };
        /// <summary>
        /// base.SetDefaultValues runs first, so the assignments below override any defaults it sets
        /// for the same properties.
        /// </summary>
        public override void SetDefaultValues()
        {
            base.SetDefaultValues();
            VideoShift = 0;
            VideoQuality = 1;
            CommentAsFilename = false;
            CursorDetailed = false;
            this.FractionForces = false;
            this.PatientMode = false;
            AccelerationYAxisMinValue = -2f;
            AccelerationYAxisMaxValue = 2f;
            AverageLeftRightInBar = AverageLeftRightMode.None;
            InactivityTime = 60;
            ClearFlashAfterBtTransfer = false;
            DefaulMeasurementMode = DefaulMeasurementMode.Ask;
            // Google's root by default, so GConfiguration's addresses point at Google unless a
            // stored GS_GoogleApiServer replaces this.
            GoogleApiServer = GConfiguration.GoogleApis;
        }

        /// <summary>
        /// A key that was never saved usually leaves the property at its current value.
        /// CommentAsFilename, CursorDetailed, FractionForces, PatientMode, the acceleration axis
        /// limits, AverageLeftRightInBar, PressureInsteadOfForces and AreaUnits pass fixed literals
        /// as fallback instead. Reads wrapped in try blocks set a fixed value when the read throws.
        /// </summary>
        public override void Load()
        {
            var settings = CrossSettings.Current;

            // Prefers the float key with an "F" suffix, which Save writes. The older key without
            // the suffix is used only when the float read returns the -1 marker. With
            // GS_UpperLimitF = 80 it returns 80; with no F key it reads GS_UpperLimit, returning
            // limit if that read throws. A saved value of exactly -1 is therefore read as missing.
            float GetLimit(string baseName, float limit)
            {
                var floatVersion = settings.GetValueOrDefault(Prefix + baseName + "F", -1f);
                if (floatVersion == -1)
                {
                    try
                    {
                        return settings.GetValueOrDefault(Prefix + baseName, limit);
                    }
                    catch (Exception )
                    {
                        return limit;
                    }
                }
                return floatVersion;
            }

            try
            {
                BodyWeight = settings.GetValueOrDefault("GS_BodyWeight", BodyWeight);
            }
            catch (Exception)
            {
                // A value that cannot be read is deleted so that later loads do not hit it again;
                // BodyWeight keeps its default.
                settings.Remove("GS_BodyWeight");
            }

            // Enums are stored as their int values; an int with no matching member is cast through
            // unchanged.
            Units = (WeightUnits)settings.GetValueOrDefault("GS_Units", (int)Units);
            ForceAsxBW = settings.GetValueOrDefault("GS_ForceAsxBW", ForceAsxBW);
            SubjectName = settings.GetValueOrDefault("GS_SubjectName", SubjectName);
            try
            {
                MaxForce = settings.GetValueOrDefault("GS_MaxForce", MaxForce);
            }
            catch (Exception)
            {
                // On a failed read, each of these blocks sets a fixed value rather than the
                // default from SetDefaultValues: here MaxForce becomes 1200.
                MaxForce = 1200;
            }

            try
            {
                PatientID = settings.GetValueOrDefault("GS_Patient_ID", PatientID);
            }
            catch (Exception)
            {
                PatientID = "unknown";
            }

            try
            {
                AccountPassword = settings.GetValueOrDefault("GS_Pass", AccountPassword);
            }
            catch (Exception)
            {
                AccountPassword = "";
            }
            try
            {
                Server_IP = settings.GetValueOrDefault("GS_Server_IP", Server_IP);
            }
            catch (Exception)
            {
                Server_IP = "127.0.0.1";
            }

            try
            {
                Port_id = settings.GetValueOrDefault("GS_Server_Port", Port_id);
            }
            catch (Exception)
            {
                Port_id = 443;
            }
     
            UseMaxForceFromFile = settings.GetValueOrDefault("GS_UseMaxForceFromFile", UseMaxForceFromFile);
            ShowForceLines = settings.GetValueOrDefault("GS_ShowForceLines", ShowForceLines);
            UpperLimit = GetLimit("UpperLimit", UpperLimit);
            LowerLimit = GetLimit("LowerLimit", LowerLimit);
            UpperPressureLimit = GetLimit("UpperPressureLimit", UpperPressureLimit);
            LowerPressureLimit = GetLimit("LowerPressureLimit", LowerPressureLimit);
            Biofeedback = settings.GetValueOrDefault("GS_Biofeedback", Biofeedback);
            FeedbackGoodOrBad = (FeedbackKind)settings.GetValueOrDefault("GS_GoodOrBad", (int)FeedbackGoodOrBad);
            FeedbackSoundOrVibrate =
                (FeedbackType)settings.GetValueOrDefault("GS_SoundOrVibrate", (int)FeedbackSoundOrVibrate);

            try
            {
                IntervalLength = settings.GetValueOrDefault("GS_IntervalLength", IntervalLength);
            }
            catch
            {
                IntervalLength = 10;
            }

            // The assignment goes through the setter, so a stored value above
            // Consts.MaxMeasurementTime loads clamped.
            MeasurementTime = settings.GetValueOrDefault("GS_MeasurementTime", MeasurementTime);
            VisualFeedback = settings.GetValueOrDefault("GS_VisualFeedback", VisualFeedback);
            Protected = settings.GetValueOrDefault("GS_Protected", Protected);
            Autostoring = settings.GetValueOrDefault("GS_Autostoring", Autostoring);
            AutostoringWithComments = settings.GetValueOrDefault("GS_AutostoringWithComments", AutostoringWithComments);
            AutostoringWithASCII = settings.GetValueOrDefault("GS_AutostoringWithASCII", AutostoringWithASCII);
            try
            {
                AutostoringToCloud = settings.GetValueOrDefault("GS_AutostoringToCloud", AutostoringToCloud);
            }
            catch (Exception)
            {
                AutostoringToCloud = false;
            }

            try
            {
                AutostoringToServer = settings.GetValueOrDefault("GS_AutostoringToServer", AutostoringToServer);
            }
            catch (Exception)
            {
                AutostoringToServer = false;
            }

            try
            {
                EnabledWebChart = settings.GetValueOrDefault("GS_EnabledWebChart", EnabledWebChart);
            }
            catch (Exception)
            {
                EnabledWebChart = false;
            }

            LeftRightOrder = settings.GetValueOrDefault("GS_LeftRightOrder", LeftRightOrder);
            AveragePeakForce = settings.GetValueOrDefault("GS_AveragePeakForce", AveragePeakForce);
            AveragedCycles = settings.GetValueOrDefault("GS_AveragedCycles", AveragedCycles);
            try
            {
                // The key differs from the property name: LowerThresholdMeasure is stored as
                // GS_LowerThresholdForCycle, the same key Save uses.
                LowerThresholdMeasure = settings.GetValueOrDefault("GS_LowerThresholdForCycle", LowerThresholdMeasure);
            }
            catch (Exception)
            {
                LowerThresholdMeasure = 30;
            }

            try
            {
                // If this read throws, LowerThresholdFile keeps its current value.
                LowerThresholdFile = settings.GetValueOrDefault("GS_LowerThresholdFile", LowerThresholdFile);
            }
            catch (Exception)
            {
            }

            CadenceOverSecs = settings.GetValueOrDefault("GS_CadenceOverSecs", CadenceOverSecs);
            ShowSumOfInsoleForces = settings.GetValueOrDefault("GS_ShowSumOfInsoleForces", ShowSumOfInsoleForces);
            ClockValue = settings.GetValueOrDefault("GS_ClockValue", ClockValue);
            ClockValueEnabled = settings.GetValueOrDefault("GS_ClockValueEnabled", ClockValueEnabled);
            DefaultLR = (DefaultLeftRightOrder)settings.GetValueOrDefault("GS_DefaultLR", (int)DefaultLR);
            AudioOn = (AudioOnType)settings.GetValueOrDefault("GS_AudioOn", (int)AudioOn);
            MaxCycle = settings.GetValueOrDefault("GS_MaxCycle", MaxCycle);
            MinCycle = settings.GetValueOrDefault("GS_MinCycle", MinCycle);
            Acceleration = settings.GetValueOrDefault("GS_Acceleration", Acceleration);
            UserPasswordForProtectedMode = settings.GetValueOrDefault("GS_UserPasswordForProtectedMode", UserPasswordForProtectedMode);
            ReconnectTime = settings.GetValueOrDefault("GS_ReconnectTime", ReconnectTime);
            VideoShift = settings.GetValueOrDefault("GS_VideoShift", VideoShift);
            VideoQuality = settings.GetValueOrDefault("GS_VideoQuality", VideoQuality);
            // These four ignore the current value and fall back to false when the key is missing.
            CommentAsFilename = settings.GetValueOrDefault("GS_CommentAsFilename", false);
            CursorDetailed = settings.GetValueOrDefault("GS_CursorDetailed", false);
            FractionForces = settings.GetValueOrDefault("GS_FractionForces", false);
            PatientMode = settings.GetValueOrDefault("GS_PatientMode", false);
            try
            {
                AccelerationYAxisMinValue = settings.GetValueOrDefault("GS_AccelerationYAxisMinValue", -2f);
            }
            catch (Exception)
            {
                AccelerationYAxisMinValue = -2;
            }

            try
            {
                AccelerationYAxisMaxValue = settings.GetValueOrDefault("GS_AccelerationYAxisMaxValue", 2f);
            }
            catch (Exception)
            {
                AccelerationYAxisMaxValue = 2;
            }

            // A missing key gives enum value 0 here, not the current AverageLeftRightInBar.
            AverageLeftRightInBar = (AverageLeftRightMode)settings.GetValueOrDefault("GS_AverageLeftRightInBar", 0);
            PressureInsteadOfForces = settings.GetValueOrDefault("GS_PressureInsteadOfForces", false);
            AreaUnits = (AreaUnits)settings.GetValueOrDefault("GS_AreaUnits", 0);

            try
            {
                MaxPressure = settings.GetValueOrDefault("GS_MaxPressure", MaxPressure);
            }
            catch (Exception)
            {
                MaxPressure = 1200;
            }

            try
            {
                UseDefaultSertificate = settings.GetValueOrDefault("GS_UseDefaultSertificate", UseDefaultSertificate);
            }
            catch (Exception)
            {
                UseDefaultSertificate = true;
            }
            AutostoringToOwnCloud = settings.GetValueOrDefault("GS_OwnCloudEnabled", AutostoringToOwnCloud);
            OwnCloudServer = settings.GetValueOrDefault("GS_OwnCloudServer", OwnCloudServer);
            OwnCloudUserName = settings.GetValueOrDefault("GS_OwnCloudUserName", OwnCloudUserName);
            OwnCloudPassword = settings.GetValueOrDefault("GS_OwnCloudPassword", OwnCloudPassword);
            // A missing key keeps GConfiguration.GoogleApis from SetDefaultValues; GConfiguration
            // reads this property on every address it builds.
            GoogleApiServer = settings.GetValueOrDefault("GS_GoogleApiServer", GoogleApiServer);
            AutostoringToICloud = settings.GetValueOrDefault("GS_iCloudEnabled", AutostoringToICloud);
            // Passes through the setter, so a negative stored value loads as 0.
            InactivityTime = settings.GetValueOrDefault("GS_InactivityTime", InactivityTime);
            ClearFlashAfterBtTransfer = settings.GetValueOrDefault("GS_ClearFlashAfterBtTransfer", ClearFlashAfterBtTransfer);
            DefaulMeasurementMode = (DefaulMeasurementMode)settings.GetValueOrDefault("GS_DefaulMeasurementMode", (int)DefaulMeasurementMode);
        }

        /// <summary>
        /// Writes every property that Load reads, under the same keys, except that the four limits
        /// go to float keys with the "F" suffix.
        /// </summary>
        public override void Save()
        {
            var settings = CrossSettings.Current;

            settings.AddOrUpdateValue("GS_BodyWeight", BodyWeight);
            settings.AddOrUpdateValue("GS_Units", (int)Units);
            settings.AddOrUpdateValue("GS_ForceAsxBW", ForceAsxBW);
            settings.AddOrUpdateValue("GS_SubjectName", SubjectName);
            settings.AddOrUpdateValue("GS_MaxForce", MaxForce);
            settings.AddOrUpdateValue("GS_UseMaxForceFromFile", UseMaxForceFromFile);
            settings.AddOrUpdateValue("GS_ShowForceLines", ShowForceLines);

            // The older key is removed before the F key is written. After a save, GetLimit in Load
            // finds the float key, and the old key no longer exists to fall back to.
            settings.Remove("GS_UpperLimit");
            settings.AddOrUpdateValue("GS_UpperLimitF", UpperLimit);

            settings.Remove("GS_LowerLimit");
            settings.AddOrUpdateValue("GS_LowerLimitF", LowerLimit);
            
            settings.AddOrUpdateValue("GS_Biofeedback", Biofeedback);
            settings.AddOrUpdateValue("GS_GoodOrBad", (int)FeedbackGoodOrBad);
            settings.AddOrUpdateValue("GS_SoundOrVibrate", (int)FeedbackSoundOrVibrate);
            settings.AddOrUpdateValue("GS_IntervalLength", IntervalLength);
            settings.AddOrUpdateValue("GS_MeasurementTime", MeasurementTime);
            settings.AddOrUpdateValue("GS_VisualFeedback", VisualFeedback);
            settings.AddOrUpdateValue("GS_Protected", Protected);
            settings.AddOrUpdateValue("GS_Autostoring", Autostoring);
            settings.AddOrUpdateValue("GS_AutostoringWithComments", AutostoringWithComments);
            settings.AddOrUpdateValue("GS_AutostoringWithASCII", AutostoringWithASCII);
            settings.AddOrUpdateValue("GS_AutostoringToCloud", AutostoringToCloud);
            settings.AddOrUpdateValue("GS_AutostoringToServer", AutostoringToServer);
            settings.AddOrUpdateValue("GS_EnabledWebChart", EnabledWebChart);
            settings.AddOrUpdateValue("GS_LeftRightOrder", LeftRightOrder);
            settings.AddOrUpdateValue("GS_AveragePeakForce", AveragePeakForce);
            settings.AddOrUpdateValue("GS_AveragedCycles", AveragedCycles);
            settings.AddOrUpdateValue("GS_LowerThresholdForCycle", LowerThresholdMeasure);
            settings.AddOrUpdateValue("GS_LowerThresholdFile", LowerThresholdFile);
            settings.AddOrUpdateValue("GS_CadenceOverSecs", CadenceOverSecs);
            settings.AddOrUpdateValue("GS_ShowSumOfInsoleForces", ShowSumOfInsoleForces);
            settings.AddOrUpdateValue("GS_ClockValue", ClockValue);
            settings.AddOrUpdateValue("GS_ClockValueEnabled", ClockValueEnabled);
            settings.AddOrUpdateValue("GS_DefaultLR", (int)DefaultLR);
            settings.AddOrUpdateValue("GS_AudioOn", (int)AudioOn);
            settings.AddOrUpdateValue("GS_MaxCycle", MaxCycle);
            settings.AddOrUpdateValue("GS_MinCycle", MinCycle);
            settings.AddOrUpdateValue("GS_Acceleration", Acceleration);
            settings.AddOrUpdateValue("GS_UserPasswordForProtectedMode", UserPasswordForProtectedMode);
            settings.AddOrUpdateValue("GS_ReconnectTime", ReconnectTime);
            settings.AddOrUpdateValue("GS_Server_IP", Server_IP);
            settings.AddOrUpdateValue("GS_Patient_ID", PatientID);
            settings.AddOrUpdateValue("GS_Server_Port", Port_id);
            settings.AddOrUpdateValue("GS_Pass", AccountPassword);
            settings.AddOrUpdateValue("GS_VideoShift", VideoShift);
            settings.AddOrUpdateValue("GS_VideoQuality", VideoQuality);
            settings.AddOrUpdateValue("GS_CommentAsFilename", CommentAsFilename);
            settings.AddOrUpdateValue("GS_CursorDetailed", CursorDetailed);
            settings.AddOrUpdateValue("GS_FractionForces", FractionForces);
            settings.AddOrUpdateValue("GS_PatientMode", PatientMode);
            settings.AddOrUpdateValue("GS_AccelerationYAxisMinValue", AccelerationYAxisMinValue);
            settings.AddOrUpdateValue("GS_AccelerationYAxisMaxValue", AccelerationYAxisMaxValue);
            settings.AddOrUpdateValue("GS_AverageLeftRightInBar", (int)AverageLeftRightInBar);
            settings.AddOrUpdateValue("GS_PressureInsteadOfForces", PressureInsteadOfForces);
            settings.AddOrUpdateValue("GS_AreaUnits", (int)AreaUnits);
            settings.AddOrUpdateValue("GS_MaxPressure", MaxPressure);

            // The pressure limits follow the same migration as the force limits above.
            settings.Remove("GS_UpperPressureLimit");
            settings.AddOrUpdateValue("GS_UpperPressureLimitF", UpperPressureLimit);

            settings.Remove("GS_LowerPressureLimit");
            settings.AddOrUpdateValue("GS_LowerPressureLimitF", LowerPressureLimit);
            settings.AddOrUpdateValue("GS_UseDefaultSertificate", UseDefaultSertificate);
            settings.AddOrUpdateValue("GS_OwnCloudEnabled", AutostoringToOwnCloud);
            settings.AddOrUpdateValue("GS_OwnCloudServer", OwnCloudServer);
            settings.AddOrUpdateValue("GS_OwnCloudUserName", OwnCloudUserName);
            settings.AddOrUpdateValue("GS_OwnCloudPassword", OwnCloudPassword);
            settings.AddOrUpdateValue("GS_GoogleApiServer", GoogleApiServer);
            settings.AddOrUpdateValue("GS_iCloudEnabled", AutostoringToICloud);
            settings.AddOrUpdateValue("GS_InactivityTime", InactivityTime);
            settings.AddOrUpdateValue("GS_ClearFlashAfterBtTransfer", ClearFlashAfterBtTransfer);
            settings.AddOrUpdateValue("GS_DefaulMeasurementMode", (int)DefaulMeasurementMode);
        }

        /// <summary>
        /// An empty collection returns before anything is written, so the previously stored list
        /// stays in place. Devices are saved as StoredDeviceName0/StoredDeviceAddress0 and onward,
        /// with the count written first. Saving fewer devices than before lowers the count, so
        /// entries past it are no longer read.
        /// </summary>
        public void SaveStoredDevices(ObservableCollection<IBleDevice> devices)
        {
            if (devices.Count == 0)
                return;
            CrossSettings.Current.AddOrUpdateValue("StoredDevicesCount", devices.Count);

            for (var i = 0; i < devices.Count; ++i)
            {
                CrossSettings.Current.AddOrUpdateValue("StoredDeviceName" + i, devices[i].DeviceName);
                CrossSettings.Current.AddOrUpdateValue("StoredDeviceAddress" + i, devices[i].Address);
            }
        }
        public List<BleDeviceData> LoadStoredDevices()
        {
            var result = new List<BleDeviceData>();

            int storedDevicesCount = GetStoredDevicesCount();

            for (int i = 0; i < storedDevicesCount; i++)
            {
                var name = CrossSettings.Current.GetValueOrDefault("StoredDeviceName" + i, Consts.NoData);
                var address = CrossSettings.Current.GetValueOrDefault("StoredDeviceAddress" + i, Consts.NoData);
                // An entry whose address key is missing (Consts.NoData) is skipped, while a
                // missing name is kept as Consts.NoData.
                if (address != Consts.NoData)
                    result.Add(new BleDeviceData(name, address));
            }
            return result;
        }

        public int GetStoredDevicesCount()
        {
            // Returns 0 when no devices were ever saved, so LoadStoredDevices then returns an
            // empty list.
            return CrossSettings.Current.GetValueOrDefault("StoredDevicesCount", 0);
        }

        public static float WeightInNewtons(float value)
        {
            // Converts from the units in Settings.Units to newtons, whichever instance the value
            // came from.
            return Utilities.ConvertWeight(value, Settings.Units, WeightUnits.N);
        }

        public static void UpdateWeightAndSave(string weight)
        {
            // A null string returns without saving; an empty string sets the weight to 0.
            if (weight == null)
                return;

            // A comma is read as the decimal separator too, so "70,5" and "70.5" both give 70.5
            // whatever the culture.
            try
            {
                Settings.BodyWeight = weight == "" ? 0 : Convert.ToSingle(weight.Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            catch (FormatException )
            {
                // The retry also removes minus signs, so "70,5-" becomes 70.5. If it still fails
                // to parse, or equals the current weight, the method returns early.
                float weiInKg;
                if (!float.TryParse(weight.Replace(',', '.').Replace("-", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out weiInKg))
                    return;
                // When the parsed value equals the current weight, the assignment is skipped, but
                // finally still saves.
                if (MathHelper.IsEqual(Settings.BodyWeight, weiInKg))
                    return;
                Settings.BodyWeight = weiInKg;
            }
            finally
            {
                // Runs on every path past the null check, including the early returns inside the
                // catch. Settings are therefore saved even when the weight is unchanged or
                // unparsable. Exceptions other than FormatException still propagate after this
                // save.
                Settings.Save();
            }
        }

        public override int GetHashCode()
        {
            // Adds up the hash codes of the current values of the properties named in
            // _valuableProperties, read from the shared Settings instance. Each property is
            // visited once, so a name listed twice still counts once, and names matching no
            // property are ignored. The sum wraps on overflow in the default unchecked context.
            int hash = 0;
            PropertyInfo[] allproperties = GetType().GetProperties();
            foreach (PropertyInfo property in allproperties)
            {
                if (_valuableProperties.Contains(property.Name))
                    hash += property.GetValue(Settings).GetHashCode();
            }
            return hash;
        }

        public static int GetPrecision()
        {
            // Reads FractionForces from the shared Settings instance, not from a particular
            // GlobalSettings object.
            return Settings.FractionForces ? 3 : 1;
        }
    }
}
