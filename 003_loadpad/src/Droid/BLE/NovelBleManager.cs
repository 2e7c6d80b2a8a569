/*
 * Runs Android Bluetooth LE scanning for the shared NovelDevicesList through a lazily created
 * singleton. The singleton shares static adapter, scanner and scan state with its nested scan
 * callback. StartScan uses the legacy adapter API filtered to one service UUID, and OnLeScan
 * merges each result into the list. GetRssi uses the separate BluetoothLeScanner API: it runs an
 * unfiltered scan, lets the static callback write the signal strength for one target address into
 * static fields, and polls those fields until it gets a value or times out.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Java.Util;
using loadpad.BLE;
using loadpad.BleNovel;
using loadpad.Helpers;

[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.BLE.NovelBleManager))]
namespace loadpad.Droid.BLE
{
    class NovelBleManager : Java.Lang.Object, BluetoothAdapter.ILeScanCallback, Interfaces.IBleManager
    {
        private static NovelBleManager _manager;

        public NovelDevicesList Devices { get; set; }

        /// <summary>
        /// The adapter is read once from the system BluetoothManager and can be null on hardware
        /// without Bluetooth; IsInstalled checks this field.
        /// </summary>
        private static readonly BluetoothAdapter _adapter = ((BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService)).Adapter;
        private static BluetoothLeScanner Scanner => _adapter != null ? _adapter.BluetoothLeScanner : null;

        /// <summary>
        /// Written by BluetoothScanCallback and polled by GetRssi; -1000 means no reading yet.
        /// </summary>
        private static int _Rssi;
        /// <summary>
        /// Address that BluetoothScanCallback accepts results for; set by GetRssi before each scan.
        /// </summary>
        private static string _AddressForRssi;


        private static readonly BluetoothScanCallback callback = new BluetoothScanCallback();

        /// <summary>
        /// Set while the LE scan of StartScan runs; the adapter's discovery flag covers classic
        /// discovery only.
        /// </summary>
        private static bool _leScanning;

        public bool IsScanning
        {
            get
            {
                // IsInstalled is checked first, so the adapter is never dereferenced when it is
                // null.
                return IsInstalled && (_adapter.IsDiscovering || _leScanning);
            }
        }

        public static NovelBleManager Manager
        {
            get
            {
                // Creates the instance on first access and returns the same one afterwards.
                if (_manager == null)
                    _manager = new NovelBleManager();

                return _manager;
            }
        }

        public bool IsEnabled
        {
            get { return IsInstalled && _adapter.IsEnabled; }
        }

        public bool IsInstalled
        {
            get { return _adapter != null; }
        }


        /// <summary>
        /// The legacy scan calls this for each advertisement. The lock keeps it from changing
        /// Devices while other code locks the list.
        /// </summary>
        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            lock (Devices)
            {
                var deviceNovel = Devices.FindByAddress(device.Address);

                // A new address is added and listeners are notified.
                if (deviceNovel == null)
                {
                    Devices.Add(new NovelBleDevice(Devices, device, rssi));
                    Devices.DoCollectionChanged();
                }
                else
                {
                    var androidDevice = deviceNovel as IAndroidBleDevice;
                    // An existing entry with no native device yet gets the device and RSSI
                    // attached, without a change notification.
                    if (androidDevice != null && androidDevice.Device == null)
                    {
                        androidDevice.Device = device;
                        androidDevice.Rssi = rssi;
                    }
                    else if (device.Name != deviceNovel.Name)
                    {
                        deviceNovel.Name = device.Name;
                        deviceNovel.Rssi = rssi;
                        Devices.DoCollectionChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Writes bytes from last to first as two lowercase hex digits each, skipping zero bytes.
        /// For example, {0x01, 0x00, 0xAB} gives "ab" then "01", which is "ab01".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            Java.Lang.StringBuilder hex = new Java.Lang.StringBuilder(ba.Length * 2);
            for (int i = ba.Length - 1; i > -1; i--)
            {
                if (ba[i] != 0)
                    hex.Append($"{ba[i]:x2}");
            }

            string result = hex.ToString();
            hex.Dispose();
            return result;
        }

        [Obsolete]
        public void StopScan()
        {
            // Stops the legacy LE scan on the UI thread and clears the flag that IsScanning reads.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (IsInstalled)
                    _adapter.StopLeScan(this);
                _leScanning = false;
            });
        }

        [Obsolete]
        public void StartScan(NovelDevicesList devices)
        {
            // The list is stored before the scan starts, because OnLeScan locks and fills Devices.
            Devices = devices;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (IsInstalled)
                    _leScanning = _adapter.StartLeScan(new UUID[] { UUID.FromString(Consts.NovelLoadsolDevice) }, this);
            });
        }

    

    public BluetoothDevice GetDevice(string address)
        {
            return _adapter.GetRemoteDevice(address);
        }

        [Obsolete]
        public static void DoBackgroundScan(NovelDevicesList devices)
        {
            // Posts StopScan to run ten milliseconds later, then queues StartScan; both stop and
            // start go through the main thread.
            using (var h = new Handler())
                h.PostDelayed(Manager.StopScan, 10);

            Manager.StartScan(devices);
        }

        public Interfaces.IBleManager GetManager()
        {
            return Manager;
        }

        public class BluetoothScanCallback : ScanCallback
        {
            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                // The RSSI scan has no filter, so results for other devices arrive here and are
                // ignored by comparing addresses.
                if (result.Device.Address == _AddressForRssi)
                {
                    _Rssi = result.Rssi;
                }
            }
        }

        public bool EnableBluetooth()
        {
            return BluetoothAdapter.DefaultAdapter.Enable();
        }



        public async Task<int> GetRssi(string address)
        {
            // Returns -1000, the same sentinel used for "no reading", when the adapter or LE
            // scanner is missing.
            if (!IsInstalled || Scanner == null)
            {
                return -1000;
            }

            var device = this.GetDevice(address);

            if (device == null)
            {
                return -1000;
            }

            // Stops any earlier RSSI scan before the shared static fields are reset.
            StopScanForRssi();

            _Rssi = -1000;
            _AddressForRssi = device.Address;

            var settings = new ScanSettings.Builder()
                .SetScanMode(Android.Bluetooth.LE.ScanMode.Balanced)
                .SetMatchMode(BluetoothScanMatchMode.Sticky)
                .SetCallbackType(ScanCallbackType.AllMatches)
                .Build();

            Scanner.StartScan(null, settings, callback);

            int count = 0;

            // Polls every 100 ms and gives up after 10 checks, about one second. After a timeout,
            // -1000 is returned.
            while (_Rssi == -1000)
            {
                await Task.Delay(100);
                count++;
                if (count == 10)
                {
                    break;
                }
            }

            StopScanForRssi();

            return _Rssi;
        }

        public void StopScanForRssi()
        {
            if (IsInstalled && Scanner != null)
            {
                Scanner.StopScan(callback);
            }
        }
    }
}
