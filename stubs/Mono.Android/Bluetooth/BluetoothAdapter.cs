// Stand-in for Mono.Android's Android.Bluetooth adapter, manager and device, scanning the simulated peripherals.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Bluetooth.LE;
using Android.Content;
using Java.Util;

namespace Android.Bluetooth
{
    public enum BluetoothTransports
    {
        Le = 2
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        private BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private readonly Dictionary<object, Timer> scans = new Dictionary<object, Timer>();

        private BluetoothAdapter()
        {
        }

        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        // The phone's Bluetooth is always on, and classic discovery is never started.
        public bool IsEnabled => true;

        public bool IsDiscovering => false;

        public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();

        public bool Enable() => true;

        public bool CancelDiscovery() => true;

        public bool StartLeScan(UUID[] serviceUuids, ILeScanCallback callback) => StartScan(callback, serviceUuids, callback.OnLeScan);

        public void StopLeScan(ILeScanCallback callback) => StopScan(callback);

        /// <summary>
        /// Any string gives a device here, unlike Android, which throws for an address that is not
        /// a valid Bluetooth address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);

        // Every 100 ms each peripheral that is on and advertises one of the services (any, without a list) is heard once.
        internal bool StartScan(object key, UUID[] serviceUuids, Action<BluetoothDevice, int, byte[]> found)
        {
            lock (scans)
            {
                if (scans.ContainsKey(key))
                {
                    return false;
                }
                scans[key] = new Timer(_ => Advertise(key, serviceUuids, found), null, 100, 100);
                return true;
            }
        }

        internal void StopScan(object key)
        {
            lock (scans)
            {
                if (scans.Remove(key, out var timer))
                {
                    timer.Dispose();
                }
            }
        }

        private void Advertise(object key, UUID[] serviceUuids, Action<BluetoothDevice, int, byte[]> found)
        {
            foreach (var p in SimulatedPeripheral.All())
            {
                if (!p.IsOn || (serviceUuids != null && serviceUuids.Length > 0 && !Array.Exists(serviceUuids, p.AdvertisedServices.Contains)))
                {
                    continue;
                }
                var device = new BluetoothDevice(p.Address);
                int rssi = p.Rssi;
                var record = p.Advertisement();
                BinderThread.Post(() =>
                {
                    bool scanning;
                    lock (scans)
                    {
                        scanning = scans.ContainsKey(key);
                    }
                    if (scanning)
                    {
                        found(device, rssi, record);
                    }
                });
            }
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string address)
        {
            Address = address;
        }

        public string Address { get; }

        // Null for an address no peripheral answers to, as for a device never seen.
        public string Name => SimulatedPeripheral.Find(Address)?.Name;

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback, autoConnect);
            gatt.Connect();
            return gatt;
        }
    }
}
