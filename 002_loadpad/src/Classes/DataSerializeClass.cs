/*
 * Buffers force measurements per device and writes them to per-device ".dat" files in a "temp"
 * subfolder of the work folder, next to header, motion-header and acceleration files. Both
 * constructors call CreateDirectoryForFile, which empties that folder and opens every stream.
 * SerializeData then appends each parcel through SerializeForce and hands a finished packet to
 * FlushBuffer and SerializeForceToFile; IsFinalize flushes whatever is left. Header bytes are
 * parked in static fields by the SetBackup methods, written once by the two async Serialize…ToFile
 * methods, and those streams are then disposed. CloseFiles closes the streams that are still open.
 */
using CommonLib.Interfaces;

namespace loadpad.Classes
{
    using CommonLib.Classes;
    using loadpad.Helpers;
    using loadpad.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class DataSerializeClass
    {
        /// <summary>
        /// Per-device packet state: buffer holds the serialized parcels of the current packet, and
        /// bufferLength is both the next write offset and the count of filled bytes. parcelNumber
        /// and parcelsInPacket record the packet that was appended last.
        /// </summary>
        private class DeviceData
        {
            public int bufferLength;
            public byte[] buffer;
            public int parcelNumber;
            public int parcelsInPacket;
        }

        /// <summary>
        /// Static, so buffer changes in every instance take the same lock.
        /// </summary>
        private static readonly object _syncLock1 = new object();
        /// <summary>
        /// Static header state is shared by all instances: it is set through SetbackupMainHeader
        /// and read by SerializeHeadersToFile.
        /// </summary>
        public static byte[] backupMainHeadersBuffer;
        public static int backupMainHeadersLength;
        public static byte[] backupMotionAddHeadersBuffer;
        /// <summary>
        /// Keyed by device Name and filled only by the device-list constructor. For an unknown
        /// name, the lookup in SerializeData throws; the exception is caught and tracked.
        /// </summary>
        private readonly Dictionary<string, int> MeasurementCount = new Dictionary<string, int>();
        private readonly Dictionary<string, DeviceData> MeasurementStruct = new Dictionary<string, DeviceData>();
        private string _dir;
        private string DeviceName;
        private readonly string workFolder;

        private FileStream AddMotionHeaderStream;
        private BinaryWriter binaryWriter;
        private FileStream accelerationStream;

        public ObservableCollection<IBleDevice> Devices;

        /// <summary>
        /// Keyed by DeviceName, not by Name as MeasurementStruct is. It holds one write stream per
        /// device file.
        /// </summary>
        private readonly Dictionary<string, FileStream> ForcesDictionary = new Dictionary<string, FileStream>();
        private FileStream MainHeaderStream;

        public DataSerializeClass()
        {
            // Devices is null here, so CreateDirectoryForFile opens no per-device force files;
            // the constructor with a device list sets Devices before it runs.
            workFolder = DependencyService.Get<IFileWorker>().GetWorkFolder();
            CreateDirectoryForFile();
        }

        /// <summary>
        /// Two devices with the same Name make Add throw out of the constructor.
        /// </summary>
        public DataSerializeClass(ObservableCollection<IBleDevice> _devices, string bSynch)
        {
            Devices = _devices;
            workFolder = DependencyService.Get<IFileWorker>().GetWorkFolder();
            CreateDirectoryForFile();
            DeviceName = null;
            MeasurementStruct.Clear();
            foreach (var item in _devices)
            {
                MeasurementStruct.Add(item.Name, new DeviceData { bufferLength = 0, buffer = null, parcelNumber = 0, parcelsInPacket = 0 });
                MeasurementCount.Add(item.Name, 0);
            }
        }

        /// <summary>
        /// Only the array reference is kept, so later changes the caller makes to that array are
        /// what gets written. The method always returns true.
        /// </summary>
        public static bool SetbackupMainHeader(ref byte[] buffer, int length)
        {
            backupMainHeadersBuffer = buffer;
            backupMainHeadersLength = length;
            return true;
        }

        public static bool SetbackupAddMotionHeader(ref byte[] buffer)
        {
            backupMotionAddHeadersBuffer = buffer;
            return true;
        }

        /// <summary>
        /// Writes only bytes 0 to bufferLength, then clears the buffer so that the next
        /// SerializeData call allocates a fresh one.
        /// </summary>
        private void FlushBuffer(IBleDevice device)
        {
            var data = MeasurementStruct[device.Name];

            if (data.buffer != null)
            {
                lock (_syncLock1)
                {
                    SerializeForceToFile(data.buffer, 0, data.bufferLength, device);
                    data.buffer = null;
                    data.bufferLength = 0;
                }
            }
        }

        public void IsFinalize(IBleDevice device)
        {
          FlushBuffer(device);
        }

        public void SerializeData(DataTransferEventArgs args)
        {
            try {
                var data = MeasurementStruct[args.Device.Name];

                // An existing buffer is flushed when the packet size or parcel number changes,
                // when the buffer is full, or when the previous call came from another device.
                // Example: with 3 parcels of 8 sensors the buffer holds 3*(8+1)*4 = 108 bytes,
                // each parcel adds 36, and the call after the third parcel sees Length 108 <= 108
                // and flushes.
                if (data.buffer != null && (
                                             data.parcelsInPacket != args.ParcelsInPacket ||
                                             data.parcelNumber != args.Data.CurrentParcelNumber ||
                                             data.buffer.Length <= data.bufferLength ||
                                             DeviceName != args.Device.Name))
                {
                    FlushBuffer(args.Device);
                    lock (_syncLock1)
                        data.buffer = new byte[
                            args.ParcelsInPacket * (args.Device.SensorCount + 1) *
                            4];
                }

                data.parcelNumber = args.Data.CurrentParcelNumber;
                data.parcelsInPacket = args.ParcelsInPacket;

                DeviceName = args.Device.Name;

                // Reached only for a device's first packet or after IsFinalize, because the flush
                // branch above already reallocates.
                if (data.buffer == null)
                    lock (_syncLock1)
                        data.buffer =
                            new byte[
                                args.ParcelsInPacket * (args.Device.SensorCount + 1) *
                                4];

                // SerializeForce advances data.bufferLength by reference, which moves the write
                // offset for the next parcel.
                lock (_syncLock1)
                    SerializeForce(args.Device, args.Data, ref data.buffer, ref data.bufferLength);
            }
            catch (Exception e)
            {
                e.TrackError();
            }
        }

        public void CreateDirectoryForFile()
        {
            // Without a work folder, no directory is prepared and no stream is opened; later
            // writes then skip on their null checks.
            if (string.IsNullOrEmpty(workFolder))
            {
                new ArgumentNullException(nameof(workFolder)).TrackError();
                return;
            }

            try
            {
                if (!Directory.Exists(workFolder))
                    Directory.CreateDirectory(workFolder);

                _dir = Path.Combine(workFolder, "temp");

                if (Directory.Exists(_dir))
                {
                    // Every file left in the temp folder is deleted, so each instance starts from
                    // empty files.
                    foreach (var file in Directory.EnumerateFiles(_dir).ToList()) File.Delete(file);
                }
                else
                {
                    Directory.CreateDirectory(_dir);
                }
            }
            catch (Exception exception)
            {
                exception.TrackError();
                return;
            }

            var device_num = 0;
            if (Devices != null)
                for (device_num = 0; device_num < Devices.Count; device_num++)
                {
                    var fn = _dir + Path.DirectorySeparatorChar + Devices[device_num].DeviceName + ".dat";
                    // File.OpenWrite keeps any existing content, but the folder was just emptied.
                    // A repeated DeviceName makes Add throw.
                    ForcesDictionary.Add(Devices[device_num].DeviceName, File.OpenWrite(fn));
                }

            // If opening fails, the stream stays null, and the writers and CloseFiles skip it.
            OpenTempFile("Headers.dat", ref MainHeaderStream);
            OpenTempFile("AddMotion.dat", ref AddMotionHeaderStream);

            // The acceleration writer exists only when acc.dat opened, and SerializeAcc checks for
            // that writer before doing anything.
            if (OpenTempFile("acc.dat", ref accelerationStream))
                binaryWriter = new BinaryWriter(accelerationStream);
        }

        /// <summary>
        /// Meant to run once: the stream is disposed after the write. If the static buffer was
        /// never set, the write throws, the error is tracked and disposal is skipped, leaving the
        /// stream to CloseFiles.
        /// </summary>
        public async Task SerializeHeadersToFile()
        {
            if (MainHeaderStream == null)
                return;

            try
            {
                if (MainHeaderStream.CanWrite)
                {
                    await MainHeaderStream.WriteAsync(backupMainHeadersBuffer, 0, backupMainHeadersLength);
                    await MainHeaderStream.FlushAsync();
                }

                await MainHeaderStream.DisposeAsync();
            }
            catch (Exception e)
            {
                e.TrackError();
            }
        }

        public async Task SerializeAddMotionToFile()
        {
            if (AddMotionHeaderStream == null)
                return;

            try
            {
                if (AddMotionHeaderStream.CanWrite)
                {
                    // Always writes the sum of the two LibConsts header lengths, so the stored
                    // buffer must be at least that long.
                    await AddMotionHeaderStream.WriteAsync(backupMotionAddHeadersBuffer, 0,
                        LibConsts.AdditionalHeaderLength + LibConsts.MotionHeaderLength);
                    await AddMotionHeaderStream.FlushAsync();
                }

                await AddMotionHeaderStream.DisposeAsync();
            }
            catch (Exception e)
            {
                e.TrackError();
            }
        }

        /// <summary>
        /// Nothing is written when the device has no stream or its handle is invalid or closed.
        /// Each write is flushed at once.
        /// </summary>
        public void SerializeForceToFile(byte[] buffer, int offcet, int bufl, IBleDevice device)
        {
            var key = device.DeviceName;

            if (!ForcesDictionary.ContainsKey(key) || ForcesDictionary[key] == null)
                return;

            var saveFileHandle = ForcesDictionary[key].SafeFileHandle;
            if (saveFileHandle.IsInvalid || saveFileHandle.IsClosed)
                return;

            ForcesDictionary[key].Write(buffer, offcet, bufl);
            ForcesDictionary[key].Flush();
        }

        private void SerializeAccToFile(byte[] buffer)
        {
            binaryWriter?.Write(buffer);
            binaryWriter?.Flush();
        }

        /// <summary>
        /// Each parcel takes 4 bytes of CurrentTime followed by 4 bytes per sensor, or 4 zero bytes
        /// per sensor when GetForces() is null. If the buffer is too small, Array.Copy throws and
        /// the exception is logged, with selector already moved past the bytes that were copied.
        /// </summary>
        public void SerializeForce(IBleDevice device, IMeasurementData data, ref byte[] buffer, ref int selector)
        {
            var sensorsCount = device.SensorCount;
            try
            {
                Array.Copy(BitConverter.GetBytes(data.CurrentTime), 0, buffer, selector, 4);
                selector += 4;
                for (var i = 0; i < sensorsCount; i++)
                {
                    if (data.GetForces() != null && i < sensorsCount)
                        Array.Copy(BitConverter.GetBytes(data.GetForce(i)), 0, buffer, selector, 4);
                    else
                        Array.Copy(BitConverter.GetBytes(0), 0, buffer, selector, 4);

                    selector += 4;
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Frame get exception", e);
            }
        }

        /// <summary>
        /// Each sample takes 16 bytes: timestamp, x, y, z. When selector reaches 32*30 = 960 bytes
        /// (60 samples), the whole Buffer array is written. Resetting selector is left to the
        /// caller.
        /// </summary>
        public void SerializeAcc(float x, float y, float z, float timeStamp, ref byte[] Buffer, ref int selector)
        {
            try
            {
                if (binaryWriter != null)
                {
                    Array.Copy(BitConverter.GetBytes(timeStamp), 0, Buffer, selector, 4);
                    selector += 4;
                    Array.Copy(BitConverter.GetBytes(x), 0, Buffer, selector, 4);
                    selector += 4;
                    Array.Copy(BitConverter.GetBytes(y), 0, Buffer, selector, 4);
                    selector += 4;
                    Array.Copy(BitConverter.GetBytes(z), 0, Buffer, selector, 4);
                    selector += 4;
                    if (selector == 32 * 30)
                        SerializeAccToFile(Buffer);
                }
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Frame get exception", e);
            }
        }

        /// <summary>
        /// Closing the BinaryWriter also closes accelerationStream underneath it.
        /// </summary>
        public void CloseFiles()
        {
            foreach (var file in ForcesDictionary.Values)
            {
                var safeFileHandle = file.SafeFileHandle;
                if (safeFileHandle.IsInvalid || safeFileHandle.IsClosed || file == null)
                    continue;
                file.Close();
            }

            AddMotionHeaderStream?.Close();
            MainHeaderStream?.Close();
            binaryWriter?.Close();
        }

        /// <summary>
        /// On failure it logs the file name, returns false and leaves stream at its previous value.
        /// </summary>
        private bool OpenTempFile(string filename, ref FileStream stream)
        {
            try
            {
                stream = File.Open(Path.Combine(_dir, filename), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
                return true;
            }
            catch (Exception)
            {
                App.Logger.WriteDebugLog($"Exception in CreateDirectoryForFile ({filename})");
                return false;
            }
        }
    }
}
