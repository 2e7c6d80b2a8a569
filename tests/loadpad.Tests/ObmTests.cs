/*
 * Drives the app through text commands on a shared fixture to check OBM measurements with
 * simulated insoles. StartObm switches the mode on the settings page, leaves exactly SimLeft and
 * SimRight checked on the Sensors page, connects them and starts, returning the screens shown
 * until the measurement runs. The first test then checks the recording count on the insole's
 * storage, the Bluetooth download, the saved measurement file and the erase. The second test
 * checks reconnecting a dropped insole, abort and leaving the window. Dispose sets the default
 * mode back to Ask on the phone side.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.StandIn;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using loadpad.BleNovel;
using loadpad.Helpers;
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class ObmTests : IDisposable
    {
        private readonly AppFixture _app;

        public ObmTests(AppFixture app)
        {
            _app = app;
            // xUnit builds a new instance for each test, so the fixture is reset before every
            // test; the "App" collection keeps these classes from running in parallel on the one
            // fixture.
            _app.Reset();
        }

        // The mode set here is kept for the next class.
        public void Dispose() => Phone.Invoke(() =>
        {
            Settings.DefaulMeasurementMode = DefaulMeasurementMode.Ask;
            Settings.Save();
        });

        private static GlobalSettings Settings => (GlobalSettings)LibGlobalSettings.Settings;

        /// <summary>
        /// First throws if no listed device has this name, and the cast throws if the device is not
        /// a NovelBleDeviceBase.
        /// </summary>
        private static NovelBleDeviceBase Insole(string name) =>
            (NovelBleDeviceBase)App.AppMainPage.Devices.First(d => d.Name == name);

        /// <summary>
        /// Commands run one at a time and their screens are joined with nothing between them, so
        /// Wait and the asserts search every screen shown along the way.
        /// </summary>
        private string All(params string[] commands) => string.Concat(commands.Select(c => _app.Run(c)));

        // The screens until all the texts show (at most 15 s).
        private string Wait(string screen, params string[] texts)
        {
            // Texts are searched in the accumulated screens, so a text seen at any point counts;
            // with no texts All is true and the screen comes back unchanged. After 15 passes it
            // returns anyway, and the caller's assert reports the failure.
            for (int i = 0; i < 15 && !texts.All(screen.Contains); i++)
            {
                screen += _app.Run("wait 1");
            }
            return screen;
        }

        // OBM mode set as the user sets it, the left and right insole connected, Start right after the Sensors page
        // closes (while the app asks the insoles whether they record): the OBM window records.
        private string StartObm()
        {
            _app.Run("tap SettingsButton", "tap ModeObmButton", "back");
            // Waits for the last row, SimSix, so all rows are on screen before their images are
            // read.
            var screen = Wait(_app.Run("tap SensorsButton"), "Row \"SimSix");
            foreach (var row in new[] { "SimLeft", "SimRight", "SimSix" })
            {
                // Group 1 is the image on the line after the row, "checked" or "unchecked"; group
                // 2 is the optional "#n" suffix, kept so the tap names that same image.
                var image = Regex.Match(screen, $"Row \"{row}[^\n]*\n\\s*Image \"(\\w+)\\.png\"(#\\d)?");
                // Reads as (image is unchecked) == (row is not SimSix), so a row is tapped when
                // its state is wrong: an unchecked SimLeft gives true == true, and a checked
                // SimSix gives false == false.
                if (image.Groups[1].Value == "unchecked" == (row != "SimSix"))
                {
                    // The next row is matched in the screen shown after this tap.
                    screen = _app.Run($"tap {image.Groups[1].Value}.png{image.Groups[2].Value}");
                }
            }
            Wait(_app.Run("tap Connect", "wait 2"), "SimLeft (Left) | connected", "SimRight (Right) | connected");
            return Wait(_app.Run("tap Start", "tap StartButton", "wait 4"), "Measurement in progress");
        }

        /// <summary>
        /// Counts .rec files whose path holds the insole's address with ':' turned into '-', so
        /// "AA:BB" matches paths containing "AA-BB".
        /// </summary>
        private int Recordings(string name) => Directory.GetFiles(Path.Combine(_app.Data, "insoles"), "*.rec", SearchOption.AllDirectories)
            .Count(f => f.Contains(Insole(name).Address.Replace(':', '-')));

        /// <summary>
        /// Each line of walk-&lt;name&gt;.txt becomes one array of floats; the invariant culture
        /// makes '.' the decimal point whatever the phone's locale.
        /// </summary>
        private float[][] DataFile(string name) => File.ReadAllLines(Path.Combine(Path.GetDirectoryName(_app.Devices), $"walk-{name}.txt"))
            .Select(l => l.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

        [Fact]
        public void AnObmRecordingIsDownloadedSavedOverItsSpanAndErased()
        {
            // A fresh phone: no work folder yet.
            Directory.Delete(Path.Combine(_app.Data, "data", "dataPDO"));
            // With this set, the recording is erased after the transfer, which is checked after
            // the download.
            Phone.Invoke(() => Settings.ClearFlashAfterBtTransfer = true);
            // Taken before the measurement so that only .pdo files written by this test are picked
            // below.
            var started = DateTime.Now;
            var recordings = Recordings("SimLeft");
            Assert.Contains("Label \"Do not close the app!\"", StartObm());
            Assert.Equal(recordings + 1, Recordings("SimLeft"));

            _app.Run("wait 3");
            // The stop tap is bracketed by two clock readings; the saved span must end between
            // them, with 0.1 s to spare on each side.
            var beforeStop = DateTime.Now;
            var screen = _app.Run("tap StopButton");
            var afterStop = DateTime.Now;
            Assert.Contains("Label \"0.1 MB\"#2", Wait(screen, "0.1 MB\"#2"));
            screen = Wait(All("tap Transfer via Bluetooth", "tap Ok", "wait 2"), "(MainPageSecondTry)");
            Assert.Contains("toast: All data transferred.", screen);
            // Back at the count taken before StartObm, so the new recording was erased.
            Assert.Equal(recordings, Recordings("SimLeft"));
            Assert.Equal(StreamTypes.Stream, Insole("SimRight").StreamType);

            var file = new DirectoryInfo(Path.Combine(_app.Data, "data", "dataPDO")).GetFiles("*.pdo")
                .Where(f => f.LastWriteTime >= started).OrderBy(f => f.LastWriteTime).Last();
            var saved = new LibFileListClass();
            Assert.True(new PdoFileReader().ReadAllFile(file.FullName, saved) > 0);
            Assert.Equal(new[] { "SimLeft", "SimRight" }, saved.Header.DeviceDescriptions.Select(d => d.DeviceName).OrderBy(n => n));
            foreach (var description in saved.Header.DeviceDescriptions)
            {
                // The recording covers the span from the insoles' start to the stop, one frame per 10 ms.
                var list = saved.GetDataList(description.DeviceName);
                // For example 350 frames put the end 3.5 s after the saved start time.
                var end = saved.Header.StartMeasurementTime.TimeOfDay + TimeSpan.FromMilliseconds(list.Count * 10);
                Assert.InRange(end, beforeStop.TimeOfDay - TimeSpan.FromSeconds(0.1), afterStop.TimeOfDay + TimeSpan.FromSeconds(0.1));
                // The last frame's time plus 10 ms must equal count × 10 ms to 3 decimals: 350
                // frames need the last frame at 3.49 s.
                Assert.Equal(list.Count * 0.01, list[list.Count - 1].CurrentTime + 0.01, 3);

                // Every frame is one of the insole's own data file.
                var frames = DataFile(description.DeviceName == "SimLeft" ? "left" : "right");
                for (int i = 0; i < list.Count; i++)
                {
                    // Each of the first three forces must lie within 2 + 1 % of a data-file value:
                    // a value of 300 allows a difference of 5.
                    Assert.Contains(frames, f => Enumerable.Range(0, 3).All(j => Math.Abs(f[j] - list[i].GetForce(j)) <= 2 + f[j] / 100));
                }
                // More than 50 distinct total forces shows that the frames vary rather than repeat
                // one value.
                Assert.True(Enumerable.Range(0, list.Count).Select(i => list[i].TotalForce()).Distinct().Count() > 50);
            }
        }

        [Fact]
        public async Task ADroppedInsoleIsReconnectedAndAbortOrLeavingEndsTheSession()
        {
            StartObm();
            // The fixture switches the right insole off; after two seconds the window must show it
            // as not connected and offer Reconnect.
            var screen = _app.Run("insole SimRight off", "wait 2");
            Assert.Contains("Image \"not_connected.png\"", screen);
            Assert.Contains("Button ReconnectButton \"Reconnect\"\n", screen);
            screen = _app.Run("insole SimRight on", "tap ReconnectButton", "wait 3");
            Assert.DoesNotContain("not_connected.png", screen);
            Assert.Contains("Button StopButton \"Stop measurement\"\n", screen);

            // Abort sends no stop: with the flash kept (the default) the insoles record on.
            Assert.Contains("(MainPageSecondTry)", _app.Run("tap AbortButton", "tap Ok", "wait 2"));
            Assert.True(await Insole("SimLeft").CheckForObmMode());

            // Leaving the stopped window lets the insoles go.
            StartObm();
            // Stop, then back out of the stopped window and confirm the dialog.
            Assert.Contains("(MainPageSecondTry)", _app.Run("tap StopButton", "wait 1", "back", "tap Ok", "wait 1"));
            Assert.False(MainPageSecondTry.InOBM);
        }
    }
}
