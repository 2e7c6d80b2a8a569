/*
 * Receives a device's connection lifecycle, force data and low-battery events; IBleDevice takes
 * these through RegisterCallback and PrepareToMeasurement.
 */
namespace loadpad.Interfaces
{
    public interface ICallback
    {
        void OnConnecting(IBleDevice device);

        void OnConnected(IBleDevice device);

        void OnConnectFailed(IBleDevice device, string msg);

        void OnDisconnected(IBleDevice device);

        void OnDeviceInfoAvailable();

        void OnForceData(IBleDevice device, IRawMeasurementData data);

        void OnBatteryLow(IBleDevice device);
    }
}
