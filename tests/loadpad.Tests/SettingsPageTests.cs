/*
 * Checks that values entered on the settings page reach the main page and the stored settings, and
 * that they survive an app restart. Values are read back either from the screens or straight from
 * LibGlobalSettings.Settings.
 */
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
            // The weight is typed as 80 kg and then shown in pounds: 80 kg is 176.37 lbs, as
            // checked after the restart.
            var main = _app.Run("tap SettingsButton", "type SubjectNameBox Ann", "tap SubjectBWLabel", "tap UnitsKgButton", "type SubjectWeight 80",
                "tap UnitsLbsButton", "tap Advanced", "type LowerThresholdMeasureBox 45", "back");
            Assert.Contains("Label SubjectName \"Subject: Ann\"", main);

            Assert.Contains("Label SubjectName \"Subject: Ann\"", _app.Restart());
            Assert.Contains("Label SubjectBWLabel \"176.37 lbs \"", _app.Run("tap SettingsButton"));
            Assert.Contains("Entry LowerThresholdMeasureBox \"45\"", _app.Run("tap Advanced"));
            _app.Run("back");
        }

        [Fact]
        public void ButtonPairsAndModeAreKept()
        {
            _app.Run("tap SettingsButton", "toggle BiofeedbackSwitch", "tap VibrateButton", "tap BiofeedbackBadButton", "tap BlueRedButton",
                "tap AudioAveButton", "tap ModeStreamButton", "toggle UsePressureSwitch", "back");
            _app.Restart();

            // Read after Restart, so the values checked are the ones loaded back, not those the
            // taps set.
            var s = (GlobalSettings)LibGlobalSettings.Settings;
            Assert.Equal((FeedbackType.Vibrate, FeedbackKind.Bad, DefaultLeftRightOrder.BlueRed, AudioOnType.AveForce),
                (s.FeedbackSoundOrVibrate, s.FeedbackGoodOrBad, s.DefaultLR, s.AudioOn));
            Assert.Equal((DefaulMeasurementMode.Stream, true), (s.DefaulMeasurementMode, s.PressureInsteadOfForces));
        }

        [Fact]
        public void ForbiddenNameSymbolsAreNotTakenAndEmptyValuesFallBack()
        {
            var screen = _app.Run("tap SettingsButton", "type SubjectNameBox A/n.n");
            // The "/" and "." typed into the name are dropped, leaving the letters only.
            Assert.Contains("Entry SubjectNameBox \"Ann\"", screen);
            Assert.Contains("log: toast: Symbols [ ] / \\", screen);

            Assert.Contains("Label SubjectBWLabel \"75 kg \"", _app.Run("tap SubjectBWLabel", "tap UnitsKgButton", "type SubjectWeight 75", "tap OK"));
            // An empty weight is 0; an empty interval is 10.
            Assert.Contains("Label SubjectBWLabel \"0 kg \"", _app.Run("tap SubjectBWLabel", "type SubjectWeight", "tap OK"));
            _app.Run("tap Advanced", "type IntervalLengthBox", "back");

            // Checks the stored values rather than the screen, with the empty weight and interval
            // at their fallbacks.
            Assert.Equal(("Ann", 0f, 10), (LibGlobalSettings.Settings.SubjectName, LibGlobalSettings.Settings.BodyWeight, LibGlobalSettings.Settings.IntervalLength));
        }
    }
}
