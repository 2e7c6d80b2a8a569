using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace loadpad
{
    /// <summary>
    /// The platform's file services.
    /// </summary>
    public interface IFileWorker
    {
        /// <summary>
        /// The folder of the recordings, ending with a separator.
        /// </summary>
        string GetWorkFolder();

        string GetDeviceSpecificPath(string filename);

        /// <summary>
        /// Finishes a file written through the stream and makes it known to other apps.
        /// </summary>
        Task SaveFileAsync(string filename, FileStream fileStream);

        void ScanFileOrFolder(string path);

        void ScanFileOrFolder(string[] paths);

        void SaveDebug(string filename, StringBuilder sb);

        void CollectCG();
    }
}
