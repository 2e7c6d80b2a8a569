/*
 * Runs the app's own server in process and checks it through the app's settings and files pages.
 * InitializeAsync returns the app to the main page and starts an OwnServer in a fresh temp folder
 * with both ports left to the system; DisposeAsync stops it after each test. Each test fills the
 * server fields with Settings, acts on the pages, then checks files in the server's FilesFolder,
 * FilePath or HubFolder against local ones. WaitFor polls one second at a time, and tests that
 * turn a switch on turn it off again at their end.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using loadpad.Server;
using Xunit;

namespace loadpad.Tests
{
    /// <summary>
    /// The app's own server (stubs/Server, started here on free ports with the CA that ci-part.sh trusts) driven
    /// through the app's pages: connection test, upload, list and download, comment change, upload after a save,
    /// live web chart.
    /// </summary>
    [Collection("App")]
    public class OwnServerTests : IAsyncLifetime
    {
        private readonly AppFixture _app;
        /// <summary>
        /// Set in InitializeAsync, which xUnit runs after the constructor and before each test, so
        /// tests and helpers see it set.
        /// </summary>
        private OwnServer _server;

        public OwnServerTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        public async Task InitializeAsync()
        {
            // Up to five backs, so each test starts on the main page.
            for (int i = 0; i < 5 && !_app.Run("show").Contains("(MainPageSecondTry)"); i++)
            {
                _app.Run("back");
            }
            // Ports of 0 leave the choice to the system; tests read the real ports from
            // _server.TlsPort and _server.HubUrl.
            _server = await OwnServer.StartAsync(new ServerOptions
            {
                Folder = Directory.CreateTempSubdirectory("loadpad-server").FullName,
                TlsPort = 0,
                HubUrl = "http://127.0.0.1:0",
                CaPath = "/tmp/loadpad-server/ca.crt",
            });
        }

        public Task DisposeAsync() => _server.StopAsync();

        private string Hub => "127.0.0.1:" + new Uri(_server.HubUrl).Port;

        [Fact]
        public void UploadFromTheFilesMenuKeepsTheSameBytesAndASecondIsRefused()
        {
            // Made in the app's work folder; stored is where the server keeps an upload of that
            // name.
            string local = NewPdo(Work, "Up_24-06-01 10-00-00-000.pdo", "up");
            string stored = _server.FilePath(local);
            Settings("127.0.0.1", "loadpad", "back");

            Open("FilesButton", "2024-06-01", "Up");
            // The tap's own screens are passed in, so a toast that shows at once still counts.
            Assert.Contains("toast: Uploaded to server", WaitFor(s => s.Contains("toast:"), _app.Run("hold Up", "tap Upload to server")));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(stored));

            // The same name again: the server already holds it, so the toast must say File exists.
            Assert.Contains("toast: File exists", WaitFor(s => s.Contains("toast:"), _app.Run("wait 6", "hold Up", "tap Upload to server")));
            _app.Run("wait 6", "back");
        }

        [Fact]
        public void TheServerPageListsTheFilesAndDownloadsTheTappedOneOrTellsItIsGone()
        {
            // Both files are put straight into the server's folder, so they show only on its list.
            string kept = NewPdo(_server.FilesFolder, "Down_24-06-02 10-00-00-000.pdo", "down");
            string gone = NewPdo(_server.FilesFolder, "Gone_24-06-02 11-00-00-000.pdo", "gone");
            Settings("127.0.0.1", "loadpad", "back");

            _app.Run("tap FilesButton", "wait 2", "tap ServerToolbarItem");
            // Waits for the first node; the second must be found in the same accumulated screens.
            Assert.Contains("Node \"Gone |", WaitFor(s => s.Contains("Node \"Down |")));
            WaitFor(s => s.Contains("toast:"), _app.Run("tap Down"));
            // Tapping a node downloads the file into the work folder under its own name.
            Assert.Equal(File.ReadAllBytes(kept), File.ReadAllBytes(Path.Combine(Work, Path.GetFileName(kept))));

            _app.Run("tap ServerToolbarItem");
            WaitFor(s => s.Contains("Node \"Gone |"));
            // Deleted after the list was shown, so the tap asks for a file the server no longer
            // has; nothing may be written locally.
            File.Delete(gone);
            Assert.Contains("toast: No file", WaitFor(s => s.Contains("toast:"), _app.Run("tap Gone")));
            Assert.False(File.Exists(Path.Combine(Work, Path.GetFileName(gone))));
            _app.Run("back");
        }

        [Theory]
        [InlineData(false, "loadpad", "ServerBox \"connected.png\"")]
        [InlineData(false, "wrong", "ServerBox \"not_connected.png\"")]
        [InlineData(true, "loadpad", "WebBox \"connected.png\"")]
        [InlineData(true, "wrong", "toast: Web Server: Wrong patient ID or password")]
        public void TheConnectionTestShowsWhetherTheServerTakesTheCredential(bool hub, string password, string shown)
        {
            Settings(hub ? Hub : "127.0.0.1", password, "tap BtnTestConn");
            Assert.Contains(shown, WaitFor(s => s.Contains(shown)));
            // Waits until the busy indicator is idle before leaving the settings page.
            WaitFor(s => s.Contains("BusyIndicator idle"), _app.Run("wait 3"));
            _app.Run("back");
        }

        [Fact]
        public void ACommentChangedOnAStoredFileChangesTheServersCopy()
        {
            string local = NewPdo(Work, "Note_24-06-03 10-00-00-000.pdo", "old note");
            string stored = _server.FilePath(local);
            // The server starts with a byte-equal copy, so the change must come from the upload
            // after the save.
            File.Copy(local, stored);
            Settings("127.0.0.1", "loadpad", "tap AutoUploadHeaderLabel");
            Switch("AutostoringToServerSwitch", true);
            _app.Run("back");

            Open("FilesButton", "2024-06-03", "Note");
            _app.Run("tap Note", "wait 3", "tap SavePdoButton", "type EditBox new note", "tap Ok");
            // The condition reads the stored file on disk and ignores the screens.
            WaitFor(_ => File.ReadAllText(stored).Contains("new note"), _app.Run("wait 1"));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(stored));
            Settings("127.0.0.1", "loadpad", "tap AutoUploadHeaderLabel");
            // Turned off at the end, as in the other tests that turn a switch on.
            Switch("AutostoringToServerSwitch", false);
            _app.Run("back", "tap ZeroButton");
        }

        [Fact]
        public void AMeasurementIsUploadedAfterItsSave()
        {
            Settings("127.0.0.1", "loadpad", "tap AutoUploadHeaderLabel");
            Switch("AutostoringToServerSwitch", true);
            _app.Run("back");

            // Measure answers Yes to the save offer; WaitFor starts from that answer's screen.
            Assert.Contains("toast: Uploaded to server", WaitFor(s => s.Contains("toast: Uploaded"), Measure("Yes")));
            // The server folder is new for each test, so the saved measurement is its only file.
            string stored = Directory.GetFiles(_server.FilesFolder).Single();
            Assert.Equal(File.ReadAllBytes(Path.Combine(Work, Path.GetFileName(stored))), File.ReadAllBytes(stored));
            Settings("127.0.0.1", "loadpad", "tap AutoUploadHeaderLabel");
            Switch("AutostoringToServerSwitch", false);
            _app.Run("back");
        }

        [Fact]
        public void AMeasurementStreamsItsSessionAndThenItsFramesToTheHub()
        {
            // No extra commands, so the page stays open for Switch.
            Settings(Hub, "loadpad");
            Switch("WebChartSwitch", true);
            _app.Run("back", "wait 2");

            // The answer No skips the save; the frames still reach the hub.
            Measure("No");
            // Single expects one hub file; each line is one JSON call.
            var calls = File.ReadAllLines(Directory.GetFiles(_server.HubFolder).Single()).Select(l => JsonDocument.Parse(l).RootElement);
            var left = calls.Where(c => c.GetProperty("deviceName").GetString() == "SimLeft").ToList();
            // The first two SimLeft calls must be these two, in this order, with the names spelt
            // as they stand.
            Assert.Equal(new[] { "ServicePass", "AdditonalServiceMessage" }, left.Take(2).Select(c => c.GetProperty("call").GetString()));
            var frames = left.Skip(2).ToList();
            Assert.True(frames.Count > 3);
            float next = 0;
            foreach (var send in frames)
            {
                Assert.Equal("Send", send.GetProperty("call").GetString());
                var times = send.GetProperty("times").EnumerateArray().Select(t => t.GetSingle()).ToArray();
                // Three forces for every time in a Send.
                Assert.Equal(times.Length * 3, send.GetProperty("forces").GetArrayLength());
                // Each Send must start 10 ms after the previous one's last time, the first at 0:
                // times 0 to 0.09 make the next start 0.10.
                Assert.Equal(next, times[0], 3);
                next = times[^1] + 0.01f;
            }
            Settings(Hub, "loadpad");
            Switch("WebChartSwitch", false);
            _app.Run("back");
        }

        private string Work => Path.Combine(_app.Data, "data", "dataPDO");

        private static string NewPdo(string folder, string name, string comment)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // Writes one SimLeft device with 3 sensors; the other numbers are passed as they
            // stand.
            PdoTestFile.Write(path, comment, 700, 30, new PdoTestFile.Device { Name = "SimLeft", Sensors = 3, Records = 6000 });
            return path;
        }

        // The user fills the server part of the settings page, then does the rest on it.
        private string Settings(string address, string password, params string[] more) => _app.Run(new[]
        {
            "tap SettingsButton", "tap Advanced", "tap NovelServerHeaderLabel", "type ServerIpBox " + address,
            "type PortBox " + _server.TlsPort, "type PatientIdBox loadpad", "type AccountPasswordBox " + password,
        }.Concat(more).ToArray());

        private void Switch(string name, bool on)
        {
            // The switch is toggled only when it shows the opposite state, so calling Switch twice
            // with the same value leaves it as set.
            if (_app.Run("show").Contains($"Switch {name} {(on ? "off" : "on")}"))
            {
                _app.Run("toggle " + name);
            }
        }

        // Opens a files page and the day of the file, when it is closed.
        private void Open(string button, string day, string file)
        {
            // Waits for the page to be idle; if the file's node is not listed, its day is tapped
            // to open it.
            if (!WaitFor(s => s.Contains("BusyIndicator idle"), _app.Run("tap " + button)).Contains($"Node \"{file} |"))
            {
                _app.Run("tap Data collection on " + day);
            }
        }

        // A few seconds with the left insole, then the answer to the offer to save.
        private string Measure(string answer)
        {
            var screen = _app.Run("tap SensorsButton", "wait 3");
            if (!screen.Contains("SimLeft (Left) | connected"))
            {
                // The check needs the image on the line right after the SimLeft row, with this
                // exact indentation.
                if (screen.Contains("Row \"SimLeft\"\n      Image \"unchecked.png\""))
                {
                    _app.Run("tap unchecked.png");
                }
                _app.Run("tap Connect");
                WaitFor(s => s.Contains("SimLeft (Left) | connected") && s.Contains("BusyIndicator idle"));
            }
            // Back on the main page, Start may first offer a stream; that offer is accepted.
            if (_app.Run("back", "tap StartButton").Contains("Start stream"))
            {
                _app.Run("tap Start stream");
            }
            // Waits for the save offer's button, matched with its quotes.
            WaitFor(s => s.Contains($"\"{answer}\""), _app.Run("wait 4", "tap StartButton"));
            return _app.Run("tap " + answer);
        }

        // Runs "wait 1" until done holds for what the screen showed meanwhile; returns that.
        private string WaitFor(Func<string, bool> done, string shown = "")
        {
            // At most 40 passes, about 40 s; it returns even if done never holds, and the caller's
            // assert then reports it.
            for (int i = 0; i < 40 && !done(shown); i++)
            {
                shown += _app.Run("wait 1");
            }
            return shown;
        }
    }
}
