using System;
using System.IO;
using Android.StandIn;
using CommonLib.Classes;
using loadpad.Helpers;
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class SettingsPageTests
    {
        private readonly AppFixture _app;

        public SettingsPageTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        [Fact]
        public void ChangedSettingsShowOnTheMainPageAndSurviveARestart()
        {
            var main = _app.Run("tap SettingsButton", "type SubjectNameBox Ann", "tap SubjectBWLabel", "tap UnitsKgButton", "type SubjectWeight 80",
                "tap UnitsLbsButton", "tap Advanced", "type LowerThresholdMeasureBox 45", "back");
            Assert.Contains("Label SubjectName \"Subject: Ann\"", main);

            Assert.Contains("Label SubjectName \"Subject: Ann\"", _app.Restart());
            Assert.Contains("Label SubjectBWLabel \"176.37 lbs \"", _app.Run("tap SettingsButton"));
            Assert.Contains("Entry LowerThresholdMeasureBox \"45\"", _app.Run("tap Advanced"));
            _app.Run("back");
        }

        [Fact]
        public void ButtonPairsModeAndAreaUnitsAreKept()
        {
            _app.Run("tap SettingsButton", "toggle BiofeedbackSwitch", "tap VibrateButton", "tap BiofeedbackBadButton", "tap BlueRedButton",
                "tap AudioAveButton", "tap ModeStreamButton", "toggle UsePressureSwitch", "tap UnitsIn2Button", "back");
            _app.Restart();

            var s = (GlobalSettings)LibGlobalSettings.Settings;
            Assert.Equal((FeedbackType.Vibrate, FeedbackKind.Bad, DefaultLeftRightOrder.BlueRed, AudioOnType.AveForce),
                (s.FeedbackSoundOrVibrate, s.FeedbackGoodOrBad, s.DefaultLR, s.AudioOn));
            Assert.Equal((DefaulMeasurementMode.Stream, true, AreaUnits.in2), (s.DefaulMeasurementMode, s.PressureInsteadOfForces, s.AreaUnits));
        }

        [Fact]
        public void ForbiddenNameSymbolsAndEmptyOrNonNumericValuesAreNotTaken()
        {
            var screen = _app.Run("tap SettingsButton", "type SubjectNameBox A/n.n");
            Assert.Contains("Entry SubjectNameBox \"Ann\"", screen);
            Assert.Contains("log: toast: Symbols [ ] / \\", screen);

            _app.Run("tap SubjectBWLabel", "tap UnitsKgButton", "type SubjectWeight 75", "tap OK", "tap SubjectBWLabel", "type SubjectWeight", "tap OK");
            Assert.Contains("Label SubjectBWLabel \"75 kg \"", _app.Run("tap SubjectBWLabel", "type SubjectWeight abc", "tap OK"));
            _app.Run("tap Advanced", "type IntervalLengthBox", "back");

            Assert.Equal(("Ann", 75f, 10), (LibGlobalSettings.Settings.SubjectName, LibGlobalSettings.Settings.BodyWeight, LibGlobalSettings.Settings.IntervalLength));
        }

        [Fact]
        public void SaveThenAFreshLoadReadsTheValuesBackFromTheFile()
        {
            var data = AppContext.GetData("loadpad.DataFolder");
            var dir = Directory.CreateTempSubdirectory("settings").FullName;
            try
            {
                AppContext.SetData("loadpad.DataFolder", dir);
                new GlobalSettings
                {
                    BodyWeight = 81.5f, Units = WeightUnits.lbs, UpperLimit = 900, MaxForce = 1500, Autostoring = true, SubjectName = "Ann",
                    AccelerationYAxisMinValue = -3.5f, DefaulMeasurementMode = DefaulMeasurementMode.Stream
                }.Save();

                // Another folder first, so the store forgets what it holds and reads the file again.
                AppContext.SetData("loadpad.DataFolder", Path.Combine(dir, "other"));
                var other = new GlobalSettings();
                other.Load();
                Assert.Equal((70f, WeightUnits.kg), (other.BodyWeight, other.Units));

                AppContext.SetData("loadpad.DataFolder", dir);
                var s = new GlobalSettings();
                s.Load();
                Assert.Equal((81.5f, WeightUnits.lbs, 900f, 1500.0, true, "Ann"), (s.BodyWeight, s.Units, s.UpperLimit, s.MaxForce, s.Autostoring, s.SubjectName));
                Assert.Equal((-3.5f, DefaulMeasurementMode.Stream), (s.AccelerationYAxisMinValue, s.DefaulMeasurementMode));
            }
            finally
            {
                AppContext.SetData("loadpad.DataFolder", data);
                Directory.Delete(dir, true);
            }
        }
    }
}
