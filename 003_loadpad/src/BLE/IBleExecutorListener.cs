/*
 * Declares the callbacks an implementer handles for Android GATT events: connection state, service
 * discovery, characteristic reads and changes, RSSI reads, and MTU changes.
 */
using Android.Bluetooth;

namespace loadpad.BLE
{
    interface IBleExecutorListener
    {
        void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState);
        void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status);
        void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status);
        void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic);
        void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status);

        /// <summary>
        /// Receives only the new MTU value, with no gatt object or status.
        /// </summary>
        void OnMtuChanged(int mtu);
    }
}
