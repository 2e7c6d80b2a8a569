/*
 * Starts a local WebDAV server through a shell script on a free port and drives the app's cloud
 * settings, files pages and a measurement against it. The first test checks a failing and then a
 * passing connection test, the upload of a saved measurement, the refusal of a second upload,
 * deleting and downloading the file back, and the new upload after a comment change. The second
 * test points the app at a port where nothing listens. In finally, both tests go back to the main
 * page and clear the server and password fields; the first also stops the server and deletes its
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace loadpad.Tests
{
    [Collection("App")]
    public class OwnCloudTests
    {
        private readonly AppFixture _app;

        public OwnCloudTests(AppFixture app)
        {
            _app = app;
            // xUnit creates one instance per test, so the fixture is reset before each test.
            _app.Reset();
        }

        [Fact]
        public void AMeasurementIsUploadedListedDownloadedAndReplacedOnTheServer()
        {
            int port = FreePort();
            // The port in the folder name gives each run its own folder under the temp path.
            var dav = Path.Combine(Path.GetTempPath(), "loadpad-dav-" + port);
            // The connection test fails on an empty user folder.
            Directory.CreateDirectory(dav + "/data");
            File.WriteAllText(dav + "/data/welcome.txt", "ownCloud");
            // Started in the background, so Server returns once the script has exited.
            Server($"--background --port {port} --data {dav}/data --run {dav}/run --user loadpad --password loadpad");
            // Polls up to 50 times at 100 ms, about 5 s; the test goes on even if the port never
            // answers, and the connection test then fails.
            for (int i = 0; i < 50 && !Answers(port); i++)
            {
                Thread.Sleep(100);
            }
            try
            {
                var settings = Settings($"http://127.0.0.1:{port}", "wrong", "tap BtnTestOwnCloud", "wait 1");
                Assert.Contains("toast: Test failed", settings);
                Assert.Contains("OwnCloudTestImage \"not_connected.png\"", settings);
                // Only the password changes; the other fields stay as typed by the first Settings
                // call.
                settings = Log("type OwnCloudPasswordBox loadpad", "tap BtnTestOwnCloud", "wait 1");
                Assert.Contains("OwnCloudTestImage \"connected.png\"", settings);
                // The upload switch is toggled only when it shows off; otherwise "show" just reads
                // the screen, so "back" follows in both cases.
                Log(settings.Contains("Switch OwnCloudSwitch off") ? "toggle OwnCloudSwitch" : "show", "back");

                Assert.Contains("toast: Uploaded to ownCloud", Measure());
                // The newest local .pdo is the one Measure just saved.
                var local = Directory.GetFiles(Path.Combine(_app.Data, "data", "dataPDO"), "*.pdo").OrderBy(File.GetLastWriteTime).Last();
                // Single fails unless exactly one file with that name exists anywhere under the
                // server's data folder.
                var remote = Directory.GetFiles(dav + "/data", Path.GetFileName(local), SearchOption.AllDirectories).Single();
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(remote));

                // The file's row: "Subject | 2026-01-31 12:00:00" for Subject_26-01-31 12-00-00-000.pdo.
                var name = Path.GetFileNameWithoutExtension(local);
                // Split at the last underscore, so a subject that itself holds underscores keeps
                // them.
                int cut = name.LastIndexOf('_');
                // [..17] keeps "yy-MM-dd HH-mm-ss" and drops the milliseconds; the null provider
                // parses with the current culture.
                var node = name[..cut] + " | " + DateTime.ParseExact(name[(cut + 1)..][..17], "yy-MM-dd HH-mm-ss", null).ToString("yyyy-MM-dd HH:mm:ss");
                // The same file sent again is refused because the server already has it.
                Assert.Contains("toast: File exists", Log("tap FilesButton", "wait 1", "hold " + node, "tap Upload to OwnCloud", "wait 1"));
                // The local copy is deleted first, so the download below has to come from the
                // server.
                Log("hold " + node, "tap Delete current", "tap Ok", "wait 1");
                Assert.False(File.Exists(local));
                Assert.Contains("(OwnCloudPage)", Log("tap OwnCloud", "wait 1"));
                Assert.Contains("(FilesPage)", Log("tap " + node, "wait 1"));
                Assert.Equal(File.ReadAllBytes(remote), File.ReadAllBytes(local));

                // A new comment rewrites the open file; its copy on the server is deleted and uploaded again.
                Assert.Contains("toast: Uploaded to ownCloud", Log("tap " + node, "wait 1", "tap SavePdoButton", "type EditBox second", "tap Ok", "wait 2"));
                Assert.Contains("second", File.ReadAllText(remote));
            }
            finally
            {
                // Home, then empty server and password fields (the user name is typed again as
                // before), then back to close the settings page.
                Home();
                Settings("", "");
                Log("back");
                // Stops the server through the run folder given at start, then removes its whole
                // folder.
                Server($"--stop --run {dav}/run");
                Directory.Delete(dav, true);
            }
        }

        [Fact]
        public void AServerThatDoesNotAnswerFailsTheTestAndTheListing()
        {
            try
            {
                // FreePort releases its port, so nothing listens there and both the test and the
                // listing must fail.
                Assert.Contains("OwnCloudTestImage \"not_connected.png\"", Settings($"http://127.0.0.1:{FreePort()}", "loadpad", "tap BtnTestOwnCloud", "wait 1"));
                var list = Log("back", "tap FilesButton", "wait 1", "tap OwnCloud", "wait 1");
                Assert.Contains("toast: Check path, login and password.", list);
                Assert.Contains("(OwnCloudPage)", list);
            }
            finally
            {
                Home();
                Settings("", "");
                Log("back");
            }
        }

        private void Home()
        {
            // Up to four backs until the main page shows.
            for (int i = 0; i < 4 && !_app.Run("show").Contains("(MainPageSecondTry)"); i++)
            {
                _app.Run("back");
            }
        }

        /// <summary>
        /// Unlike a plain concatenation, screens are joined with newlines, so each screen starts on
        /// a line of its own.
        /// </summary>
        private string Log(params string[] commands) => string.Join("\n", commands.Select(c => _app.Run(c)));

        // Opens the settings at the ownCloud fields and fills them in; the page stays open.
        private string Settings(string server, string password, params string[] then) => Log(new[]
        {
            "tap SettingsButton", "tap Advanced", "tap OwnCloudHeaderLabel", "tap AutoUploadHeaderLabel",
            "type OwnCloudServerBox " + server, "type OwnCloudUserNameBox loadpad", "type OwnCloudPasswordBox " + password
        }.Concat(then).ToArray());

        // Records a few seconds from an insole and saves it without a comment, back on the main page.
        private string Measure()
        {
            // An insole is connected only if none shows connected; the first unchecked image is
            // tapped.
            if (!Log("tap SensorsButton", "wait 2").Contains("| connected"))
            {
                Log("tap unchecked.png", "tap Connect", "wait 5");
            }
            return Log("tap Start", "tap StartButton", "tap Start stream", "wait 2", "tap StartButton", "wait 1", "tap Yes", "wait 2");
        }

        private static bool Answers(int port)
        {
            try
            {
                // A refused connection raises SocketException and gives false; a connection that
                // opens gives true and is closed at once by using.
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // stubs/WebDav/start.sh: apache2 with mod_dav, as the README starts it.
        private static void Server(string arguments)
        {
            // Walks up from the test binaries to the folder holding loadpad.sln; past the root
            // GetDirectoryName gives null and Path.Combine throws.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "loadpad.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            // Standard error is read to the end before WaitForExit, so a full pipe cannot stall
            // the script.
            using var process = Process.Start(new ProcessStartInfo("bash", "stubs/WebDav/start.sh " + arguments) { WorkingDirectory = root, RedirectStandardError = true });
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the test with the script's error output.
            Assert.True(process.ExitCode == 0, "apache2 (apt-get install -y apache2 apache2-utils): " + error);
        }
    }
}
