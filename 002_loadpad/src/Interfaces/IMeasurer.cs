/*
 * Holds the device collection plus measurement and reconnect flags; IBleDevice's DoConnected,
 * DoDisconnected and DoForceData take it.
 */
using System.Collections.ObjectModel;

namespace loadpad.Interfaces
{
    //! Devices list management inteface
    public interface IMeasurer
    {
        bool IsMeasurementStarted { get; set; }

        ObservableCollection<IBleDevice> Devices { get; set; }

        bool IsReconnectNeeded { get; set; }

        void SerializeForce(IBleDevice device);
    }
}
