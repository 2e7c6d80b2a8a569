// Stand-in for Mono.Android's Android.Bluetooth GATT services, characteristics and descriptors.
using System;
using System.Collections.Generic;
using System.Text;
using Java.Util;

namespace Android.Bluetooth
{
    [Flags]
    public enum GattProperty
    {
        Read = 2,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    // The low four bits are the size in bytes.
    public enum GattFormat
    {
        Uint8 = 17,
        Uint16 = 18,
        Uint32 = 20
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        internal readonly List<BluetoothGattCharacteristic> Characteristics = new List<BluetoothGattCharacteristic>();

        internal BluetoothGattService(UUID uuid)
        {
            Uuid = uuid;
        }

        /// <summary>
        /// Internal here, while Android's service exposes its UUID to apps through a public
        /// getUuid, bound as the Uuid property.
        /// </summary>
        internal UUID Uuid { get; }

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => Characteristics.Find(c => c.Uuid.Equals(uuid));

        // The client's own copy, as discovery makes it: no values until they are read.
        internal BluetoothGattService Copy()
        {
            var copy = new BluetoothGattService(Uuid);
            foreach (var c in Characteristics)
            {
                var cc = new BluetoothGattCharacteristic(c.Uuid, c.Properties, copy) { Source = c };
                foreach (var d in c.Descriptors)
                {
                    cc.Descriptors.Add(new BluetoothGattDescriptor(d.Uuid, cc));
                }
                copy.Characteristics.Add(cc);
            }
            return copy;
        }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        internal readonly List<BluetoothGattDescriptor> Descriptors = new List<BluetoothGattDescriptor>();
        internal BluetoothGattCharacteristic Source;
        private byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid, GattProperty properties, BluetoothGattService service)
        {
            Uuid = uuid;
            Properties = properties;
            Service = service;
        }

        public UUID Uuid { get; }

        public GattProperty Properties { get; }

        public BluetoothGattService Service { get; }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => Descriptors.Find(d => d.Uuid.Equals(uuid));

        public byte[] GetValue() => value;

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        // Unsigned little-endian, as Android reads it; null when the value is too short.
        public Java.Lang.Integer GetIntValue(GattFormat formatType, int offset)
        {
            var v = value;
            int size = (int)formatType & 0xF;
            if (v == null || offset < 0 || offset + size > v.Length)
            {
                return null;
            }
            int result = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                result = (result << 8) | v[offset + i];
            }
            return new Java.Lang.Integer(result);
        }

        public string GetStringValue(int offset)
        {
            var v = value;
            return v == null || offset > v.Length ? null : Encoding.UTF8.GetString(v, offset, v.Length - offset);
        }
    }

    // Only client characteristic configuration descriptors (0x2902) exist here.
    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        internal static readonly UUID Cccd = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");
        internal byte[] Value;

        internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic)
        {
            Uuid = uuid;
            Characteristic = characteristic;
        }

        public static IList<byte> EnableNotificationValue => new byte[] { 1, 0 };

        public static IList<byte> EnableIndicationValue => new byte[] { 2, 0 };

        public static IList<byte> DisableNotificationValue => new byte[] { 0, 0 };

        /// <summary>
        /// Internal here, unlike Android, where a descriptor's getUuid and getCharacteristic are
        /// public.
        /// </summary>
        internal UUID Uuid { get; }

        internal BluetoothGattCharacteristic Characteristic { get; }

        public bool SetValue(byte[] value)
        {
            Value = value;
            return true;
        }
    }
}
