/*
 * Files in the work folder's temp folder: the crash backup of a running measurement (Headers.dat,
 * one <device>.dat of force frames per device, AddMotion.dat and acc.dat), which RecoverFile turns
 * into a .pdo, and the files that large recordings are written to before they are moved into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommonLib.Classes;
using loadpad.Helpers;
using Xamarin.Forms;

namespace loadpad.Classes
{
    public class PartSaveARecClass
    {
        private const string HeadersFile = "Headers.dat";
        private const string AddMotionFile = "AddMotion.dat";
        private const string AccFile = "acc.dat";

        private readonly string _folder;

        public PartSaveARecClass(string folder)
        {
            _folder = string.IsNullOrEmpty(folder)
                ? Path.Combine(DependencyService.Get<IFileWorker>().GetWorkFolder(), "temp")
                : folder;
        }

        public static PartSaveARecClass Init(string folder) => new PartSaveARecClass(folder);

        private string TempFile(string name) => Path.Combine(_folder, name);

        /// <summary>
        /// True when a measurement left its backup behind: headers and at least one force frame.
        /// </summary>
        public Task<bool> CheckFiles()
        {
            var headers = new FileInfo(TempFile(HeadersFile));
            var found = headers.Exists && headers.Length > 4 && Directory.EnumerateFiles(_folder, "*.dat")
                .Select(f => new FileInfo(f))
                .Any(f => f.Name != HeadersFile && f.Name != AddMotionFile && f.Name != AccFile && f.Length > 0);
            return Task.FromResult(found);
        }

        /// <summary>
        /// Writes the backup as a .pdo named as the measurement was, with each device's record
        /// count taken from its force file, then removes the backup.
        /// </summary>
        public bool RecoverFile()
        {
            try
            {
                var headers = File.ReadAllBytes(TempFile(HeadersFile));
                var count = BitConverter.ToInt32(headers, 0);
                var forces = new byte[count][];
                string name = null;
                for (var i = 0; i < count; i++)
                {
                    var offset = 4 + i * LibConsts.MainHeaderLength;
                    name ??= Encoding.UTF8.GetString(headers, offset + 4, BitConverter.ToInt32(headers, offset));
                    var device = Encoding.UTF8.GetString(headers, offset + 272, BitConverter.ToInt32(headers, offset + 268));
                    var recordSize = (BitConverter.ToInt32(headers, offset + 260) + 1) * 4;
                    var data = TempFile(device + ".dat");
                    forces[i] = File.Exists(data) ? File.ReadAllBytes(data) : new byte[0];
                    Array.Resize(ref forces[i], forces[i].Length / recordSize * recordSize);
                    BitConverter.GetBytes(forces[i].Length / recordSize).CopyTo(headers, offset + 264);
                }

                var addMotion = File.Exists(TempFile(AddMotionFile)) ? File.ReadAllBytes(TempFile(AddMotionFile)) : new byte[0];
                Array.Resize(ref addMotion, LibConsts.AdditionalHeaderLength + LibConsts.MotionHeaderLength);
                var acc = File.Exists(TempFile(AccFile)) ? File.ReadAllBytes(TempFile(AccFile)) : new byte[0];
                Array.Resize(ref acc, acc.Length / 16 * 16);
                BitConverter.GetBytes(acc.Length / 16).CopyTo(addMotion, LibConsts.AdditionalHeaderLength + 20);

                using (var file = File.Create(Utilities.GetFullFileName(name)))
                {
                    file.Write(headers);
                    foreach (var block in forces)
                    {
                        file.Write(block);
                    }

                    file.Write(addMotion, 0, acc.Length > 0 ? addMotion.Length : LibConsts.AdditionalHeaderLength);
                    file.Write(acc);
                }

                CleanTemp(true);
                return true;
            }
            catch (Exception e)
            {
                Utilities.TrackError(e);
                return false;
            }
        }

        /// <summary>
        /// Writes the recording through the translator into the temp folder and moves it into the
        /// work folder.
        /// </summary>
        public bool CreateBigFile(string filename, PDOTranslator translator)
        {
            Directory.CreateDirectory(_folder);
            var part = TempFile(Path.GetFileName(Utilities.GetFullFileName(filename)));
            try
            {
                if (!translator.TranslateToFile(part))
                {
                    return false;
                }
            }
            finally
            {
                translator.binaryWriter?.Close();
                translator.fileStream?.Close();
            }

            File.Move(part, Utilities.GetFullFileName(filename), true);
            return true;
        }

        /// <summary>
        /// Removes the files written to the temp folder; with removeBackup also the crash backup.
        /// </summary>
        public void CleanTemp(bool removeBackup)
        {
            if (!Directory.Exists(_folder))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(_folder).ToList())
            {
                if (removeBackup || !file.EndsWith(".dat"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
