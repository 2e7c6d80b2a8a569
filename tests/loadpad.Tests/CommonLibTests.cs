/*
 * Tests the shared library without the app: reading and rewriting PDO files made by PdoTestFile,
 * ASCII export, step statistics from Calculations, and a list helper. Each test gets its own
 * instance and therefore its own temporary folder, which Dispose deletes, so files of different
 * tests never mix. The file tests write a file, read it back through PdoFileReader and compare
 * header fields and every record with what PdoTestFile was given. Walk builds an in-memory record
 * of identical, regularly spaced contacts, so the Calculate tests can check counts, times and
 * integrals worked out by hand for whole, range, up-to-current and partly missing data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using Xunit;

namespace loadpad.Tests
{
    public class CommonLibTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("commonlib").FullName;

        /// <summary>
        /// Recursive delete, since the tests leave .pdo and .txt files in the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The two devices differ in sensor count and record count, so reading one device's list
        /// cannot pass by reusing the other's.
        /// </summary>
        private static readonly PdoTestFile.Device Left = new PdoTestFile.Device { Name = "Insole L", Sensors = 3, Records = 5200 };
        private static readonly PdoTestFile.Device Right = new PdoTestFile.Device { Name = "Insole R", Sensors = 6, Records = 6100 };

        private string WriteTwoDeviceFile(string comment = "first walk")
        {
            // The name is fixed, so a second call in the same test overwrites the file.
            var path = Path.Combine(_dir, "walk.pdo");
            PdoTestFile.Write(path, comment, 72.5f, 40f, Left, Right);
            return path;
        }

        [Fact]
        public void ReadAllFile_GivesBackEveryRecordAndTheHeader()
        {
            var path = WriteTwoDeviceFile();
            var fileList = new LibFileListClass();

            var end = new PdoFileReader().ReadAllFile(path, fileList);

            // ReadAllFile returns the position it reached; equal to the file length means nothing
            // was left unread.
            Assert.Equal(new FileInfo(path).Length, end);
            var header = fileList.Header;
            Assert.Equal(2, header.DevicesCount);
            Assert.Equal("first walk", header.Comment);
            Assert.Equal('L', header.Kennung);
            Assert.Equal(72.5f, header.BodyWeight);
            Assert.Equal(40f, header.Threshold);
            // These values are not arguments of Write, so they come from what PdoTestFile writes
            // by itself.
            Assert.Equal((50f, 800f), (header.LowerLimit, header.UpperLimit));
            Assert.Equal((10, 2000, 200), (header.CadenceOverSecs, header.MaxCycle, header.MinCycle));
            Assert.Equal(new TimeSpan(0, 10, 20, 30, 400), header.StartMeasurementTime.TimeOfDay);
            Assert.Equal(LeftRightEnum.Right, header.DeviceDescriptions[1].LeftRight);
            Assert.Equal("Zone2", header.DeviceDescriptions[0].Zones[2].Name);
            foreach (var device in new[] { Left, Right })
            {
                var list = fileList.GetDataList(device.Name);
                Assert.Equal(device.Records, list.Count);
                for (var i = 0; i < device.Records; i++)
                {
                    // Record i is at i times the frame time, in seconds; at 10 ms a frame, record
                    // 250 is at 2.5 s.
                    Assert.Equal(i * device.TimePerFrame / 1000f, list[i].CurrentTime);
                    for (var j = 0; j < device.Sensors; j++)
                    {
                        // Every sensor of every record is compared, so a shift of one sensor or
                        // one record fails.
                        Assert.Equal(device.Force(i, j), list[i].GetForce(j));
                    }
                }
            }
        }

        [Fact]
        public void ChangeComment_IsReadBack()
        {
            var path = WriteTwoDeviceFile();
            var writer = new PdoFileWriter();
            FileSavedEventArgs saved = null;
            // The handler keeps the event arguments so the test can check that the event carried
            // the new comment.
            writer.FileSaved += (s, e) => saved = e;

            Assert.True(writer.ChangeComment(path, "second comment"));

            Assert.Equal("second comment", saved.Comment);
            var fileList = new LibFileListClass();
            // Reading only the headers is enough, since only the comment is checked.
            new PdoFileReader().ReadHeaders(path, fileList);
            Assert.Equal("second comment", fileList.Header.Comment);
        }

        [Fact]
        public void ChangeComment_OfAMissingFileReportsTheError()
        {
            var writer = new PdoFileWriter();
            FileSavingErrorEventArgs error = null;
            writer.FileSavingError += (s, e) => error = e;

            // A missing file gives false, plus a FileSavingError event carrying the message
            // instead of an exception.
            Assert.False(writer.ChangeComment(Path.Combine(_dir, "none.pdo"), "x"));
            Assert.Equal("File not found", error.Message);
        }

        [Fact]
        public void ReadAllFile_OfAFileWithAWrongDeviceCountFails()
        {
            var path = Path.Combine(_dir, "bad.pdo");
            // The file is the Int32 40 as its device count followed by 100 zero bytes, far too
            // short for 40 device descriptions, so the reader returns -1.
            File.WriteAllBytes(path, BitConverter.GetBytes(40).Concat(new byte[100]).ToArray());

            Assert.Equal(-1, new PdoFileReader().ReadAllFile(path, new LibFileListClass()));
        }

        /// <summary>
        /// One insole a count of contacts (15 by default) of 40 frames at 500 N, each after 30 frames without load,
        /// at 10 ms a frame.
        /// </summary>
        private static LibFileListClass Walk(params int[] contacts)
        {
            // No argument means a single insole of 15 contacts.
            contacts = contacts.Length == 0 ? new[] { 15 } : contacts;
            var header = new PdoHeader { DevicesCount = contacts.Length, Threshold = 30 };
            var fileList = new LibFileListClass();
            // Init comes first, since the loop takes the device descriptions from the header.
            fileList.Init(header, new LibGlobalSettings());
            for (var d = 0; d < contacts.Length; d++)
            {
                var description = header.DeviceDescriptions[d];
                description.DeviceName = "Insole " + d;
                description.SensorCount = 1;
                description.TimePerFrame = 10;
                fileList.AddDataList(description);
                // Each contact takes a cycle of 70 frames, and 30 unloaded frames close the last
                // one. For 15 contacts that is 1080 frames, and contact k spans frames 70k + 30 to
                // 70k + 69.
                for (var i = 0; i < contacts[d] * 70 + 30; i++)
                {
                    IMeasurementData data = new MeasurementData(LeftRightEnum.Left) { CurrentTime = i / 100f };
                    // The second condition keeps the final 30 frames unloaded, so the last contact
                    // ends inside the record.
                    data.SetForce(0, i % 70 >= 30 && i < contacts[d] * 70 ? 500 : 0);
                    fileList.Add(ref data, description.DeviceName);
                }

                // RecordCount is set only after the list is filled, so the header matches the
                // list.
                description.RecordCount = fileList.GetDataList(description.DeviceName).Count;
            }

            return fileList;
        }

        [Fact]
        public async Task Calculate_FindsTheStepsAndTheirContactTime()
        {
            var fileList = Walk();
            var statistic = new TotalStatistic(fileList.Header);

            await Calculations.Calculate(fileList, statistic, new CalculationOptions(1) { HowToCalculate = CalculateBy.All });

            var single = statistic.Statistics[0];
            Assert.Equal(15, single.StepCount);
            // 40 loaded frames at 10 ms give 400 ms of contact.
            Assert.Equal(400, single.AverageContactTime);
            Assert.Equal(500, single.AveragePeakForce);
            // Each contact adds 40 frames × 500 N × 0.01 s = 200 N·s, so 15 contacts give 3000
            // N·s.
            Assert.Equal(15 * 40 * 500 * 0.01, single.ForceTimeIntegral, 3);
        }

        [Fact]
        public async Task Calculate_ForARangeCountsOnlyItsSteps()
        {
            var fileList = Walk();
            var statistic = new TotalStatistic(fileList.Header);
            var options = new CalculationOptions(1) { HowToCalculate = CalculateBy.ForRange, FrameFrom = 70, FrameTo = 350 };

            await Calculations.Calculate(fileList, statistic, options);

            // Contacts start at frames 30, 100, 170, 240, 310 and 380. Within frames 70 to 350 lie
            // the four starting at 100, 170, 240 and 310; the last ends at 349.
            Assert.Equal(4, statistic.Statistics[0].StepCount);
            Assert.Equal(400, statistic.Statistics[0].AverageContactTime);
        }

        [Fact]
        public async Task Calculate_TillCurrentCountsTheFinishedSteps()
        {
            var fileList = Walk();
            var statistic = new TotalStatistic(fileList.Header);
            // Frame 400 lies in the sixth contact.
            var options = new CalculationOptions(1) { HowToCalculate = CalculateBy.TillCurrent, FrameTo = 400 };

            await Calculations.Calculate(fileList, statistic, options);

            // The sixth contact (frames 380 to 419) is not finished at frame 400, so five steps
            // count.
            Assert.Equal(5, statistic.Statistics[0].CurrentStepNumber);
            Assert.Equal(5, statistic.Statistics[0].StepCount);
        }

        [Fact]
        public async Task Calculate_ForARangePastTheShorterInsoleReportsTheFailure()
        {
            var fileList = Walk(15, 10);
            var statistic = new TotalStatistic(fileList.Header);
            var options = new CalculationOptions(2) { HowToCalculate = CalculateBy.ForRange, FrameFrom = 770, FrameTo = 1050 };

            // The range starts past the second insole's last record: its figures cannot be computed, nor the balance.
            Assert.False(await Calculations.Calculate(fileList, statistic, options));
            // The first insole's contacts starting at 800, 870, 940 and 1010 lie in the range, so
            // it still gets four steps. The second insole has 10 × 70 + 30 = 730 frames, ending
            // before frame 770.
            Assert.Equal(4, statistic.Statistics[0].StepCount);
            Assert.Equal("-", statistic.FoibString);
        }

        [Fact]
        public void SaveAscii_WritesTheRowsOfTheCut()
        {
            var path = WriteTwoDeviceFile();
            var fileList = new LibFileListClass();
            new PdoFileReader().ReadAllFile(path, fileList);
            var txt = Path.Combine(_dir, "cut.txt");

            // Frames 100 to 200 of both devices are written, the end excluded, giving 100 rows.
            Assert.True(FileSaver.SaveAscii(txt, fileList.Header, fileList, 100, 200, new long[] { 100, 100 }, new long[] { 200, 200 }));

            var lines = File.ReadAllLines(txt);
            Assert.Equal("Comment:first walk", lines[1]);
            var rows = lines.Skip(4).Where(l => l.Length > 0).ToArray();
            Assert.Equal(100, rows.Length);
            var first = rows[0].Split('\t');
            // Column 0 is the time, so row 0 is frame 100 at 1.000 s, and column 3 is the left
            // insole's third sensor.
            Assert.Equal("1.000", first[0]);
            Assert.Equal(Left.Force(100, 2).ToString("F3"), first[3]);
            // The last row is frame 199, at 1.990 s.
            Assert.Equal("1.990", rows[99].Split('\t')[0]);
        }

        [Fact]
        public void SaveAscii_NamesTheInsoleWithDataWhenTheOtherIsEmpty()
        {
            var path = Path.Combine(_dir, "one.pdo");
            // The left device is given no Records, so it has nothing to write.
            PdoTestFile.Write(path, "", 72.5f, 40f, new PdoTestFile.Device { Name = "Insole L", Sensors = 3 },
                new PdoTestFile.Device { Name = "Insole R", Sensors = 1, Records = 300 });
            var fileList = new LibFileListClass();
            new PdoFileReader().ReadAllFile(path, fileList);
            var txt = Path.Combine(_dir, "one.txt");

            Assert.True(FileSaver.SaveAscii(txt, fileList.Header, fileList));

            // The left insole recorded nothing: its five columns stay empty, before the right one's.
            var lines = File.ReadAllLines(txt);
            // Column 6 is the first one after the left insole's empty columns.
            Assert.Equal("Insole R", lines[2].Split('\t')[6]);
            Assert.Equal("1.000", lines[5].Split('\t')[6]);
        }

        [Fact]
        public void ReadAllFile_InChunksGivesTheRecordsOfThePlainRead()
        {
            var path = Path.Combine(_dir, "long.pdo");
            PdoTestFile.Write(path, "", 72.5f, 40f, new PdoTestFile.Device { Name = "Insole L", Sensors = 1, Records = 25000 });
            var chunked = new LibFileListClass();
            var plain = new LibFileListClass();

            new PdoFileReader().ReadAllFile(path, chunked);
            // The third argument asks for the plain read; the chunked one above uses the default.
            new PdoFileReader().ReadAllFile(path, plain, true);

            Assert.Equal(25000, chunked.GetDataList("Insole L").Count);
            // Times and forces of all 25000 records must match, in the same order.
            Assert.Equal(plain.GetDataList("Insole L").Select(r => (r.CurrentTime, r.GetForce(0))),
                chunked.GetDataList("Insole L").Select(r => (r.CurrentTime, r.GetForce(0))));
        }

        [Fact]
        public void IndexOf_OfTheListInterfaceFindsTheFirstOccurrence()
        {
            // The value 4 occurs twice, so an index of 2 would mean the list searched from the
            // end.
            IList<int> list = new ThreadSafeList<int>(new[] { 4, 7, 4 });

            Assert.Equal(0, list.IndexOf(4));
        }
    }
}
