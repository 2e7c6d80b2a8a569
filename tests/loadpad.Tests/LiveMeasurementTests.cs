/*
 * Runs live measurements end to end with the simulated left and right insoles, whose forces come
 * from the example walk files, and checks what the app shows, sounds, logs and saves. Most tests
 * connect the two insoles on the devices page, start streaming on the main page and stop it. They
 * then read the new PDO file in the work folder and compare each insole's frames with its data
 * file, from whatever point the insole was at, allowing 1.5 N. The kill test runs the launcher as
 * separate processes on a folder of its own. The last three tests skip the screens: they feed a
 * serializer and the measurement data producer directly with an insole made by DispatchProxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using CommonLib.Interfaces;
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using Xunit;

namespace loadpad.Tests
{
    /// <summary>
    /// Live measurements with the simulated left and right insoles, started from the main page.
    /// </summary>
    [Collection("App")]
    public class LiveMeasurementTests
    {
        private readonly AppFixture _app;

        public LiveMeasurementTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        /// <summary>
        /// Saved measurements land here, and the temporary .dat files go to its "temp" subfolder.
        /// </summary>
        private string Work => Path.Combine(_app.Data, "data", "dataPDO");

        /// <summary>
        /// Every command's screen is kept, so toasts, popups and logs shown between commands can be
        /// found.
        /// </summary>
        private string All(params string[] commands) => string.Concat(commands.Select(_app.App.Execute));

        private string Until(string text, int seconds)
        {
            var seen = "";
            // One round per second, at most SECONDS rounds, stopping as soon as the text is seen;
            // with 0 seconds it returns an empty string.
            for (var i = 0; i < seconds && !seen.Contains(text); i++)
            {
                seen += _app.Run("wait 1");
            }
            return seen;
        }

        // The image of a device's row on the devices page, e.g. ("checked.png#2", "SimRight (Right) | connected").
        private static (string Image, string Row) Row(string screen, string device)
        {
            var lines = screen.Split('\n');
            // The first line that starts with the row's caption, ignoring indentation.
            var i = Array.FindIndex(lines, l => l.TrimStart().StartsWith("Row \"" + device));
            // The image key is the first quoted text on the line after the row line; a missing row
            // gives (null, null) instead of throwing.
            return i < 0 ? (null, null) : (lines[i + 1].Split('"')[1], lines[i]);
        }

        /// <summary>
        /// The left and the right insole connected, the six-sensor one not; back on the main page.
        /// </summary>
        private void ConnectLeftAndRight()
        {
            var page = _app.Run("tap SensorsButton");
            // The first time the page opens it scans by itself.
            for (var scan = 0; scan < 2 && Row(page, "SimSix").Row == null; scan++)
            {
                page = (scan == 0 ? "" : _app.Run("tap Scan")) + Until("Row \"SimSix", 15);
                // Only the last screen of the joined text is kept, so Row does not find an older
                // screen's row.
                page = page.Substring(page.LastIndexOf("page \""));
            }
            var changed = false;
            foreach (var device in new[] { "SimLeft", "SimRight", "SimSix" })
            {
                var image = Row(page, device).Image;
                Assert.True(image != null, page);
                // A tap toggles the row, so it is needed for SimSix when checked and for the other
                // two when unchecked.
                if (image.StartsWith("checked") == (device == "SimSix"))
                {
                    changed = true;
                    page = _app.Run("tap " + image);
                }
            }
            // Connect is tapped only when either insole's row lacks "connected"; then up to 20 s
            // pass until the enabled Start button shows.
            if (!Row(page, "SimLeft").Row.Contains("connected") || !Row(page, "SimRight").Row.Contains("connected"))
            {
                changed = true;
                _app.Run("tap Connect");
                Until("Button \"Start\"\n", 20);
            }
            Assert.Contains("(MainPageSecondTry)", _app.Run("tap Start"));
            // A changed list has the app ask each insole whether it records into its flash, 2 s each.
            _app.Run(changed ? "wait 5" : "show");
        }

        /// <summary>
        /// Starts streaming (not recording into the insoles' flash); the screen once it runs or asks for the biofeedback sensor.
        /// </summary>
        private string Start()
        {
            var screen = _app.Run("tap StartButton");
            // At most five rounds. When the start choice is shown it taps "Start stream";
            // otherwise it waits a second. It stops once the button reads Stop or the app asks for
            // the biofeedback sensor.
            for (var i = 0; i < 5 && !screen.Contains("StartButton \"Stop\"") && !screen.Contains("Select sensor"); i++)
            {
                screen = _app.Run(screen.Contains("\"Start stream\"") ? "tap Start stream" : "wait 1");
            }
            return screen;
        }

        /// <summary>
        /// Stops the measurement and declines to save it.
        /// </summary>
        private string StopWithoutSaving()
        {
            var stopped = _app.Run("tap StartButton");
            // The save dialog may already be on the first screen; otherwise it waits up to 3 s for
            // it.
            stopped += stopped.Contains("popup InputDialog") ? "" : Until("popup InputDialog", 3);
            return stopped + _app.Run("tap No");
        }

        private void Settings(params string[] commands)
        {
            // The commands run on the settings page, and the trailing back returns to the main
            // page.
            All(new[] { "tap SettingsButton" }.Concat(commands).Append("back").ToArray());
        }

        private static LibFileListClass Read(string pdo)
        {
            var fileList = new LibFileListClass();
            // ReadAllFile gives -1 on a file it cannot read, so a positive result is required.
            Assert.True(new PdoFileReader().ReadAllFile(pdo, fileList) > 0);
            return fileList;
        }

        /// <summary>
        /// The record holds the frames of the insole's data file, from where the insole stood at the start, one each 10 ms.
        /// </summary>
        private static void AssertForcesOf(IDataList record, string dataFile)
        {
            var frames = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "example", dataFile))
                .Select(l => l.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();
            Assert.True(record.Count > 100, record.Count + " frames");
            // From the 75th parcel of 5 frames on, the app keeps the record in step with the clock, copying or dropping frames.
            var count = Math.Min(record.Count, 75 * 5);
            // A start row fits when every compared frame's first three forces lie within 1.5 N of
            // the file rows that follow it. The modulo wraps around to the top of the file, for
            // insoles whose data loops.
            bool Follows(int start) => Enumerable.Range(0, count).All(i =>
                Enumerable.Range(0, 3).All(j => Math.Abs(record[i].GetForce(j) - frames[(start + i) % frames.Length][j]) <= 1.5f));
            // Any start row will do, since the insole may have been anywhere in its file when the
            // measurement began.
            Assert.Contains(Enumerable.Range(0, frames.Length), Follows);
            // The time check covers every frame, past the 375 compared, so copied or dropped
            // frames still leave an even 10 ms spacing.
            Assert.All(Enumerable.Range(0, record.Count), i => Assert.Equal(i * 0.01f, record[i].CurrentTime, 3));
        }

        [Fact]
        public void AMeasurementOfTwoInsolesIsPlottedLabelledAndSavedWithTheirForces()
        {
            ConnectLeftAndRight();
            Assert.Contains("Button StartButton \"Stop\"", Start());
            var live = _app.Run("wait 3");
            Assert.Matches("Label \"[1-9][0-9.]* N\"", live);
            // The right insole's first series must show a value starting with a nonzero digit, so
            // data is arriving, not just zeros.
            Assert.Matches("\"SimRight 0\":[1-9]", live);
            // The new files are found as the difference from this list.
            var before = Directory.GetFiles(Work);

            Assert.Contains("popup InputDialog", _app.Run("tap StartButton"));
            // "Yes with ASCII" also writes a text file, and its toast can come a few seconds
            // later.
            var saved = All("type EditBox first walk", "tap Yes with ASCII") + Until("ASCII saved", 5);

            Assert.Contains("toast: Measurement saved", saved);
            var files = Directory.GetFiles(Work).Except(before).ToList();
            // Exactly one new text file, named with the SubjectASCII_ prefix.
            Assert.Single(files, f => f.EndsWith(".txt") && Path.GetFileName(f).StartsWith("SubjectASCII_"));
            var record = Read(files.Single(f => f.EndsWith(".pdo")));
            Assert.Equal("first walk", record.Header.Comment);
            // Both insoles are in the header, in this order.
            Assert.Equal(new[] { "SimLeft", "SimRight" }, record.Header.DeviceDescriptions.Select(d => d.DeviceName));
            AssertForcesOf(record.GetDataList("SimLeft"), "walk-left.txt");
            AssertForcesOf(record.GetDataList("SimRight"), "walk-right.txt");
        }

        [Fact]
        public void TheTimeLimitOfTheSettingsStopsTheMeasurement()
        {
            ConnectLeftAndRight();
            Settings("type MeasurementTimeBox 2");
            try
            {
                Start();
                var stopped = Until("popup InputDialog", 5);

                Assert.Contains("toast: Measurement time is over", stopped);
                // MaxTime, in seconds, shows that the recording ended near the limit of 2.
                Assert.InRange(FileListClass.FLC.MaxTime, 1f, 2.1f);
                _app.Run("tap No");
            }
            finally
            {
                // The finally block restores the limit even when an assertion fails.
                Settings("type MeasurementTimeBox 600");
            }
        }

        [Fact]
        public void ALowPhoneBatteryStopsTheMeasurementAndSavesItAtOnce()
        {
            Settings("type SubjectNameBox Zoë");
            ConnectLeftAndRight();
            Start();
            var before = Directory.GetFiles(Work, "*.pdo");
            try
            {
                // The simulated phone battery drops to 2 while measuring.
                var stopped = All("wait 2", "battery 2") + Until("Measurement saved", 5);

                Assert.Contains("toast: Low power", stopped);
                // A low battery saves straight away, without the dialog that asks whether to save.
                Assert.DoesNotContain("InputDialog", stopped);
                // The name's length in the header counts its bytes, so the name reads back whole.
                Assert.Matches("^Zoë_[0-9.]{8} [0-9-]{12}$", Read(Directory.GetFiles(Work, "*.pdo").Except(before).Single()).Header.Filename);
            }
            finally
            {
                // The battery level is restored in finally, so later tests are not stopped by it.
                _app.Run("battery 80");
            }
        }

        [Fact]
        public void BiofeedbackSoundsForTheSensorChosenWhenItCrossesTheLimit()
        {
            ConnectLeftAndRight();
            // Turns biofeedback on, sets the bad sound choice and an upper limit of 300 N.
            Settings("toggle BiofeedbackSwitch", "tap BiofeedbackBadButton", "type UpperLimitBox 300");
            try
            {
                // Zone 3 of the insole goes above 300 N when the foot rolls off; zone 2 never does.
                foreach (var (sensor, above) in new[] { ("SimLeft - Zone 3", true), ("SimLeft - Zone 2", false) })
                {
                    // Each round opens and closes the settings before starting.
                    All("wait 1", "tap SettingsButton", "back");
                    Assert.Contains("Select sensor for biofeedback", Start());
                    // Tapping the sensor answers the prompt; four seconds of log lines are
                    // collected.
                    var sounds = All("tap " + sensor, "wait 4");
                    StopWithoutSaving();

                    // The "below" sound must appear for both sensors; only whether "above" appears
                    // depends on the sensor.
                    Assert.Contains("log: sound: below", sounds);
                    Assert.Equal(above, sounds.Contains("log: sound: above"));
                }
            }
            finally
            {
                Settings("toggle BiofeedbackSwitch", "tap BiofeedbackGoodButton", "type UpperLimitBox 800");
            }
        }

        [Fact]
        public void TheBarViewShowsABarPerSensorAndItsButtonsStopAndShowTheStatistics()
        {
            ConnectLeftAndRight();
            Start();
            var bar = All("wait 1", "tap BarButton", "wait 1");
            Assert.Contains("SfChart BarChart \"\":8", bar.Contains("SfChart BarChart") ? bar : Until("SfChart BarChart", 5));

            Assert.Contains("Button StartButton \"Start\"", StopWithoutSaving());
            // The statistics popup opens from the stopped view, and two backs return to the main
            // page.
            var bars = All("wait 1", "tap Statistic", "back", "back");

            Assert.Contains("popup StatisticPageBW", bars);
            Assert.DoesNotContain("crash", bars);
            Assert.Matches("\\(MainPageSecondTry\\)[^>]*\"SimRight 0\":[1-9]", bars);
        }

        [Fact]
        public void AnInsoleLostForASecondLeavesLostFramesBetweenItsOwnFramesInOrder()
        {
            ConnectLeftAndRight();
            Start();
            var before = Directory.GetFiles(Work, "*.pdo");
            // The left insole is off for one second while streaming; stopping and Yes save the
            // measurement.
            All("wait 2", "insole SimLeft off", "wait 1", "insole SimLeft on", "wait 4", "tap StartButton", "wait 1", "tap Yes");
            Until("Measurement saved", 5);

            var record = Read(Directory.GetFiles(Work, "*.pdo").Except(before).Single()).GetDataList("SimLeft");
            // Frames lost in the gap are stored with a negative force.
            var lost = Enumerable.Range(0, record.Count).Where(i => record[i].GetForce(0) < 0).ToList();
            Assert.InRange(lost.Count, 50, 250);
            // The lost frames form one unbroken run; for example, lost frames 120 to 219 give 100
            // = 219 - 120 + 1.
            Assert.Equal(lost.Count, lost[^1] - lost[0] + 1);
            // Before the gap and after it, short of the 75th parcel received (from then on the app keeps the record in step
            // with the clock), the frames follow the data file. The frame just before the lost ones may be the first after
            // the reconnect, which the app keeps before it resynchronises; a parcel on the air at the drop is lost.
            var frames = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "example", "walk-left.txt"))
                .Select(l => l.Split(' ').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            // The first part stops two frames short of the gap. The second part starts right after
            // the gap and has 350 - lost[0] frames; for lost frames 120 to 219, that is frames 220
            // to 449.
            foreach (var part in new[] { Enumerable.Range(0, lost[0] - 1), Enumerable.Range(lost[^1] + 1, 70 * 5 - lost[0]) })
            {
                var kept = part.ToList();
                bool Follows(int start) => Enumerable.Range(0, kept.Count).All(k =>
                    Enumerable.Range(0, 3).All(j => Math.Abs(record[kept[k]].GetForce(j) - frames[(start + k) % frames.Length][j]) <= 1.5f));
                // Each part searches for its own start row, since after the gap the insole's place
                // in the file has moved on.
                Assert.Contains(Enumerable.Range(0, frames.Length), Follows);
            }
        }

        /// <summary>
        /// The launcher in a process of its own on a data folder, taking the commands; killed once it has shown the last one's screen.
        /// </summary>
        private string Launch(string data, bool kill, params string[] commands)
        {
            // The launcher runs from the test output folder, using the fixture's device list but
            // the given data folder.
            var start = new ProcessStartInfo("dotnet", $"loadpad.Launcher.dll --data \"{data}\" --devices \"{_app.Devices}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var launcher = Process.Start(start);
            // The error stream is read and discarded, so output written there cannot fill its
            // buffer and stall the launcher.
            launcher.ErrorDataReceived += (s, e) => { };
            launcher.BeginErrorReadLine();
            // Every command goes in one write, ending with show when the process is to be killed,
            // or with quit for a normal end.
            launcher.StandardInput.WriteLine(string.Join("\n", commands.Append(kill ? "show" : "quit")));
            var screen = new StringBuilder();
            // When killing, reading stops at the echoed "> show" line; otherwise it stops at the
            // end of the output.
            for (var line = ""; line != null && !(kill && line == "> show"); line = launcher.StandardOutput.ReadLine())
            {
                screen.AppendLine(line);
            }
            // Killing ends the process without any shutdown work, which leaves a running
            // measurement unsaved.
            launcher.Kill();
            launcher.WaitForExit();
            return screen.ToString();
        }

        [Fact]
        public void AMeasurementCutByAKillIsRecoveredAtTheNextStart()
        {
            var data = Directory.CreateTempSubdirectory("loadpad-kill").FullName;
            var work = Path.Combine(data, "data", "dataPDO");
            // Each tap on unchecked.png checks the first still-unchecked row, so two rows get
            // selected.
            var measured = Launch(data, true, "tap SensorsButton", "wait 3", "tap unchecked.png", "tap unchecked.png", "tap Connect", "wait 5",
                "tap Start", "tap StartButton", "tap Start stream", "wait 3");
            Assert.Contains("Button StartButton \"Stop\"", measured);
            // The temporary file holds 16 bytes per frame, so its length gives the number of
            // frames written before the kill.
            var written = new FileInfo(Path.Combine(work, "temp", "SimRight.dat")).Length / 16;

            // The second run ends with quit and must report that the unsaved measurement was
            // restored.
            Assert.Contains("toast: The file has been restored", Launch(data, false, "wait 2"));
            var record = Read(Directory.GetFiles(work, "*.pdo").Single());
            // The restored record holds every frame that reached the temporary file.
            Assert.Equal(written, record.GetDataList("SimRight").Count);
            AssertForcesOf(record.GetDataList("SimLeft"), "walk-left.txt");
            AssertForcesOf(record.GetDataList("SimRight"), "walk-right.txt");
            Directory.Delete(data, true);
        }

        /// <summary>
        /// An insole of 3 sensors and 10 ms a frame, holding what the data producer sets and reads.
        /// </summary>
        public class Insole : DispatchProxy
        {
            /// <summary>
            /// Property names map to their values, seeded with what the producer and the serializer
            /// read; anything else is unset.
            /// </summary>
            private readonly Dictionary<string, object> values = new Dictionary<string, object>
            {
                ["Name"] = "ParcelTest", ["DeviceName"] = "ParcelTest", ["SensorCount"] = (byte)3, ["StoredScanPeriod"] = (byte)10, ["Multiplier"] = 1.0,
                ["LeftRight"] = LeftRightEnum.None
            };

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // "get_Name" and "set_Name" both give "Name"; a name without '_' is used whole,
                // because IndexOf gives -1 and the substring starts at 0.
                var name = method.Name.Substring(method.Name.IndexOf('_') + 1);
                if (method.Name.StartsWith("set_"))
                {
                    // A setter stores its argument, so a later getter returns it.
                    values[name] = args[0];
                }
                // An unset member returns the default of a value type, or null for reference types
                // and void.
                return values.TryGetValue(name, out var value) ? value : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }

        [Fact]
        public void ASerializerMadeWithItsDevicesWritesTheirForceFrames()
        {
            // The proxy implements IBleDevice, and every member call on it goes to Invoke.
            var insole = DispatchProxy.Create<IBleDevice, Insole>();
            var serializer = new DataSerializeClass(new System.Collections.ObjectModel.ObservableCollection<IBleDevice> { insole }, null);
            serializer.SerializeForceToFile(new byte[16], 0, 16, insole);
            // CloseFiles comes before the length check, so the written bytes are on disk.
            serializer.CloseFiles();
            // The file is named after the device name and holds the 16 bytes written.
            Assert.Equal(16, new FileInfo(Path.Combine(Work, "temp", "ParcelTest.dat")).Length);
        }

        [Fact]
        public void ParcelsWithANumberMissingBecomeFramesOneEach10msWithTheLostOnesRecovered()
        {
            var insole = DispatchProxy.Create<IBleDevice, Insole>();
            var producer = MeasurementDataProducer.GetDeviceProducer("ParcelTest");
            // The producer is marked as started so that Produce will accept the parcels.
            producer.IsMeasurementStarted = true;
            try
            {
                // Parcel n: 5 frames of 3 forces, n * 10 + the place in the parcel; a scale of 250 keeps them as sent.
                foreach (byte n in new byte[] { 1, 2, 4 })
                {
                    // Parcel 2, for example, carries bytes 20 to 34, so its second frame's third
                    // force is 20 + 1 × 3 + 2 = 25.
                    var parcel = new byte[] { n, 250, 0 }.Concat(Enumerable.Range(0, 15).Select(i => (byte)(n * 10 + i))).ToArray();
                    // Parcel 3 never arrives.
                    MeasurementDataProducer.Produce(new NewRawMeasurementData(parcel, insole));
                }

                var frames = FileListClass.FLC.GetDataList("ParcelTest");
                // Five frames each for parcels 1, 2 and 4, plus five filled in for the missing
                // parcel 3.
                Assert.Equal(20, frames.Count);
                for (var i = 0; i < 20; i++)
                {
                    Assert.Equal(i * 0.01f, frames[i].CurrentTime, 4);
                    Assert.Equal(i >= 10 && i < 15, frames[i].IsRecovered);
                    var parcel = i < 10 ? i / 5 + 1 : 4;
                    // Frame 7 is in parcel 2, so its third force is 20 + 2 × 3 + 2 = 28. Frame 17
                    // is in parcel 4, giving 40 + 2 × 3 + 2 = 48. The recovered frames 10 to 14
                    // hold -1.
                    Assert.Equal(i >= 10 && i < 15 ? -1f : parcel * 10 + i % 5 * 3 + 2, frames[i].GetForce(2));
                }
            }
            finally
            {
                // The producer, its frames and its dictionary entry are static and keyed by name,
                // so they are removed for ParcelTest even when an assertion fails.
                producer.Clear();
                FileListClass.FLC.InsoleDataDictionary.TryRemove("ParcelTest", out _);
                MeasurementDataProducer.DictionaryDataProducer.TryRemove("ParcelTest", out _);
            }
        }
    }
}
