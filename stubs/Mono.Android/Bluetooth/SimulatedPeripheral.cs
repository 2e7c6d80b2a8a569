// Stand-in for the Bluetooth LE devices around the phone: simulated peripherals with a GATT database, and their registry.
using System;
using System.Collections.Generic;
using System.Text;
using Java.Util;

namespace Android.Bluetooth
{
    public abstract class SimulatedPeripheral
    {
        private static readonly List<SimulatedPeripheral> registry = new List<SimulatedPeripheral>();
        private readonly List<BluetoothGatt> links = new List<BluetoothGatt>();
        private readonly List<BluetoothGattService> services = new List<BluetoothGattService>();
        private bool isOn = true;

        protected SimulatedPeripheral(string name, string address, params UUID[] advertisedServices)
        {
            Name = name;
            Address = address;
            AdvertisedServices = advertisedServices;
        }

        public string Name { get; set; }

        public string Address { get; }

        public IList<UUID> AdvertisedServices { get; }

        public int Rssi { get; set; } = -60;

        // Switching off ends every connection (status 8) and stops advertising.
        public bool IsOn
        {
            get => isOn;
            set
            {
                lock (links)
                {
                    isOn = value;
                }
                if (!value)
                {
                    DropLinks();
                }
            }
        }

        public static void Register(SimulatedPeripheral peripheral)
        {
            lock (registry)
            {
                registry.Add(peripheral);
            }
        }

        public static void Unregister(SimulatedPeripheral peripheral)
        {
            lock (registry)
            {
                registry.Remove(peripheral);
            }
            peripheral.DropLinks();
        }

        public static SimulatedPeripheral Find(string address)
        {
            lock (registry)
            {
                return registry.Find(p => string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal static SimulatedPeripheral[] All()
        {
            lock (registry)
            {
                return registry.ToArray();
            }
        }

        // Adds a characteristic (and its service when new); one that notifies or indicates gets a CCCD.
        protected BluetoothGattCharacteristic AddCharacteristic(UUID service, UUID uuid, GattProperty properties, byte[] value)
        {
            var s = services.Find(x => x.Uuid.Equals(service));
            if (s == null)
            {
                s = new BluetoothGattService(service);
                services.Add(s);
            }
            var c = new BluetoothGattCharacteristic(uuid, properties, s);
            c.SetValue(value);
            if ((properties & (GattProperty.Notify | GattProperty.Indicate)) != 0)
            {
                c.Descriptors.Add(new BluetoothGattDescriptor(BluetoothGattDescriptor.Cccd, c));
            }
            s.Characteristics.Add(c);
            return c;
        }

        // Called on the binder thread before the value goes to the app; may update the value first.
        protected internal virtual GattStatus OnRead(BluetoothGattCharacteristic characteristic) => GattStatus.Success;

        // Called on the binder thread with the written bytes; its status goes back to the app.
        protected internal virtual GattStatus OnWrite(BluetoothGattCharacteristic characteristic, byte[] value)
        {
            characteristic.SetValue(value);
            return GattStatus.Success;
        }

        // Sets the value and sends it to every connection that enabled notifications on the characteristic.
        public void Notify(UUID characteristic, byte[] value)
        {
            foreach (var s in services)
            {
                s.GetCharacteristic(characteristic)?.SetValue(value);
            }
            BluetoothGatt[] current;
            lock (links)
            {
                current = links.ToArray();
            }
            foreach (var gatt in current)
            {
                gatt.Notify(characteristic, value);
            }
        }

        internal bool Attach(BluetoothGatt gatt)
        {
            lock (links)
            {
                if (!isOn || Find(Address) != this)
                {
                    return false;
                }
                links.Add(gatt);
                return true;
            }
        }

        internal void Detach(BluetoothGatt gatt)
        {
            lock (links)
            {
                links.Remove(gatt);
            }
        }

        private void DropLinks()
        {
            BluetoothGatt[] gone;
            lock (links)
            {
                gone = links.ToArray();
                links.Clear();
            }
            foreach (var gatt in gone)
            {
                gatt.Lost();
            }
        }

        internal List<BluetoothGattService> CopyServices() => services.ConvertAll(s => s.Copy());

        // Advertising data as sent on air: flags, the complete list of 128-bit service UUIDs, the complete local name.
        internal byte[] Advertisement()
        {
            var ad = new List<byte> { 2, 0x01, 0x06, (byte)(1 + 16 * AdvertisedServices.Count), 0x07 };
            foreach (var u in AdvertisedServices)
            {
                var b = u.Guid.ToByteArray(true);
                Array.Reverse(b);
                ad.AddRange(b);
            }
            var name = Encoding.UTF8.GetBytes(Name ?? "");
            ad.Add((byte)(1 + name.Length));
            ad.Add(0x09);
            ad.AddRange(name);
            return ad.ToArray();
        }
    }
}
