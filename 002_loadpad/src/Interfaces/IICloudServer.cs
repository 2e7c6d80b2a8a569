/*
 * Cloud file store with a picker; Upload and Delete report a bool asynchronously.
 */
using System.Threading.Tasks;

namespace loadpad.Interfaces
{
    public interface IICloudServer
    {
        bool Enabled { get; }

        void ShowPicker();

        Task<bool> Upload(string filename);

        Task<bool> Delete(string filename);
    }
}
