/*
 * Gives the shared code its Android file helper, registered as a Xamarin.Forms dependency. It
 * builds the work folder path and passes saved files and folders to the media scanner so other
 * apps see them. It also appends debug text under a lock and forces a compacting garbage
 * collection after a save.
 */
using System;
using System.Text;
using Android.Media;
using System.IO;
using System.Threading.Tasks;
using Android.OS;
using Android.Content;


[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.FileWorker))]
namespace loadpad.Droid
{
    class FileWorker : Android.App.Activity, IFileWorker
    {
        /// <summary>
        /// Per-instance lock, so it orders only the appends made through this one object.
        /// </summary>
        private readonly object fileLocker = new object();


        [Obsolete]
        public static string GetDataFolder()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DataDirectory.AbsolutePath).AbsolutePath;
        }

        public static string GetWorkFolderStatic()
        {
            return GetDataFolder() + "/dataPDO/";
        }  

        public string GetWorkFolder()
        {
            return GetDataFolder() + "/dataPDO/";
        }

        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public string GetDeviceSpecificPath(string filename)
        {
            return Android.Net.Uri.Parse(filename).Path;
        }

        /// <summary>
        /// Runs synchronously and returns a finished task. A null stream does nothing; a given
        /// stream is flushed, with errors ignored, but left open.
        /// </summary>
        public Task SaveFileAsync(string filename, FileStream fileStream)
        {
            if (fileStream != null)
            {
                try { fileStream.Flush(); } catch (Exception) { }

                string[] paths = { filename, GetDataFolder(), GetWorkFolder(), fileStream.Name };
                ScanFileOrFolder(paths);

                CollectCG();
            }

            return Task.CompletedTask;
        }

        public void ScanFileOrFolder(string[] paths)
        {
            MediaScannerConnection.ScanFile(MainActivity.Context, paths, null, null);
        }

        public void ScanFileOrFolder(string path)
        {
            Java.IO.File f = new Java.IO.File(path);
            // Permission bits are set before the scan, which gets both the full path and the bare
            // name.
            f.SetExecutable(true);
            f.SetReadable(true);
            f.SetWritable(true);

            string[] paths = { f.ToString(), f.Name };
            MediaScannerConnection.ScanFile(MainActivity.Context, paths, null, null);
        }

        public void SaveDebug(string filename, StringBuilder sb)
        {
            lock (fileLocker)
            {
                File.AppendAllText(filename, sb.ToString());
            }
        }

        public void CollectCG()
        {
            // A blocking, compacting generation 2 collection that also compacts the large object
            // heap once, then waits for finalizers.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            System.GC.Collect(2, GCCollectionMode.Default, true, true);
            System.GC.WaitForPendingFinalizers();
        }
    }
}
