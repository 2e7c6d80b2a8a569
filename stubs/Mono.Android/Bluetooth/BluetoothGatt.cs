// Stand-in for Mono.Android's Android.Bluetooth GATT client and its callback, talking to a simulated peripheral.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.StandIn;
using Java.Util;

namespace Android.Bluetooth
{
    public enum GattStatus
    {
        Success = 0
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2
    }

    public enum GattConnectionPriority
    {
        High = 1
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }

        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
        }

        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
        }

        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
        }
    }

    // The thread that Bluetooth callbacks arrive on, one after another, as from Android's binder.
    internal static class BinderThread
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static BinderThread()
        {
            new Thread(Run) { IsBackground = true, Name = "binder" }.Start();
        }

        public static void Post(Action action) => queue.Add(action);

        private static void Run()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Phone.Crash(e);
                }
            }
        }
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        private readonly object gate = new object();
        private readonly BluetoothGattCallback callback;
        private readonly bool autoConnect;
        private readonly HashSet<UUID> registered = new HashSet<UUID>();
        private readonly Dictionary<UUID, byte[]> cccd = new Dictionary<UUID, byte[]>();
        private List<BluetoothGattService> services = new List<BluetoothGattService>();
        private SimulatedPeripheral peripheral;
        private ProfileState state = ProfileState.Disconnected;
        private int session;
        private int mtu;
        private bool busy;
        private bool closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback, bool autoConnect)
        {
            Device = device;
            this.callback = callback;
            this.autoConnect = autoConnect;
        }

        public BluetoothDevice Device { get; }

        public bool Connect()
        {
            lock (gate)
            {
                if (closed)
                {
                    return false;
                }
                if (state == ProfileState.Disconnected)
                {
                    state = ProfileState.Connecting;
                    int s = ++session;
                    Task.Run(() => Connecting(s));
                }
                return true;
            }
        }

        // A direct connection gives up after 3 s with status 133, as Android's does; autoConnect waits on.
        private async Task Connecting(int s)
        {
            for (int waited = 0; autoConnect || waited < 3000; waited += 100)
            {
                await Task.Delay(100);
                var p = SimulatedPeripheral.Find(Device.Address);
                lock (gate)
                {
                    if (s != session)
                    {
                        return;
                    }
                    if (p != null && p.Attach(this))
                    {
                        peripheral = p;
                        state = ProfileState.Connected;
                        mtu = 23;
                        cccd.Clear();
                        Post(() => callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
                        return;
                    }
                }
            }
            Drop(s, (GattStatus)133);
        }

        public void Disconnect()
        {
            lock (gate)
            {
                if (state != ProfileState.Disconnected)
                {
                    Drop(session, GattStatus.Success);
                }
            }
        }

        // The link to the peripheral is lost (switched off or gone).
        internal void Lost()
        {
            Drop(Volatile.Read(ref session), (GattStatus)8);
        }

        private void Drop(int s, GattStatus status)
        {
            lock (gate)
            {
                if (s != session || state == ProfileState.Disconnected)
                {
                    return;
                }
                peripheral?.Detach(this);
                peripheral = null;
                state = ProfileState.Disconnected;
                busy = false;
                session++;
                Post(() => callback.OnConnectionStateChange(this, status, ProfileState.Disconnected));
            }
        }

        public void Close()
        {
            lock (gate)
            {
                closed = true;
                peripheral?.Detach(this);
                peripheral = null;
                state = ProfileState.Disconnected;
                session++;
            }
        }

        public bool DiscoverServices()
        {
            lock (gate)
            {
                if (state != ProfileState.Connected)
                {
                    return false;
                }
                var p = peripheral;
                services = new List<BluetoothGattService>();
                Post(() =>
                {
                    var found = p.CopyServices();
                    lock (gate)
                    {
                        services = found;
                    }
                    callback.OnServicesDiscovered(this, GattStatus.Success);
                }, session);
                return true;
            }
        }

        public BluetoothGattService GetService(UUID uuid)
        {
            lock (gate)
            {
                return services.Find(s => s.Uuid.Equals(uuid));
            }
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if ((characteristic.Properties & GattProperty.Read) == 0)
            {
                return false;
            }
            return Request(p =>
            {
                var status = p.OnRead(characteristic.Source);
                if (status == GattStatus.Success)
                {
                    characteristic.SetValue((byte[])characteristic.Source.GetValue()?.Clone());
                }
                callback.OnCharacteristicRead(this, characteristic, status);
            });
        }

        /// <summary>
        /// Only the Write property lets a write through here, while Android also accepts a
        /// characteristic that has only write-without-response.
        /// </summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            var value = (byte[])characteristic.GetValue()?.Clone();
            if ((characteristic.Properties & GattProperty.Write) == 0 || value == null)
            {
                return false;
            }
            return Request(p => callback.OnCharacteristicWrite(this, characteristic, p.OnWrite(characteristic.Source, value)));
        }

        /// <summary>
        /// Every descriptor is treated as its characteristic's CCCD: its value comes from this
        /// link's own table, 00-00 if never written, and the peripheral is never asked, unlike
        /// Android, which reads the descriptor from the remote device.
        /// </summary>
        public bool ReadDescriptor(BluetoothGattDescriptor descriptor)
        {
            return Request(p =>
            {
                lock (gate)
                {
                    descriptor.Value = cccd.TryGetValue(descriptor.Characteristic.Uuid, out var v) ? v : new byte[] { 0, 0 };
                }
                callback.OnDescriptorRead(this, descriptor, GattStatus.Success);
            });
        }

        // Writing 01-00 or 02-00 into the CCCD asks the peripheral to notify this link.
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = (byte[])descriptor.Value?.Clone();
            if (value == null)
            {
                return false;
            }
            return Request(p =>
            {
                lock (gate)
                {
                    cccd[descriptor.Characteristic.Uuid] = value;
                }
                callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
        }

        // Only a characteristic registered here passes its notifications on to the callback.
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (gate)
            {
                if (closed)
                {
                    return false;
                }
                if (enable)
                {
                    registered.Add(characteristic.Uuid);
                }
                else
                {
                    registered.Remove(characteristic.Uuid);
                }
                return true;
            }
        }

        public bool ReadRemoteRssi()
        {
            lock (gate)
            {
                if (state != ProfileState.Connected)
                {
                    return false;
                }
                int rssi = peripheral.Rssi;
                Post(() => callback.OnReadRemoteRssi(this, rssi, GattStatus.Success), session);
                return true;
            }
        }

        /// <summary>
        /// The agreed size is the request capped at 247, whatever the peripheral could take, while
        /// on Android it is the smaller of both sides' sizes, up to 517.
        /// </summary>
        public bool RequestMtu(int mtu)
        {
            lock (gate)
            {
                if (state != ProfileState.Connected)
                {
                    return false;
                }
                int agreed = Math.Min(mtu, 247);
                Post(() =>
                {
                    lock (gate)
                    {
                        this.mtu = agreed;
                    }
                    callback.OnMtuChanged(this, agreed, GattStatus.Success);
                }, session);
                return true;
            }
        }

        /// <summary>
        /// Only reports whether the link is up; nothing about the connection changes, unlike
        /// Android, where the connection interval is changed.
        /// </summary>
        public bool RequestConnectionPriority(GattConnectionPriority connectionPriority)
        {
            lock (gate)
            {
                return state == ProfileState.Connected;
            }
        }

        // Reached through Java reflection as "refresh"; discovery always reads the peripheral afresh, so no cache is kept.
        private bool Refresh()
        {
            lock (gate)
            {
                return !closed;
            }
        }

        // A notification goes out only if the CCCD asks for it and the app registered for it; it carries at most MTU - 3 bytes.
        internal void Notify(UUID uuid, byte[] value)
        {
            lock (gate)
            {
                if (state != ProfileState.Connected || !registered.Contains(uuid) || !cccd.TryGetValue(uuid, out var c) || (c[0] & 3) == 0)
                {
                    return;
                }
                BluetoothGattCharacteristic characteristic = null;
                foreach (var s in services)
                {
                    characteristic ??= s.GetCharacteristic(uuid);
                }
                if (characteristic == null)
                {
                    return;
                }
                var data = value.AsSpan(0, Math.Min(value.Length, mtu - 3)).ToArray();
                Post(() =>
                {
                    characteristic.SetValue(data);
                    callback.OnCharacteristicChanged(this, characteristic);
                }, session);
            }
        }

        // Android runs one read or write per connection at a time and refuses a second one.
        private bool Request(Action<SimulatedPeripheral> work)
        {
            lock (gate)
            {
                if (state != ProfileState.Connected || busy)
                {
                    return false;
                }
                busy = true;
                var p = peripheral;
                int s = session;
                BinderThread.Post(() =>
                {
                    lock (gate)
                    {
                        if (closed || s != session)
                        {
                            return;
                        }
                        busy = false;
                    }
                    work(p);
                });
                return true;
            }
        }

        // Delivers on the binder thread unless the gatt was closed or, with a session, that connection has ended.
        private void Post(Action action, int s = -1)
        {
            BinderThread.Post(() =>
            {
                lock (gate)
                {
                    if (closed || (s >= 0 && s != session))
                    {
                        return;
                    }
                }
                action();
            });
        }
    }
}
