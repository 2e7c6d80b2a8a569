/*
 * Bluetooth manager: reports installed and enabled state, scans into a NovelDevicesList, and reads
 * an address's RSSI asynchronously.
 */
using System.Threading.Tasks;

namespace loadpad.Interfaces
{
    public interface IBleManager
    {
        bool IsInstalled { get; }

        bool IsEnabled { get; }

        NovelDevicesList Devices { get; set; }

        void StartScan(NovelDevicesList devices);

        void StopScan();

        IBleManager GetManager();

        bool EnableBluetooth();

        Task<int> GetRssi(string address);
    }
}
