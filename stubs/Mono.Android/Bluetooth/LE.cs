// Stand-in for Mono.Android's Android.Bluetooth.LE scanner, scanning the simulated peripherals.
using System.Collections.Generic;

namespace Android.Bluetooth.LE
{
    public enum ScanMode
    {
        Balanced = 1
    }

    public enum BluetoothScanMatchMode
    {
        Sticky = 2
    }

    public enum ScanCallbackType
    {
        AllMatches = 1
    }

    public class ScanFilter : Java.Lang.Object
    {
    }

    public sealed class ScanSettings : Java.Lang.Object
    {
        private ScanSettings()
        {
        }

        public sealed class Builder : Java.Lang.Object
        {
            /// <summary>
            /// These setters ignore their argument, and Build gives the same empty settings.
            /// Android's builder stores each choice in the ScanSettings it builds.
            /// </summary>
            public Builder SetScanMode(ScanMode scanMode) => this;

            public Builder SetMatchMode(BluetoothScanMatchMode matchMode) => this;

            public Builder SetCallbackType(ScanCallbackType callbackType) => this;

            public ScanSettings Build() => new ScanSettings();
        }
    }

    public sealed class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, int rssi)
        {
            Device = device;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }

        public int Rssi { get; }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }
    }

    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        internal BluetoothLeScanner()
        {
        }

        // A filter with no criteria matches every device, so the list narrows nothing.
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback) =>
            BluetoothAdapter.DefaultAdapter.StartScan(callback, null, (device, rssi, record) => callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device, rssi)));

        public void StopScan(ScanCallback callback) => BluetoothAdapter.DefaultAdapter.StopScan(callback);
    }
}
