/*
 * Registered with the Xamarin.Forms DependencyService, this class builds a NovelBleDevice for a
 * list and id and returns it as the shared IBleDevice interface.
 */
using loadpad.BLE;
using loadpad.BleNovel;
using loadpad.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.BLE.NovelBleDeviceCreator))]
namespace loadpad.Droid.BLE
{
    public class NovelBleDeviceCreator : IBleDeviceCreator
    {
        public IBleDevice CreateDevice(NovelDevicesList owner, string id)
        {
            return new NovelBleDevice(owner, id);
        }
    }
}
