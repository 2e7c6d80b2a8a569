/*
 * Writes recordings with PdoTestFile into the folder the app lists, edits their forces in place,
 * then drives the running app through text commands and checks its screens, its log lines and the
 * files it writes. RunUntil and Screen poll the app in half-second waits until an expected text
 * appears, RunUntil keeping every screen and Screen only the latest. Open goes from the files page
 * to a recording's main page, expanding the day node when needed. Several tests read saved files
 * back with CommonLib's PdoFileReader to compare records and comments.
 */
using System.IO;
using System.Linq;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using Xunit;

namespace loadpad.Tests
{
    /// <summary>
    /// Issue 9: recordings opened from the files page, their plot, statistics, cut, saves, dropped frames and deletes.
    /// </summary>
    [Collection("App")]
    public class RecordingsTests
    {
        /// <summary>
        /// Shared by every test in the "App" collection, which is why the constructor resets it
        /// before each test.
        /// </summary>
        private readonly AppFixture _app;

        public RecordingsTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        /// <summary>
        /// Write and Patch create and edit files here, and the delete test expects this folder to
        /// end with no .pdo.
        /// </summary>
        private string Work => Path.Combine(_app.Data, "data", "dataPDO");

        /// <summary>
        /// Runs the commands, then waits until a screen or a log line shows the text and no load indicator is up; returns
        /// all that was shown.
        /// </summary>
        private string RunUntil(string text, params string[] commands)
        {
            // The first check looks at the output of all commands together, so a load indicator
            // shown by any of them causes at least one wait.
            var shown = string.Concat(commands.Select(c => _app.Run(c)));
            // Stops once the latest screen has no load indicator and the text has appeared
            // anywhere so far, or after 40 waits of 0.5 s; with an empty text it only waits out
            // the load indicator. Giving up returns what was shown rather than failing, leaving
            // the assertion to the caller.
            for (var (screen, i) = (shown, 0); (screen.Contains("popup LoadIndicator") || !shown.Contains(text)) && i < 40; i++)
            {
                shown += screen = _app.Run("wait 0.5");
            }

            return shown;
        }

        /// <summary>
        /// Runs the commands, then waits until the screen shows the text; returns that screen.
        /// </summary>
        private string Screen(string text, params string[] commands)
        {
            // Unlike RunUntil, only the latest screen is kept, so a text shown earlier and then
            // gone is not found.
            var screen = _app.Run(commands);
            for (var i = 0; !screen.Contains(text) && i < 40; i++)
            {
                screen = _app.Run("wait 0.5");
            }

            return screen;
        }

        /// <summary>
        /// Two insoles of 3 sensors whose total force is 3 * (i % 500) + 0.75 N in record i (10 ms a record): with the
        /// file threshold of 30 N the contacts are the records 10..499 of each 500, 10 of them end in the file.
        /// </summary>
        private PdoTestFile.Device[] Write(string name, string comment, params PdoTestFile.Device[] devices)
        {
            // With no devices given, two 3-sensor insoles of 5200 records: the last record, 5199,
            // lies at 5199 * 10 ms = 51.99 s, the duration the files page shows.
            devices = devices.Length > 0 ? devices : new[]
            {
                new PdoTestFile.Device { Name = "Walk L", Sensors = 3, Records = 5200 },
                new PdoTestFile.Device { Name = "Walk R", Sensors = 3, Records = 5200 }
            };
            Directory.CreateDirectory(Work);
            // A body weight of 686.7 N, which the statistics page shows as 70.000.
            PdoTestFile.Write(Path.Combine(Work, name), comment, 686.7f, 40f, devices);
            return devices;
        }

        /// <summary>
        /// Sets every force of the records [from, to) of one device.
        /// </summary>
        private void Patch(string name, PdoTestFile.Device[] devices, int device, int from, int to, float force)
        {
            using var w = new BinaryWriter(File.OpenWrite(Path.Combine(Work, name)));
            var d = devices[device];
            // Byte offset of the device's first record: 4 bytes of device count, all main headers,
            // then the records of every earlier device at (Sensors + 1) * 4 bytes each; for device
            // 1 of the default pair that is 4 + 2 * MainHeaderLength + 5200 * 16.
            var start = 4 + devices.Length * LibConsts.MainHeaderLength + devices.Take(device).Sum(e => (long)e.Records * (e.Sensors + 1) * 4);
            for (var k = from; k < to; k++)
            {
                for (var j = 0; j < d.Sensors; j++)
                {
                    // The extra 4 bytes skip the record's time, so only the forces of sensors
                    // 0..Sensors-1 change.
                    w.Seek((int)(start + (long)k * (d.Sensors + 1) * 4 + 4 + j * 4), SeekOrigin.Begin);
                    w.Write(force);
                }
            }
        }

        /// <summary>
        /// Opens the file shown as "Subject | yyyy-MM-dd" from the files page, opening its day first when it is closed;
        /// returns the files page and the main page shown.
        /// </summary>
        private string Open(string node)
        {
            // "Walk | 2024-03-05" splits at "| " into subject and date, and the date names the day
            // node.
            var day = "Data collection on " + node.Split("| ")[1];
            var files = RunUntil(day, "tap FilesButton");
            // The day is tapped only when the file's node is missing from the files page, that is
            // when the day is closed.
            if (!files.Contains("Node \"" + node))
            {
                files += RunUntil("Node \"" + node, "tap " + day);
            }

            // The main page counts as shown once its file name label starts with the subject, the
            // part of the node before the first space.
            return files + RunUntil("FilenameLabel \"" + node.Split(' ')[0], "tap " + node);
        }

        [Fact]
        public void AFileOpensFromTheFilesPageAndItsStatisticsMatchACountByHand()
        {
            var devices = Write("Walk_24-03-05 10-20-30-400.pdo", "ramp walk");
            // The right insole is already loaded when the recording starts: that contact is no step.
            Patch("Walk_24-03-05 10-20-30-400.pdo", devices, 1, 0, 5, 300);

            // Left contacts are records 10..499 of each 500, so the contact time is 490 * 10 ms =
            // 4900 and the peak is 3 * 499 + 0.75 = 1497.75, shown as 1497.8; the patched loaded
            // start of the right insole adds no step, so both sides count 10.
            var main = Open("Walk | 2024-03-05");
            Assert.Contains("Node \"Walk | 2024-03-05 10:20:30 | Duration: 00:00:51.990 | ramp walk\"", main);
            Assert.Contains("FilenameLabel \"Walk 05/03/24 10:20:30:400\"", main);
            Assert.Contains("CommentsLabel \"ramp walk\"", main);
            Assert.Contains("\"Walk R 3\":5200", main);

            // The force lines switch is flipped here and flipped back at the end of the test, so
            // the setting ends as it began.
            _app.Run("tap SettingsButton", "toggle ShowForceLinesSwitch", "back");
            var statistic = Screen("StepCountR", "tap StatisticsButton");
            Assert.Contains("BodyWeightLabel \"70.000\"", statistic);
            foreach (var (side, fti) in new[] { ("L", "38061.0"), ("R", "38105.7") })
            {
                Assert.Contains($"StepCount{side} \"10\"", statistic);
                Assert.Contains($"AverageContactTime{side} \"4900\"", statistic);
                Assert.Contains($"AveragePeakForce{side} \"1497.8\"", statistic);
                Assert.Contains($"ForceTimeIntegral{side} \"{fti}\"", statistic);
            }

            // An empty text makes RunUntil wait only for loading to end before the checks for a
            // crash and a leftover popup.
            var back = RunUntil("", "back", "tap SettingsButton", "toggle ShowForceLinesSwitch", "back");
            Assert.DoesNotContain("crash", back);
            Assert.DoesNotContain("popup", _app.Run("show"));
        }

        [Fact]
        public void ThePlotZoomsScrollsChoosesCurvesAndTheTrackballDrivesTheTime()
        {
            Write("Plot_24-03-07 10-20-30-400.pdo", "plot");
            Open("Plot | 2024-03-07");

            // Choosing curves puts the trackball back at its time and keeps the shown range.
            var curves = RunUntil("", "tap Curves", "wait 1");
            Assert.Contains("Chart \"\":0 \"\":0 \"\":0 \"Walk L 0\":5200 \"Walk L 1\":5200 \"Walk L 2\":5200", curves);
            Assert.Contains("zoom 1 at 0\n", curves);
            // Toggling a curve marks it hidden; toggling it again and reopening the curves shows
            // it without the mark.
            Assert.Contains("\"Walk L 2\":5200(hidden)", _app.Run("toggle Walk LЪ2"));
            Assert.Contains("\"Walk L 2\":5200 ", RunUntil("", "toggle Walk LЪ2", "tap Curves", "wait 3"));
            Assert.Contains("\"Walk L 0\":5200(dim)", _app.Run("tap Hide curves"));
            _app.Run("tap Hide curves");

            Assert.Contains("Label \"10:20:56:", _app.Run("tap Chart"));
            // One second typed from the file start at 10:20:30.400 puts the trackball at
            // 10:20:31:400.
            var time = RunUntil("Label \"10:20:31:400\"", "tap TimeLabel", "type EditBox#3 01", "type EditBox#4 000", "tap Ok");
            Assert.Contains("TimeLabel \"00:00:01.000\"", time);
            // The trackball stays at the typed time when its label switches.
            Assert.Contains("Label \"10:20:31:400\"", RunUntil("", "tap TrackballOptionsButton", "wait 1"));

            // Zooming in around a trackball near the start keeps the window on the data.
            Assert.Contains("zoom 0.5 at 0\n", RunUntil("", "tap AddButton"));
            // Each AddButton halves the zoom, 1 to 0.5 to 0.25, and each DeleteButton doubles it
            // back; the window stays at 0 because the trackball at 1 s lies near the start.
            Assert.Contains("zoom 0.25 at 0\n", RunUntil("", "tap AddButton"));
            // ForwardButton moves the window to 0.0833 and keeps the zoom.
            Assert.Contains("zoom 0.25 at 0.0833\n", RunUntil("", "tap ForwardButton"));
            Assert.Contains("zoom 0.5 at 0\n", RunUntil("", "tap BackButton", "wait 1", "tap DeleteButton"));
            Assert.Contains("zoom 1 at 0\n", RunUntil("", "tap DeleteButton"));
        }

        [Fact]
        public void TheTrackballKeepsTheAverageCurvesPointsAndReportsEachMoveOnce()
        {
            Write("Ave_24-03-09 10-20-30-400.pdo", "ave");
            Write("Bve_24-03-09 11-20-30-400.pdo", "bve");
            // The average peak force setting adds the Ave series, whose points the trackball has
            // to hold.
            _app.Run("tap SettingsButton", "toggle AveragePeakForceSwitch", "back");
            Open("Ave | 2024-03-09");
            _app.Run("tap Chart");
            // Takes the last trackball behavior that has collected points and lists the series
            // label of each point it holds; the Distinct check then fails if any series is held
            // twice.
            var labels = Droid.XFormToAndroidValueChartTranslator.Chart.Behaviors.OfType<Droid.ChartTrackballBehaviorExt>()
                .Last(t => t.ChartPointDictionary.Count > 0).ChartPointDictionary.Values.SelectMany(v => v).Select(p => p.Series.Label).ToList();
            Assert.Contains("Walk LAve 3", labels);
            Assert.Equal(labels.Distinct(), labels);

            // Opened again, the file's trackball moves reach the plot once each.
            var (sent, forwarded) = (0, 0);
            // Counts the messages the trackball sends and those the chart translator passes on;
            // both subscriptions are removed before the asserts, so later opens do not change the
            // counts.
            Xamarin.Forms.MessagingCenter.Subscribe<Droid.ChartTrackballBehaviorExt, object[]>(this, "Index", (s, a) => sent++);
            Xamarin.Forms.MessagingCenter.Subscribe<IXFormToNativeValueChartTranslator, object[]>(this, "Index1", (s, a) => forwarded++);
            Open("Bve | 2024-03-09");
            _app.Run("tap Chart");
            Xamarin.Forms.MessagingCenter.Unsubscribe<Droid.ChartTrackballBehaviorExt, object[]>(this, "Index");
            Xamarin.Forms.MessagingCenter.Unsubscribe<IXFormToNativeValueChartTranslator, object[]>(this, "Index1");
            Assert.True(sent > 0);
            Assert.Equal(sent, forwarded);
        }

        [Fact]
        public void ACutIsSavedAsANewFileThatReadsBackWithItsRecordsAndTheCommentOfTheOpenFileChanges()
        {
            var devices = Write("Cut_24-03-06 10-20-30-400.pdo", "whole walk");
            Open("Cut | 2024-03-06");

            // The cut runs from 2 s to 5 s after the start, and the second time shows as
            // 10:20:35:400.
            RunUntil("Enter time (second)", "tap CutButton", "wait 1", "tap TimeLabel", "type EditBox#3 02", "type EditBox#4 000", "tap Ok");
            RunUntil("Label \"10:20:35:400\"", "type EditBox#3 05", "type EditBox#4 000", "tap Ok");
            Assert.Contains("log: toast: Measurement saved", RunUntil("log: toast", "tap SavePdoButton", "type EditBox the cut", "tap Ok"));
            Assert.Contains("log: toast: ASCII saved", RunUntil("log: toast", "tap SaveASCIIButton"));

            var cut = new LibFileListClass();
            // The cut holds records 200..500 inclusive, 301 per device, with times restarting at
            // 0, so record 500 sits at 3 s.
            new PdoFileReader().ReadAllFile(Path.Combine(Work, "Cut_24-03-06 10-20-30-400_[period-00-00-02-00-00-05].pdo"), cut);
            Assert.Equal("the cut", cut.Header.Comment);
            foreach (var d in devices)
            {
                var list = cut.GetDataList(d.Name);
                Assert.Equal(301, list.Count);
                Assert.Equal((0f, d.Force(200, 2)), (list[0].CurrentTime, list[0].GetForce(2)));
                Assert.Equal((3f, d.Force(500, 2)), (list[300].CurrentTime, list[300].GetForce(2)));
            }

            var rows = File.ReadAllLines(Path.Combine(Work, "CutASCII_24-03-06 10-20-30-400_[period-00-00-02-00-00-05].txt"));
            // The ASCII export keeps the recording's times, so the row at index 4 starts at the
            // cut's start, 2.000 s, while the .pdo cut starts at 0.
            Assert.StartsWith("2.000\t", rows[4]);

            // Without a cut, Save changes the comment of the open file.
            RunUntil("log: toast", "tap CutButton", "tap SavePdoButton", "type EditBox new comment", "tap Ok");
            var whole = new LibFileListClass();
            // Reading the headers is enough, since only the comment is checked.
            new PdoFileReader().ReadHeaders(Path.Combine(Work, "Cut_24-03-06 10-20-30-400.pdo"), whole);
            Assert.Equal("new comment", whole.Header.Comment);
        }

        [Fact]
        public void DroppedFramesAreListedPerSensorAndFilesAreDeleted()
        {
            var six = new PdoTestFile.Device { Name = "Six", Sensors = 6, Records = 1300 };
            Write("Six_24-03-08 10-20-30-400.pdo", "six", six);
            // Sets the forces of records 100..111 to -1: 12 of 1300 records, which the dropped
            // frames page shows as 12 and 0.92 (12 / 1300 = 0.923 %).
            Patch("Six_24-03-08 10-20-30-400.pdo", new[] { six }, 0, 100, 112, -1);
            Write("Day_24-03-08 11-20-30-400.pdo", "same day");
            // A name with the date written day first is still listed under that day, as the Und
            // node checked below shows.
            Write("Und_08-03-2024_12-20-30-400.pdo", "underscore");
            // A name with no underscore is also written; Delete all has to remove it too for the
            // folder to end with no .pdo.
            Write("nounderscore.pdo", "other");

            var main = Open("Six | 2024-03-08");
            Assert.Contains("CommentsLabel \"six\"", main);
            Assert.Contains("Label \"  Zone5   \"", main);
            var dropped = _app.Run("tap DroppedFramesInfoButton");
            Assert.Contains("Label \"12\"\n    Label \"0.92\"", dropped);
            _app.Run("back");

            RunUntil("Six |", "tap FilesButton");
            // Delete current removes only the held file; the other files of that day stay listed.
            var files = Screen("idle", "hold Six | 2024-03-08", "tap Delete current", "tap Ok", "wait 1");
            Assert.DoesNotContain("Six |", files);
            Assert.Contains("Day |", files);
            Assert.Contains("Node \"Und | 2024-03-08 12:20:30", files);
            // Delete daily removes the held file's whole day, the Und file included.
            files = Screen("idle", "hold Day | 2024-03-08", "tap Delete daily", "tap Ok", "wait 1");
            Assert.DoesNotContain("Node \"Data collection on 2024-03-08\"", files);

            Screen("idle", "tap Delete all", "tap Ok", "wait 1");
            _app.Run("back");
            Assert.Empty(Directory.GetFiles(Work, "*.pdo"));

            // In a folder whose path has an underscore, the ASCII export is found and deleted with its file.
            var folder = Directory.CreateTempSubdirectory("loadpad_rec").FullName;
            var pdo = Path.Combine(folder, "Ann_24-03-09 10-20-30-400.pdo");
            PdoTestFile.Write(pdo, "", 686.7f, 40f, new PdoTestFile.Device { Name = "Walk L", Sensors = 3, Records = 10 });
            File.WriteAllText(Path.Combine(folder, "AnnASCII_24-03-09 10-20-30-400.txt"), "");
            Assert.True(loadpad.FilesPagesHelpers.NovelFileInfo.CreateFromPdoFile(pdo).Result.HaveASCII);
            loadpad.Helpers.Utilities.Delete(pdo).Wait();
            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder);
        }
    }
}
