/*
 * Parses a binary recording made of a 4-byte device count, one fixed-size header per device, one
 * block of force records per device, and a fixed-length additional header. Read and ReadAsync run
 * the same sequence: count, device headers, optional force decoding into the file list's
 * per-device lists, additional header, then trimming and recalculation. The instance fields
 * (_stream, _fileOffset, counters, callback, Header) are shared by every step and reset at the
 * start of each call, so one instance runs one read at a time. Force data is decoded either from
 * whole per-device buffers (old method) or in chunks read from the stream under a lock.
 */
using System;
using System.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Interfaces;
using LargeList;

namespace CommonLib.Classes.Files
{
    /// <summary>
    /// Reader whose Header ends up holding everything parsed from the file. When the supplied file
    /// list already has a header, that same object is filled in place.
    /// </summary>
    public class PdoFileReader
    {
        /// <summary>
        /// Guards the stream position and the shared BinaryReader while chunk tasks read
        /// concurrently, and serializes progress callbacks on the chunked path.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// While device headers are parsed, this is an index into the header buffer, which begins
        /// right after the 4-byte count. Afterwards it becomes an absolute file position, and the
        /// read methods return it as the total number of bytes consumed.
        /// </summary>
        private volatile int _fileOffset;
        private FileStream _stream;
        /// <summary>
        /// The total and current record counts feed the progress callback on the old reading path.
        /// </summary>
        private volatile int _totalCount;
        private volatile int _currCount;

        /// <summary>
        /// Set only when still null, so the first callback given to an instance stays in use for
        /// all later reads.
        /// </summary>
        protected Action<int, int> _callback;
        protected IFileListClass _fileList;
        public IPdoHeader Header { get; private set; }

        /// <summary>
        /// Reads headers and force data synchronously; returns the bytes consumed or -1.
        /// </summary>
        public int ReadAllFile(string filename, IFileListClass fileList, bool oldReadingMethod = false,
            Action<int, int> callback = null) => Read(filename, fileList, true, oldReadingMethod, callback);

        /// <summary>
        /// Parses only the device headers and the additional header, leaving the file list's data
        /// untouched.
        /// </summary>
        public int ReadHeaders(string filename, IFileListClass fileList, bool oldReadingMethod = false) =>
            Read(filename, fileList, false, oldReadingMethod);

        public async Task<int> ReadAllFileAsync(string filename, IFileListClass fileList,
            bool oldReadingMethod = false, Action<int, int> callback = null) => await
            ReadAsync(filename, fileList, true, oldReadingMethod, callback).ConfigureAwait(false);

        public async Task<int> ReadHeadersAsync(string filename, IFileListClass fileList,
            bool oldReadingMethod = false) => await ReadAsync(filename, fileList, false, oldReadingMethod)
            .ConfigureAwait(false);

        /// <summary>
        /// Asynchronous twin of Read that uses awaited stream reads and awaits Recalculate. Returns
        /// -1 for an empty name or any exception inside the try block. A null fileList fails at the
        /// first line, before the try block is reached.
        /// </summary>
        protected async Task<int> ReadAsync(string filename, IFileListClass fileList, bool readData,
            bool oldReadingMethod = false, Action<int, int> callback = null)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return -1;
            }

            Header = fileList.Header;
            if (Header == null)
            {
                Header = new PdoHeader();
            }

            _fileList = fileList;
            if (_callback == null)
            {
                _callback = callback;
            }

            // FileShare.Read lets other readers open the file at the same time. The using
            // declaration closes the stream on every return path, including the -1 from the catch.
            using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.RandomAccess);
            try
            {
                // All offsets and counters restart at zero, because earlier reads on the same
                // instance leave them advanced.
                _totalCount = 0;
                _currCount = 0;
                _fileOffset = 0;
                _stream = stream;
                _stream.Seek(0, SeekOrigin.Begin);
                // Reads the 4-byte count, leaving the stream positioned at the first device
                // header.
                var headerSize = ReadDeviceCount();
                var buffer = new byte[headerSize];
                await _stream.ReadAsync(buffer, 0, headerSize);
                // Parsing advances _fileOffset to the end of the header buffer.
                ReadHeaders(ref buffer);
                for (var d = 0; d < Header.DevicesCount; d++)
                {
                    // Skips past each device's force block without reading it, so the additional
                    // header can be located even when only headers are requested.
                    _fileOffset += ForcesArraySize(d);
                    _totalCount += Header.DeviceDescriptions[d].RecordCount;
                }

                // Adds the 4-byte device-count prefix, which the header buffer index does not
                // include, turning _fileOffset into the absolute position of the additional
                // header.
                _fileOffset += 4;

                if (readData)
                {
                    fileList.CleanAll();

                    var forcesBuffers = new byte[Header.DevicesCount][];

                    for (var i = 0; i < Header.DevicesCount; i++)
                    {
                        var description = Header.DeviceDescriptions[i];
                        // Devices with no name get no data list, and ReadForcePieces skips them.
                        if (description.DeviceName != null)
                        {
                            fileList.AddDataList(description);
                        }

                        // The old method reads each device's block in order straight after the
                        // headers, relying on the stream position left by the header read.
                        if (oldReadingMethod)
                        {
                            var length = ForcesArraySize(i);
                            forcesBuffers[i] = new byte[length];

                            await _stream.ReadAsync(forcesBuffers[i], 0, length);
                        }
                    }

                    if (oldReadingMethod)
                    {
                        await ReadForcesOld(ref forcesBuffers);
                    }
                    else
                    {
                        // Force blocks start after the 4-byte count and all device headers.
                        await ReadForcesNewAsync(headerSize + 4);
                    }
                }

                // Seeks explicitly, because the chunked readers leave the stream at an arbitrary
                // position.
                _stream.Seek(_fileOffset, SeekOrigin.Begin);
                buffer = new byte[LibConsts.AdditionalHeaderLength];
                await _stream.ReadAsync(buffer, 0, LibConsts.AdditionalHeaderLength);
                ReadAdditionalHeader(ref buffer);
                _fileOffset += LibConsts.AdditionalHeaderLength;
                if (readData)
                {
                    fileList.TrimBadData();
                    await fileList.Recalculate();
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return _fileOffset;
        }

        /// <summary>
        /// Synchronous reader following the same steps as ReadAsync. Because fileList is
        /// null-tolerant here, a headers-only read works without a list. A full read with a null
        /// list throws inside the try block and returns -1.
        /// </summary>
        protected int Read(string filename, IFileListClass fileList, bool readData, bool oldReadingMethod = false,
            Action<int, int> callback = null)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return -1;
            }

            Header = fileList?.Header;
            if (Header == null)
            {
                Header = new PdoHeader();
            }

            _fileList = fileList;
            if (_callback == null)
            {
                _callback = callback;
            }

            using var reader = new FileStream(filename, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.RandomAccess);
            try
            {
                _totalCount = 0;
                _currCount = 0;
                _fileOffset = 0;
                _stream = reader;
                _stream.Seek(0, SeekOrigin.Begin);
                // Reads the 4-byte count and returns count × MainHeaderLength, the size of the
                // header block.
                var headerSize = ReadDeviceCount();
                var buffer = new byte[headerSize];
                _stream.Read(buffer, 0, headerSize);
                ReadHeaders(ref buffer);
                for (var d = 0; d < Header.DevicesCount; d++)
                {
                    _fileOffset += ForcesArraySize(d);
                    _totalCount += Header.DeviceDescriptions[d].RecordCount;
                }

                _fileOffset += 4;

                if (readData)
                {
                    fileList.CleanAll();

                    // One buffer slot per device; slots are filled only on the old path.
                    var forcesBuffers = new byte[Header.DevicesCount][];

                    for (var i = 0; i < Header.DevicesCount; i++)
                    {
                        var description = Header.DeviceDescriptions[i];
                        if (description.DeviceName != null)
                        {
                            fileList.AddDataList(description);
                        }

                        if (oldReadingMethod)
                        {
                            var length = ForcesArraySize(i);
                            forcesBuffers[i] = new byte[length];

                            _stream.Read(forcesBuffers[i], 0, length);
                        }
                    }

                    if (oldReadingMethod)
                    {
                        ReadForcesOld(ref forcesBuffers);
                    }
                    else
                    {
                        ReadForcesNew(headerSize + 4);
                    }
                }

                // Repositions to the additional header computed earlier, whichever force path ran.
                _stream.Seek(_fileOffset, SeekOrigin.Begin);
                buffer = new byte[LibConsts.AdditionalHeaderLength];
                _stream.Read(buffer, 0, LibConsts.AdditionalHeaderLength);
                ReadAdditionalHeader(ref buffer);
                _fileOffset += LibConsts.AdditionalHeaderLength;
                if (readData)
                {
                    fileList.TrimBadData();
                    fileList.Recalculate().GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                return -1;
            }

            return _fileOffset;
        }

        /// <summary>
        /// Returns the byte size of the device-header block and stores the device count in Header.
        /// _fileOffset is still 0 when this runs, so the conversion reads the four bytes just
        /// loaded.
        /// </summary>
        private int ReadDeviceCount()
        {
            var bytes = new byte[4];
            _stream.Read(bytes, 0, 4);

            var count = BitConverter.ToInt32(bytes, _fileOffset);

            // The product is computed as a long so a huge count cannot overflow. The check rejects
            // negative counts and any header block larger than the file minus its 4-byte prefix.
            if (count < 0 || (long) count * LibConsts.MainHeaderLength > _stream.Length - 4)
            {
                throw new InvalidDataException("Invalid device count.");
            }

            var fileSize = count * LibConsts.MainHeaderLength;

            Header.DevicesCount = count;

            return fileSize;
        }

        /// <summary>
        /// The comment is cleared first; only a device header with a non-empty comment sets it
        /// again.
        /// </summary>
        private void ReadHeaders(ref byte[] buffer)
        {
            Header.Comment = "";
            for (var i = 0; i < Header.DevicesCount; i++)
            {
                ReadOneHeader(ref buffer, i);
            }
        }

        /// <summary>
        /// Parses one device header at _fileOffset. Filename, Comment, Kennung and the limits live
        /// on the shared Header, so each device's values replace the previous device's values.
        /// Per-device values go to DeviceDescriptions[deviceIndex].
        /// </summary>
        private void ReadOneHeader(ref byte[] buffer, int deviceIndex)
        {
            var description = Header.DeviceDescriptions[deviceIndex];
            // Length-prefixed name, checked against the buffer before copying so a bad length
            // throws InvalidDataException.
            var length = BitConverter.ToInt32(buffer, _fileOffset);
            _fileOffset += 4;
            CheckLength(buffer, _fileOffset, length);
            var array = new byte[length];
            Array.Copy(buffer, _fileOffset, array, 0, length);

            Header.Filename = ByteArrayToString(array);

            // The name field occupies 252 bytes after its length, whatever the actual length.
            _fileOffset += 252;

            description.TimePerFrame = (byte) BitConverter.ToSingle(buffer, _fileOffset);
            _fileOffset += 4;
            description.SensorCount = (byte) BitConverter.ToInt32(buffer, _fileOffset);
            _fileOffset += 4;
            // A negative count is rejected here; ForcesArraySize later also rejects a block larger
            // than the file.
            description.RecordCount = BitConverter.ToInt32(buffer, _fileOffset);
            if (description.RecordCount < 0)
            {
                throw new InvalidDataException("Invalid record count.");
            }

            _fileOffset += 4;
            length = BitConverter.ToInt32(buffer, _fileOffset);
            _fileOffset += 4;

            // The device name is a 64-byte field with its own length prefix. With a zero length
            // the name stays unset and the side is left unchanged.
            if (length > 0)
            {
                CheckLength(buffer, _fileOffset, length);
                array = new byte[length];
                Array.Copy(buffer, _fileOffset, array, 0, length);
                // UTF-8 decoding keeps null padding, so the nulls are stripped. A name made only
                // of nulls or spaces becomes empty, Last() throws, and the whole read returns -1.
                description.DeviceName = ByteArrayToString(array).Trim().Replace("\0", "");
                // The final letter sets the side: a name ending in 'L' is left, 'R' is right,
                // anything else is none.
                switch (description.DeviceName.Last())
                {
                    case 'L':
                        description.LeftRight = LeftRightEnum.Left;
                        break;
                    case 'R':
                        description.LeftRight = LeftRightEnum.Right;
                        break;
                    default:
                        description.LeftRight = LeftRightEnum.None;
                        break;
                }
            }

            _fileOffset += 64;
            array = new byte[8];
            Array.Copy(buffer, _fileOffset, array, 0, 8);
            description.DeviceColorName = ByteArrayToString(array).Trim().Replace("\0", "");
            _fileOffset += 8;

            // Six zone-size integers, 24 bytes, are read before the offset moves past them.
            var zoneSize = new int[6];
            for (var i = 0; i < 6; i++)
            {
                zoneSize[i] = BitConverter.ToInt32(buffer, _fileOffset + i * 4);
            }

            _fileOffset += zoneSize.Length * 4;

            // Six 64-byte zone-name slots are always skipped; the first three, and those of any
            // further sensors of the device, are decoded.
            for (var i = 0; i < 6; i++)
            {
                if (i < Math.Max(3, (int)description.SensorCount))
                {
                    array = new byte[64];
                    Array.Copy(buffer, _fileOffset, array, 0, 64);
                    var zoneName = ByteArrayToString(array);
                    // Keeps only the text after the first "::" and before the first null. For
                    // example, "Foot::Heel\0\0" becomes "Heel".
                    var delim = zoneName.IndexOf("::", StringComparison.Ordinal);
                    if (delim > -1)
                    {
                        zoneName = zoneName.Substring(delim + 2);
                    }

                    delim = zoneName.IndexOf("\0", StringComparison.Ordinal);
                    if (delim > -1)
                    {
                        zoneName = zoneName.Substring(0, delim);
                    }

                    description.Zones[i].Name = zoneName.Trim();
                }

                _fileOffset += 64;
            }

            // Six 8-byte zone colour slots are skipped and read in the same way.
            for (var i = 0; i < 6; i++)
            {
                if (i < Math.Max(3, (int)description.SensorCount))
                {
                    array = new byte[8];
                    Array.Copy(buffer, _fileOffset, array, 0, 8);
                    description.Zones[i].ColorName = ByteArrayToString(array).Trim().Replace("\0", "");
                }

                _fileOffset += 8;
            }

            length = BitConverter.ToInt32(buffer, _fileOffset);
            // The length is checked at the position after its own 4 bytes, where the text starts.
            // The text field has the fixed size CommentLength regardless of the actual length.
            CheckLength(buffer, _fileOffset + 4, length);
            array = new byte[length];
            _fileOffset += 4;
            if (length > 0)
            {
                Array.Copy(buffer, _fileOffset, array, 0, length);
                Header.Comment = ByteArrayToString(array);
            }

            _fileOffset += LibConsts.CommentLength;

            Header.Kennung = (char) buffer[_fileOffset];
            _fileOffset++;
            // Lower and upper limits are 4-byte floats following the 1-byte step.
            Header.LowerLimit = BitConverter.ToSingle(buffer, _fileOffset);
            _fileOffset += 4;
            Header.UpperLimit = BitConverter.ToSingle(buffer, _fileOffset);
            _fileOffset += 4;
            description.MultiSensorLayout = (byte) BitConverter.ToInt32(buffer, _fileOffset);
            _fileOffset += 4;
        }

        /// <summary>
        /// Parses the additional header at fixed offsets from its start. The name is 16 bytes at 0
        /// and 4 bytes are skipped. Body weight is at 20, threshold at 24, and the start time is 12
        /// bytes of text at 28. After 72 skipped ints (288 bytes) come cadence at 328, max cycle at
        /// 332, one skipped int per device, 32 skipped ints, and then min cycle.
        /// </summary>
        private void ReadAdditionalHeader(ref byte[] buffer)
        {
            var offset = 0;
            var array = new byte[16];
            Array.Copy(buffer, 0, array, 0, 16);
            Header.AddKennung = ByteArrayToString(array);

            offset += 16;

            offset += 4;
            Header.BodyWeight = BitConverter.ToSingle(buffer, offset);
            // Weights above 10000 are treated as absent and stored as 0.
            if (Header.BodyWeight > 10000)
            {
                Header.BodyWeight = 0;
            }

            offset += 4;
            Header.Threshold = BitConverter.ToSingle(buffer, offset);
            offset += 4;
            // Stays at DateTime.MinValue unless the time text parses.
            Header.StartMeasurementTime = DateTime.MinValue;

            array = new byte[12];
            Array.Copy(buffer, offset, array, 0, 12);
            var samyPdoTime = ByteArrayToString(array);
            if (!string.IsNullOrEmpty(samyPdoTime))
            {
                var index = samyPdoTime.LastIndexOf(":");

                if (index > -1)
                {
                    // Only the last colon becomes a decimal point, so the final field is read as
                    // fractions of a second. For example, "12:34:56:78" becomes "12:34:56.78".
                    samyPdoTime = samyPdoTime.Substring(0, index) + "." + samyPdoTime.Substring(index + 1);
                    // Parsing uses the current culture. NoCurrentDateDefault gives a time-only
                    // string the date 1/1/0001 rather than today.
                    if (DateTime.TryParse(samyPdoTime, CultureInfo.CurrentCulture,
                        DateTimeStyles.AssumeLocal | DateTimeStyles.AllowInnerWhite |
                        DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                        DateTimeStyles.NoCurrentDateDefault, out var innerTime))
                    {
                        Header.StartMeasurementTime = innerTime;
                    }
                }
            }

            offset += 12;

            for (var i = 0; i < 18 * 4; i++)
            {
                offset += 4;
            }

            Header.CadenceOverSecs = (int) BitConverter.ToSingle(buffer, offset);
            offset += 4;
            Header.MaxCycle = (int) BitConverter.ToSingle(buffer, offset);
            offset += 4;
            // The skipped block grows with the device count. With 2 devices, min cycle sits at 336
            // + 8 + 128 = 472.
            for (var i = 0; i < Header.DevicesCount; i++)
            {
                offset += 4;
            }

            for (var i = 0; i < 32; i++)
            {
                offset += 4;
            }

            Header.MinCycle = (int) BitConverter.ToSingle(buffer, offset);

            // The fields after this point sit at fixed offsets no matter how many devices there
            // are.
            offset = 508;

            // ToBoolean reads one byte, and any non-zero value means true.
            Header.PressureInsteadOfForces = BitConverter.ToBoolean(buffer, offset);
            if (_fileList != null)
            {
                // Pressure is reported as present only when the settings ask for pressure and the
                // file says its values are pressures.
                if (_fileList.Settings.PressureInsteadOfForces)
                {
                    _fileList.Settings.IsPressurePresent = Header.PressureInsteadOfForces;
                }
                else
                {
                    _fileList.Settings.IsPressurePresent = false;
                }
            }

            offset += 4;
            Header.AreaUnits = (AreaUnits) BitConverter.ToInt32(buffer, offset);
            offset += 4;

            // A fixed 6 × 6 grid of float zone areas from offset 516 to 660. Rows for missing
            // devices are skipped, but the offset still advances.
            for (var i = 0; i < 6; i++)
            {
                for (var j = 0; j < 6; j++)
                {
                    if (i < Header.DeviceDescriptions.Length)
                    {
                        var area = BitConverter.ToSingle(buffer, offset);
                        Header.DeviceDescriptions[i].Zones[j].Area.ValueM = area;
                        // A single-sensor device also takes zone 0's area as its whole area.
                        if (Header.DeviceDescriptions[i].SensorCount == 1)
                        {
                            if (j == 0)
                            {
                                Header.DeviceDescriptions[i].Area.ValueM = area;
                            }
                        }
                    }

                    offset += 4;
                }
            }

            // One sensor-type byte per device slot at offsets 660–665, so the buffer must hold at
            // least 666 bytes.
            for (var i = 0; i < 6; i++)
            {
                if (i < Header.DeviceDescriptions.Length)
                {
                    var sensorType = buffer[offset];
                    Header.DeviceDescriptions[i].SensorType = sensorType;
                }

                offset += 1;
            }
        }

        /// <summary>
        /// Starts one ReadForcePieces task per device, each given the start position of its block.
        /// The blocks are laid end to end from the given offset. Task.WaitAll then blocks until
        /// every device is loaded.
        /// </summary>
        private async Task<bool> ReadForcesNewAsync(int offset)
        {
            // leaveOpen is true, so disposing the reader leaves _stream open for the
            // additional-header read that follows.
            using var binaryReader = new BinaryReader(_stream, Encoding.Default, true);
            var forceDevicesTasks = new Task[Header.DevicesCount];

            var position = offset;

            for (var i = 0; i < Header.DevicesCount; i++)
            {
                var size = ForcesArraySize(i);
                var device = Header.DeviceDescriptions[i];
                var startPos = position;
                forceDevicesTasks[i] = ReadForcePieces(binaryReader, size, startPos, device);
                position += size;
            }

            Task.WaitAll(forceDevicesTasks);
            return true;
        }

        private bool ReadForcesNew(int offset)
        {
            using var binaryReader = new BinaryReader(_stream, Encoding.Default, true);
            var forceDevicesTasks = new Task[Header.DevicesCount];

            var position = offset;

            for (var i = 0; i < Header.DevicesCount; i++)
            {
                var size = ForcesArraySize(i);
                var device = Header.DeviceDescriptions[i];
                // The start position is copied per iteration, so each task receives its own
                // block's offset.
                var startPos = position;
                forceDevicesTasks[i] = ReadForcePieces(binaryReader, size, startPos, device);
                position += size;
            }

            Task.WaitAll(forceDevicesTasks);
            return true;
        }

        /// <summary>
        /// Loads one device's force block in chunks. Batches of procCount chunk tasks each fill
        /// their own list, and the lists are appended to the device's data list in part order after
        /// each batch. Returns false for an unnamed device or on any exception.
        /// </summary>
        private async Task<bool> ReadForcePieces(BinaryReader binaryReader, int size, int startPos,
            IDeviceDescription device)
        {
            if (string.IsNullOrEmpty(device.DeviceName))
            {
                return false;
            }

            string deviceName = null;
            var count = 0;

            byte deviceSensorCount = 0;
            var deviceLeftRight = (byte) 0;
            var recordSize = 0;
            // Device values are copied under the lock, so the chunk tasks use fixed values while
            // other devices' tasks run.
            lock (_lock)
            {
                deviceName = device.DeviceName.Clone() as string;
                count = device.RecordCount;
                deviceSensorCount = device.SensorCount;
                deviceLeftRight = (byte) device.LeftRight;
                recordSize = ForceRecordSize(device.SensorCount);
            }

            _fileList.GetDataList(deviceName).Capacity = count;

            // Chunk size in bytes. Each record is a time plus one float per sensor, so one sensor
            // (8-byte records) gives 10000 records per chunk. Two sensors (12-byte records) give
            // 80004 / 12 = 6667.
            var readSize = 80000;
            if (deviceSensorCount == 2)
            {
                readSize = 80004;
            }

            var readCount = readSize / ((deviceSensorCount + 1) * 4);

            // A chunk holds whole records only.
            readSize = readCount * recordSize;

            // Number of chunks needed to cover the block, plus one.
            var chunkCount = count / readCount + 1;

            try
            {

                // Uses half the processors, but at least one.
                var procCount = Math.Max(1, Environment.ProcessorCount / 2);

                // One part per chunk.
                var partCount = chunkCount;
                var dataPiece = new System.Collections.Generic.List<IMeasurementData>[procCount];

                // Each batch starts procCount consecutive parts and waits for them. part is
                // advanced inside the inner loop, so a batch covers parts part … part + procCount
                // − 1.
                for (var part = 0; part <= partCount;)
                {
                    Task[] pieceTasks = new Task[procCount];

                    for (var i = 0; i < procCount; i++)
                    {
                        dataPiece[i] = new System.Collections.Generic.List<IMeasurementData>(5000);
                    }

                    for (var i = 0; i < procCount; i++)
                    {
                        pieceTasks[i] = ReadData(i, part, partCount, dataPiece);

                        part++;
                    }

                    Task.WaitAll(pieceTasks);
                    for (var i = 0; i < procCount; i++)
                    {
                        if (dataPiece[i].Count > 0)
                        {
                            // The device's list is appended in task-slot order, which matches the
                            // file order within the batch. MaxTime is raised to the last appended
                            // record's time.
                            var dlist = _fileList.InsoleDataDictionary[deviceName];
                            dlist.AddRange(dataPiece[i], true);
                            if (dlist.MaxTime < dlist[dlist.Count - 1].CurrentTime)
                            {
                                dlist.MaxTime = dlist[dlist.Count - 1].CurrentTime;
                            }
                        }

                        dataPiece[i].Clear();
                    }

                    lock (_lock)
                    {
                        // Reports the next part number against partCount as progress.
                        _callback?.Invoke(part + 1, partCount);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;

            // Decodes one chunk: part number part at byte offset part × readSize within the
            // device block. Parts at or beyond partCount return true without reading.
            async Task<bool> ReadData(int slot, int part, int partCount, System.Collections.Generic.List<IMeasurementData>[] dataPiece)
            {
                var cycle = chunkCount;
                if (partCount != 0)
                {
                    if (part < partCount)
                    {
                        // cycle = part + 1, so the loop below runs exactly once, for this part's
                        // chunk.
                        cycle = part + 1;
                    }
                    else
                    {
                        return true;
                    }
                }

                byte[] buffer = null;

                var shift = part * readSize;

                for (var chunk = part; chunk < cycle; chunk += 1)
                {
                    try
                    {
                        var realReadCount = readCount;
                        var chunkSize = readSize;

                        lock (_lock)
                        {
                            // Positioning and reading happen together under the lock, because
                            // every task shares one stream and reader.
                            _stream.Position = startPos + shift;
                            // The last chunk is clipped to the bytes left in the device block, and
                            // its record count is recomputed from the clipped size.
                            if (shift + chunkSize > size)
                            {
                                chunkSize = Math.Max(0, size - shift);
                                realReadCount = chunkSize / recordSize;
                            }

                            buffer = binaryReader.ReadBytes(chunkSize);
                            shift += chunkSize;
                        }

                        for (var a = 0; a < realReadCount; a++)
                        {
                            try
                            {
                                var time = BitConverter.ToSingle(buffer, a * recordSize);
                                // A zero time after the first record ends the chunk.
                                if (a != 0 && time == 0f)
                                {
                                    break;
                                }

                                IMeasurementData record = new MeasurementData((LeftRightEnum) deviceLeftRight)
                                {
                                    CurrentTime = BitConverter.ToSingle(buffer, a * recordSize)
                                };

                                if (dataPiece[slot].Count > 0)
                                {
                                    // Within this piece, a record is dropped if its time jumps
                                    // more than 1 ahead of the previous kept record or goes
                                    // backwards.
                                    if (record.CurrentTime - dataPiece[slot][dataPiece[slot].Count - 1].CurrentTime > 1)
                                    {
                                        continue;
                                    }

                                    if (record.CurrentTime < dataPiece[slot][dataPiece[slot].Count - 1].CurrentTime)
                                    {
                                        continue;
                                    }
                                }

                                // Forces follow the 4-byte time, one float per sensor.
                                for (var j = 0; j < device.SensorCount; j++)
                                {
                                    record.SetForce(j,
                                        BitConverter.ToSingle(buffer, a * recordSize + 4 + j * 4));
                                }

                                // A negative first force is replaced with -1 and the record is
                                // marked recovered.
                                if (record.GetForce(0) < 0)
                                {
                                    record.SetForce(0, -1);
                                    record.IsRecovered = true;
                                }

                                dataPiece[slot].Add(record);
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }

                        // Stops once the chunk ends exactly at the block's end.
                        if (shift == size)
                        {
                            break;
                        }

                        buffer = null;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Decodes each device's prepared buffer on its own started task. Because ReadOneForceData
        /// does all its work before returning, each task body finishes decoding before WaitAll
        /// releases. The result is always a completed true.
        /// </summary>
        private Task<bool> ReadForcesOld(ref byte[][] forcesBuffers)
        {
            var tasks = new Task[forcesBuffers.Length];
            var tempBuffers = forcesBuffers;
            for (var i = 0; i < forcesBuffers.Length; i++)
            {
                var deviceIndex = i;
                tasks[deviceIndex] = new Task(async () =>
                {
                    await ReadOneForceData(ref tempBuffers[deviceIndex], Header.DeviceDescriptions[deviceIndex]);
                });
                tasks[deviceIndex].Start();
            }

            Task.WaitAll(tasks);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears the device's list and decodes RecordCount fixed-size records from the buffer. On
        /// the first failing record it logs and returns false, keeping the records already added.
        /// </summary>
        private Task<bool> ReadOneForceData(ref byte[] buffer, IDeviceDescription description)
        {
            var dataList = _fileList.GetDataList(description.DeviceName);
            dataList.Clear();
            // Record size in bytes. For example, 2 sensors give (2 + 1) × 4 = 12.
            var recordSize = ForceRecordSize(description.SensorCount);
            var measureCount = description.RecordCount;
            dataList.Capacity = measureCount;

            for (var i = 0; i < measureCount; i++)
            {
                try
                {
                    IMeasurementData record = new MeasurementData(description.LeftRight)
                    {
                        CurrentTime = BitConverter.ToSingle(buffer, i * recordSize)
                    };
                    for (var j = 0; j < description.SensorCount; j++)
                    {
                        record.SetForce(j, BitConverter.ToSingle(buffer, i * recordSize + 4 + j * 4));
                    }

                    // A negative total force sets force 0 to 0 and marks the record recovered.
                    if (record.TotalForce() < 0)
                    {
                        record.SetForce(0, 0);
                        record.IsRecovered = true;
                    }

                    dataList.Add(ref record);
                }
                catch (Exception e)
                {
                    LibUtilities.Utility.WriteDebugLog(
                        $"ReadOneForceArray: i = {i}, count = {measureCount}, bl = {buffer.Length}, i * recordSize = {i * recordSize}",
                        e);
                    return Task.FromResult(false);
                }
            }

            // Progress is counted in records across all devices. Interlocked keeps the sum correct
            // while the device tasks finish concurrently.
            Interlocked.Add(ref _currCount, measureCount);
            _callback?.Invoke(_currCount, _totalCount);

            return Task.FromResult(true);
        }

        /// <summary>
        /// A 4-byte time plus a 4-byte float for each of the given number of sensors.
        /// </summary>
        private int ForceRecordSize(int sensorCount) => (sensorCount + 1) * 4;

        /// <summary>
        /// Byte size of one device's force block. For example, 1000 records with 2 sensors give
        /// 1000 × 12 = 12000. The product is computed as a long and rejected if the count is
        /// negative or the block exceeds the file length.
        /// </summary>
        private int ForcesArraySize(int index)
        {
            var sensorCount = Header.DeviceDescriptions[index].SensorCount;
            var recordCount = Header.DeviceDescriptions[index].RecordCount;
            var size = (long) recordCount * ForceRecordSize(sensorCount);
            if (recordCount < 0 || size > _stream.Length)
            {
                throw new InvalidDataException("Invalid record count.");
            }

            return (int) size;
        }

        /// <summary>
        /// Throws InvalidDataException unless length is non-negative and fits between offset and
        /// the buffer's end.
        /// </summary>
        private static void CheckLength(byte[] buffer, int offset, int length)
        {
            if (length < 0 || length > buffer.Length - offset)
            {
                throw new InvalidDataException("Invalid field length.");
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and returns an empty string for an empty array. Null padding
        /// is kept, which is why callers strip "\0".
        /// </summary>
        public string ByteArrayToString(byte[] array)
        {
            if (array.Length == 0)
            {
                return "";
            }

            try
            {
                return Encoding.UTF8.GetString(array, 0, array.Length);
            }
            catch
            {
                return Encoding.UTF8.GetString(array, 0, array.Length);
            }
        }
    }
}
