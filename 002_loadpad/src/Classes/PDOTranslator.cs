/*
 * Writes a recording as a .pdo in the layout CommonLib's PdoFileReader reads: the device count,
 * one header per device, each device's force records (time in seconds from the start of the
 * written range, then one float per sensor), the additional data block and, when acceleration
 * samples are written, the motion block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using loadpad.Acceleration;
using loadpad.Helpers;

namespace loadpad.Classes
{
    /// <summary>
    /// One device's data to write. The app passes none: the data then comes from
    /// FileListClass.FLC.
    /// </summary>
    public class DataFilePDO
    {
    }

    public class PDOTranslator
    {
        public FileStream fileStream;
        public BinaryWriter binaryWriter;

        /// <summary>
        /// The bytes of the last header block built.
        /// </summary>
        public byte[] fileArray;

        /// <summary>
        /// First and end (exclusive) sample of each device description of the headers, in the
        /// descriptions' order.
        /// </summary>
        public long[] StartPoits;
        public long[] EndPoits;

        private readonly AHeaders _headers;
        private int _startLine;
        private int _endLine;
        private readonly int _accCount;
        private float _startTime;

        public PDOTranslator(AHeaders headers, int accCount, int startLine, int endLine)
        {
            _headers = headers;
            _accCount = accCount;
            _startLine = startLine;
            _endLine = endLine;
        }

        /// <summary>
        /// Writes the range given to the constructor.
        /// </summary>
        public bool TranslateToFile(string filename) => TranslateToFile(_accCount, -1, _startLine, _endLine, filename);

        public void SetMeasurmentValues(DataFilePDO[] values)
        {
        }

        private PdoHeaders.HEADER[] Headers => _headers?.header ?? new PdoHeaders.HEADER[0];

        private static string DeviceName(PdoHeaders.HEADER header) => Encoding.UTF8.GetString(header.DeviceName, 0, header.DeviceNameLength);

        /// <summary>
        /// Finds each device's part of the range [startLine, endLine) of the longest list by the
        /// times at its ends; the whole lists without a range.
        /// </summary>
        private void DefineRanges()
        {
            var descriptions = _headers?.DeviceDescription ?? new IDeviceDescription[0];
            StartPoits = new long[descriptions.Length];
            EndPoits = new long[descriptions.Length];
            var longer = FileListClass.FLC.GetLongerDataList();
            var ranged = _startLine >= 0 && longer != null && _startLine < longer.Count;
            _startTime = ranged ? longer[_startLine].CurrentTime : 0;
            var endTime = ranged && _endLine >= 0 && _endLine < longer.Count ? longer[_endLine].CurrentTime : float.MaxValue;
            for (var i = 0; i < descriptions.Length; i++)
            {
                var list = FileListClass.FLC.GetDataList(descriptions[i].DeviceName);
                StartPoits[i] = ranged ? list.FindItemIndexByTime(_startTime) : 0;
                EndPoits[i] = endTime == float.MaxValue ? list.Count : Math.Max(StartPoits[i], list.FindItemIndexByTime(endTime));
            }
        }

        private (long start, long end) RangeOf(string deviceName)
        {
            var descriptions = _headers.DeviceDescription;
            for (var i = 0; i < descriptions.Length; i++)
            {
                if (descriptions[i].DeviceName == deviceName)
                {
                    return (StartPoits[i], EndPoits[i]);
                }
            }

            return (0, 0);
        }

        /// <summary>
        /// The device count and the device headers; the record counts are 0 unless asked for
        /// (the crash backup writes the headers before any record exists). Null without headers.
        /// </summary>
        public byte[] GetMainHeaders(bool withRecordCounts)
        {
            if (Headers.Length == 0)
            {
                return null;
            }

            DefineRanges();
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            w.Write(Headers.Length);
            foreach (var header in Headers)
            {
                var (start, end) = RangeOf(DeviceName(header));
                WriteHeader(w, header, withRecordCounts ? (int)(end - start) : 0);
            }

            w.Flush();
            fileArray = stream.ToArray();
            return fileArray;
        }

        private static void WriteHeader(BinaryWriter w, PdoHeaders.HEADER header, int records)
        {
            w.Write(header.mfnLength);
            WriteFixed(w, header.filename, 252);
            w.Write(header.time_per_frame);
            w.Write(header.SensorCount);
            w.Write(records);
            w.Write(header.DeviceNameLength);
            WriteFixed(w, header.DeviceName, PdoHeaders.SNAMEMAX);
            WriteFixed(w, header.DeviceColor, 8);
            for (var i = 0; i < PdoHeaders.SENSORS_TOTAL_MAX; i++)
            {
                w.Write(header.sensor_names_length[i]);
            }

            for (var i = 0; i < PdoHeaders.SENSORS_TOTAL_MAX; i++)
            {
                WriteFixed(w, header.SensorNames[i], PdoHeaders.SNAMEMAX);
            }

            for (var i = 0; i < PdoHeaders.SENSORS_TOTAL_MAX; i++)
            {
                WriteFixed(w, header.SensorColors[i], 8);
            }

            w.Write(Math.Min(header.comment_length, LibConsts.CommentLength));
            WriteFixed(w, header.comment, LibConsts.CommentLength);
            w.Write(header.kennung);
            w.Write(header.limit_low);
            w.Write(header.limit_high);
            w.Write(header.multi_sensor_layout);
        }

        /// <summary>
        /// Writes the bytes cut or padded with zeros to the field's size.
        /// </summary>
        private static void WriteFixed(BinaryWriter w, byte[] bytes, int size)
        {
            var field = new byte[size];
            if (bytes != null)
            {
                Array.Copy(bytes, field, Math.Min(size, bytes.Length));
            }

            w.Write(field);
        }

        /// <summary>
        /// The additional data block followed by the motion header of the samples written.
        /// </summary>
        public byte[] GetAddaMotionHeader()
        {
            return AdditionalHeader().Concat(MotionHeader(AccRange().count)).ToArray();
        }

        private byte[] AdditionalHeader()
        {
            var settings = LibGlobalSettings.Settings;
            var pd = PdoDataset.PD;
            var add = _headers.addDataHeader;
            var start = pd.LastOperation == CalculationType.FromFile ? pd.StartMeasurementTime : MainPageSecondTry.StartMeasureTime;
            add.body_weight = pd.BodyWeight;
            add.threashold = pd.Threshold;
            add.time_bytes = Encoding.ASCII.GetBytes(start.ToString("HH:mm:ss:ff"));
            add.cadence_lower_limit_in_sec = settings.CadenceOverSecs;
            add.max_step_length_in_ms = settings.MaxCycle;
            add.min_step_length_in_ms = settings.MinCycle;
            add.usepressure = settings.PressureInsteadOfForces ? 1 : 0;
            add.pressureunit = (int)settings.AreaUnits;

            var buffer = new byte[LibConsts.AdditionalHeaderLength];
            using var w = new BinaryWriter(new MemoryStream(buffer));
            WriteFixed(w, add.add_kennung, 16);
            w.Write(add.LEFT_RIGHT_MARKED);
            w.Write(add.body_weight);
            w.Write(add.threashold);
            WriteFixed(w, add.time_bytes, 12);
            w.Seek(328, SeekOrigin.Begin);
            w.Write(add.cadence_lower_limit_in_sec);
            w.Write(add.max_step_length_in_ms);
            // One threshold per device, then the zone thresholds, then the shortest step.
            for (var i = 0; i < Headers.Length; i++)
            {
                w.Write(add.threashold);
            }

            w.Seek(32 * 4, SeekOrigin.Current);
            w.Write(add.min_step_length_in_ms);
            w.Seek(508, SeekOrigin.Begin);
            w.Write(add.usepressure);
            w.Write(add.pressureunit);
            for (var i = 0; i < Math.Min(Headers.Length, 6); i++)
            {
                var description = _headers.DeviceDescription.First(d => d.DeviceName == DeviceName(Headers[i]));
                w.Seek(516 + i * 24, SeekOrigin.Begin);
                for (var j = 0; j < 6; j++)
                {
                    w.Write(description.Zones[j].Area.ValueM);
                }

                buffer[660 + i] = description.SensorType;
            }

            return buffer;
        }

        private static byte[] MotionHeader(long count)
        {
            var buffer = new byte[LibConsts.MotionHeaderLength];
            using var w = new BinaryWriter(new MemoryStream(buffer));
            w.Write(Encoding.ASCII.GetBytes("ONLY_ACCELERATOR"));
            w.Write(count > 1 ? (FileListClass.FLC.AccValues[1].time - FileListClass.FLC.AccValues[0].time) * 1000 : 0f);
            w.Write((int)count);
            return buffer;
        }

        /// <summary>
        /// The acceleration samples of the cut, or all of them.
        /// </summary>
        private (long first, long count) AccRange()
        {
            var values = FileListClass.FLC.AccValues;
            var count = values?.Count ?? 0;
            if (AccelerationClass.startCutLine >= 0 && AccelerationClass.stopCutLine >= AccelerationClass.startCutLine)
            {
                var last = Math.Min(AccelerationClass.stopCutLine, count - 1);
                return (AccelerationClass.startCutLine, Math.Max(0, last - AccelerationClass.startCutLine + 1));
            }

            return (0, count);
        }

        /// <summary>
        /// Writes the file into the work folder and leaves its stream open for the platform to
        /// finish it.
        /// </summary>
        public bool TranslateToFile(int accCount, int reserved, int startLine, int endLine, string filename)
        {
            _startLine = startLine;
            _endLine = endLine;
            var mainHeaders = GetMainHeaders(true);
            if (mainHeaders == null)
            {
                return false;
            }

            fileStream = new FileStream(Utilities.GetFullFileName(filename), FileMode.Create, FileAccess.ReadWrite);
            binaryWriter = new BinaryWriter(fileStream);
            binaryWriter.Write(mainHeaders);
            foreach (var header in Headers)
            {
                var list = FileListClass.FLC.GetDataList(DeviceName(header));
                var (start, end) = RangeOf(DeviceName(header));
                for (var i = start; i < end; i++)
                {
                    var item = list[i];
                    binaryWriter.Write(item.CurrentTime - _startTime);
                    for (var j = 0; j < header.SensorCount; j++)
                    {
                        binaryWriter.Write(item.GetForce(j));
                    }
                }
            }

            binaryWriter.Write(AdditionalHeader());
            var (first, count) = accCount > 0 ? AccRange() : (0, 0);
            if (count > 0)
            {
                binaryWriter.Write(MotionHeader(count));
                for (var i = first; i < first + count; i++)
                {
                    var acc = FileListClass.FLC.AccValues[i];
                    binaryWriter.Write(acc.time - _startTime);
                    binaryWriter.Write(acc.mAX);
                    binaryWriter.Write(acc.mAY);
                    binaryWriter.Write(acc.mAZ);
                }
            }

            binaryWriter.Flush();
            return true;
        }
    }
}
