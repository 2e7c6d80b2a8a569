/*
 * Declares the Android-side BLE device contract that exposes the native BluetoothDevice.
 */
using Android.Bluetooth;
using loadpad.BleNovel;
using loadpad.Droid.Helpers;

namespace loadpad.BLE
{
    public interface IAndroidBleDevice : Interfaces.IBleDevice
    {
        BluetoothDevice Device { get; set; }
    }
}
