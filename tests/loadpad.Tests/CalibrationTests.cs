/*
 * Drives the app through its text commands to calibrate and configure the simulated insoles, then
 * checks both the screen text and the values the insole objects report. Each test starts from a
 * reset app. Connect scans until all three simulated insoles are listed, sets each row's check
 * image to the wanted selection and connects; Configure then opens one insole's settings from its
 * row. Helpers return screen text, and assertions search it for view kinds, keys and captions.
 * Tests that change what an insole stores switch it off and on, then read the values back.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CommonLib.Classes;
using loadpad.BleNovel;
using loadpad.Helpers;
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class CalibrationTests
    {
        private readonly AppFixture _app;

        public CalibrationTests(AppFixture app)
        {
            _app = app;
            // xUnit builds a new instance for every test, so each test starts from a freshly reset
            // app, not from whatever page or selection the previous test left.
            _app.Reset();
        }

        /// <summary>
        /// First throws when no device has that name, for example when a scan has not yet listed
        /// it.
        /// </summary>
        private static NovelBleDeviceBase Insole(string name) =>
            (NovelBleDeviceBase)App.AppMainPage.Devices.First(d => d.Name == name);

        // The key of the first view of KIND in the devices page's row of NAME.
        private static string InRow(string screen, string name, string kind)
        {
            var lines = screen.Split('\n').Select(l => l.Trim()).ToList();
            // If no row of that name exists, FindIndex gives -1 and Skip(-1) skips nothing, so the
            // search for KIND starts at the top of the screen.
            var line = lines.Skip(lines.FindIndex(l => l.StartsWith("Row \"" + name))).First(l => l.StartsWith(kind));
            // The key is the first quoted text plus a '#number' suffix when one follows the
            // closing quote, which tells apart views with the same text; for example, Image
            // "unchecked.png"#3 gives unchecked.png#3.
            var m = Regex.Match(line, "\"(.*?)\"(#\\d+)?");
            return m.Groups[1].Value + m.Groups[2].Value;
        }

        // The devices page with just the named insoles selected and connected.
        private string Connect(params string[] names)
        {
            Home();
            var screen = _app.Run("tap SensorsButton");
            // A slow scan is scanned again.
            for (int i = 0; i < 30 && !new[] { "SimLeft", "SimRight", "SimSix" }.All(n => screen.Contains("Row \"" + n)); i++)
            {
                // Each round waits a second, and every tenth round (i = 9, 19, 29) taps Scan
                // instead. If the rows are still missing after 30 rounds, InRow below fails.
                screen = _app.Run(i % 10 == 9 ? "tap Scan" : "wait 1");
            }
            foreach (var name in new[] { "SimLeft", "SimRight", "SimSix" })
            {
                var image = InRow(screen, name, "Image");
                // A tap toggles the image, so it is needed exactly when the state is wrong: a
                // wanted insole still unchecked, or an unwanted one still checked.
                if (image.StartsWith("unchecked") == names.Contains(name))
                {
                    // The screen is replaced after each tap so the next InRow reads the current
                    // keys.
                    screen = _app.Run("tap " + image);
                }
            }
            // Beyond the first 3 s, it waits up to 15 more seconds while the busy indicator is
            // shown.
            screen = _app.Run("tap Connect", "wait 3");
            for (int i = 0; i < 15 && screen.Contains("BusyIndicator busy"); i++)
            {
                screen = _app.Run("wait 1");
            }
            return screen;
        }

        /// <summary>
        /// The first Button under the insole's row is tapped on the screen that Connect returned.
        /// </summary>
        private string Configure(string name) => _app.Run("tap " + InRow(Connect(name), name, "Button"));

        private void Home()
        {
            for (int i = 0; i < 4 && !_app.Run("show").Contains("(MainPageSecondTry)"); i++)
            {
                _app.Run("back", "wait 1");
            }
        }

        /// <summary>
        /// Run returns only the last screen; this joins every screen, so a toast or alert shown
        /// between commands can still be found.
        /// </summary>
        private string All(params string[] commands) => string.Concat(commands.Select(c => _app.Run(c)));

        private void Reconnect(string name) => _app.Run($"insole {name} off", "wait 2", $"insole {name} on", "wait 4");

        /// <summary>
        /// The expected sum of the stored calibration values is five times the weight in newtons,
        /// truncated toward zero by the cast.
        /// </summary>
        private static int Parameter(float weight) => (int)(GlobalSettings.WeightInNewtons(weight) * 5);

        private string LoadAndZero(string weight) =>
            _app.Run("tap Zero1Button", "wait 1", "type WeightEntry " + weight, "pick ResolutionPicker 9", "tap LoadButton", "wait 1", "tap Zero2Button", "wait 1");

        [Fact]
        public void ZeroLoadZeroAndSaveCalibrateTheInsole()
        {
            Configure("SimLeft");
            Assert.Contains("(CalibratePage)", _app.Run("tap CalibrateButton"));
            // The line ending right after the caption means no "(disabled)" follows, so zero, load
            // and zero enabled Save.
            Assert.Contains("Button SaveButton \"Save\"\n", LoadAndZero("50"));
            Assert.Contains("CalibrationStatus \"Saved.\"", _app.Run("tap SaveButton", "wait 1", "type EditBox 7007", "tap Ok", "wait 1"));
            Home();

            Reconnect("SimLeft");
            Assert.True(Insole("SimLeft").IsConnected);
            // The values are read after the reconnect, so they are what the insole kept, within 2
            // of the expected sum.
            Assert.InRange(Insole("SimLeft").CalibrationValues.Sum(v => v), Parameter(50) - 2, Parameter(50) + 2);
        }

        [Fact]
        public void AnEmptyWeightOrAWrongPasswordIsRefused()
        {
            Configure("SimLeft");
            // "type WeightEntry" without text leaves the weight empty before Load is tapped.
            var screen = _app.Run("tap CalibrateButton", "tap Zero1Button", "wait 1", "type WeightEntry", "tap LoadButton", "wait 6");
            Assert.Contains("CalibrationStatus \"Calibration failed! Please try again.\"", screen);
            Assert.Contains("Button Zero1Button \"Zero\"\n", screen);
            Assert.Contains("Button LoadButton \"Load\" (disabled)", screen);

            LoadAndZero("61");
            Assert.Contains("alert \"loadsol\" \"Password is wrong.\"", _app.Run("tap SaveButton", "wait 1", "type EditBox 7070", "tap Ok"));
            // Dismissing the alert and cancelling the password box leaves the calibration unsaved,
            // with Save still enabled.
            screen = _app.Run("answer Ok", "tap Cancel", "wait 1");
            Assert.Contains("CalibrationStatus \"Not saved!\"", screen);
            Assert.Contains("Button SaveButton \"Save\"\n", screen);
            Home();
            // The load of 61 must not have reached the insole.
            Assert.NotInRange(Insole("SimLeft").CalibrationValues.Sum(v => v), Parameter(61) - 2, Parameter(61) + 2);
        }

        [Fact]
        public void AdvancedSettingsAreKeptByTheInsole()
        {
            Configure("SimSix");
            Assert.Contains("Password is wrong.", _app.Run("tap AdvancedButton", "wait 1", "type EditBox 1", "tap Ok"));
            // After the refused code, another code opens the advanced page.
            Assert.Contains("(AdvancedPage)", _app.Run("answer Ok", "type EditBox 81675", "tap Ok"));
            _app.Run("tap Sensor properties", "tap ButtonR", "type SensorTypeEntry 3", "type MultiSensorLayoutEntry 2", "type TimePerFrameEntry 20", "tap Done");
            // All keeps the erase toast, which shows up before the last screen.
            var screen = All("tap EraseFlash", "tap Ok", "wait 1");
            Assert.Contains("toast: Erasing is finished", screen);
            Assert.Contains("Button DoneButton \"Done\"\n", screen);
            Home();

            Reconnect("SimSix");
            var six = Insole("SimSix");
            Assert.Equal((LeftRightEnum.Right, 3, 2, 20), (six.LeftRight, (int)six.SensorType, (int)six.MultiSensorLayout, (int)six.TimePerFrame));
            Configure("SimSix");
            // The advanced values are set back to N, 1, 0 and 10, here without a refused code
            // first.
            _app.Run("tap AdvancedButton", "wait 1", "type EditBox 81675", "tap Ok", "tap Sensor properties", "tap ButtonN", "type SensorTypeEntry 1",
                "type MultiSensorLayoutEntry 0", "type TimePerFrameEntry 10", "tap Done");
            Home();
        }

        [Fact]
        public void CancellingTheBipedalCalibrationStopsItsMeasurement()
        {
            Connect("SimLeft", "SimRight");
            // The body weight is typed in the password-style box, and three dialogs are confirmed
            // before the shift prompt.
            Assert.Contains("Please shift load towards", _app.Run("tap BipedalCalibrationButton", "type EditBox 70,5", "tap Ok", "tap Ok", "wait 1", "tap Ok", "wait 1"));
            Assert.True(Insole("SimLeft").IsMeasurementStarted);
            // The weight typed with a decimal comma is taken as such.
            Assert.Equal(70.5f, LibGlobalSettings.Settings.BodyWeight);

            var screen = All("tap Cancel", "wait 1");
            Assert.Contains("alert \"loadsol\" \"Calibration process failed", screen);
            Assert.Contains("toast: Measurement stopped", screen);
            // Cancelling must stop the measurement on both insoles, not only on the one that was
            // checked above.
            Assert.False(Insole("SimLeft").IsMeasurementStarted || Insole("SimRight").IsMeasurementStarted);
            // The alert is answered so the next Connect can navigate back to the main page.
            _app.Run("answer Ok");

            // Two insoles that are not a left and a right one fail the calibration.
            Connect("SimLeft", "SimSix");
            screen = All("tap BipedalCalibrationButton", "wait 1");
            Assert.Contains("alert \"loadsol\" \"Calibration process failed", screen);
            Assert.DoesNotContain("crash", screen);
            _app.Run("answer Ok");
        }
    }
}
