/*
 * Serializes Android GATT requests so that only one is waiting for its callback at a time. Callers
 * queue read, write, notification, indication, RSSI and MTU actions through the public methods,
 * then call Execute. Execute starts queued actions in order until one reports a request in flight.
 * The matching GATT callback clears currentAction and calls Execute again, so the queue moves on
 * one completion at a time, and actions that finish without starting a request are passed over in
 * the same drain. A disconnect empties the queue, and results, notifications and connection
 * changes are forwarded to the listener.
 */
using Android.Bluetooth;
using System;
using System.Linq;
using System.Collections.Generic;
using loadpad.Droid.Helpers;

namespace loadpad.BLE
{
    /// <summary>
    /// Serves as the BluetoothGattCallback for the connection, so completion events arrive here
    /// first. The queue lock and currentAction are shared between caller threads and those
    /// callbacks.
    /// </summary>
    internal class BleGattExecutor : BluetoothGattCallback
    {
        /// <summary>
        /// Contract for a queued step: return false when a GATT request was started and its
        /// callback will advance the queue, and true when the step is finished without one.
        /// </summary>
        public interface IServiceAction
        {
            bool Execute(BluetoothGatt bluetoothGatt);
        }

        /// <summary>
        /// Base for the concrete actions. Its default Execute starts nothing and returns true, so
        /// the queue moves straight past it.
        /// </summary>
        public class ServiceAction : IServiceAction
        {
            public virtual bool Execute(BluetoothGatt bluetoothGatt)
            {
                return true;
            }

            /// <summary>
            /// Prefixes each log line with the remote device's address.
            /// </summary>
            protected void WriteDebugLog(BluetoothGatt gatt, string message)
            {
                App.Logger.WriteDebugLog(gatt.Device.Address + ": " + message);
            }
        }

        /// <summary>
        /// Receives connection changes and request results after the executor has updated its own
        /// queue state.
        /// </summary>
        private readonly IBleExecutorListener listener;
        /// <summary>
        /// Pending actions in FIFO order. Every access locks on this instance, and Execute's lock
        /// also keeps drains from overlapping.
        /// </summary>
        private readonly Queue<ServiceAction> queue = new Queue<ServiceAction>();
        /// <summary>
        /// Non-null while a request is in flight. It is written from caller threads and from binder
        /// callback threads, hence volatile. The queue is locked, and one Execute runs at a time.
        /// </summary>
        private volatile ServiceAction currentAction = null;

        public BleGattExecutor(IBleExecutorListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// Drops pending work and frees the in-flight slot, so the next Execute can start a new
        /// action at once.
        /// </summary>
        protected void Clear()
        {
            currentAction = null;
            lock (queue) queue.Clear();
        }

        /// <summary>
        /// Called from the main thread and from GATT callbacks: one drain at a time, or both would
        /// start the same action and the other's requests would be refused and dropped.
        /// </summary>
        public bool Execute(BluetoothGatt gatt)
        {
            lock (queue) return ExecuteQueue(gatt);
        }

        /// <summary>
        /// Returns true while a request is in flight (one already pending or one just started) or
        /// when there is no device, and false once the queue has drained or an action threw.
        /// Example: with queue [write that fails to start, read that starts], the write returns
        /// true and the slot is cleared, then the read returns false, so the drain stops with the
        /// read as currentAction and returns true.
        /// </summary>
        private bool ExecuteQueue(BluetoothGatt gatt)
        {
            // Without a device there is nothing to send to, so the queue is left untouched for a
            // later call.
            if (gatt?.Device == null)
            {
                return true;
            }

            try
            {
                // A request is still awaiting its callback, and that callback will call Execute
                // again when it arrives.
                if (currentAction != null)
                {
                    return true;
                }

                while (queue.Count > 0)
                {
                    ServiceAction action;

                    try
                    {
                        // Peeks without removing; the action is dequeued only after it has been
                        // made current.
                        action = queue.First();
                    }
                    catch (Exception ex)
                    {
                        App.Logger.WriteDebugLog("Execute(BluetoothGatt gatt)", ex);
                        throw;
                    }

                    if (action != null)
                    {
                        // Set before the action runs so that a false result leaves it recorded as
                        // the in-flight request.
                        currentAction = action;
                        queue.Dequeue();

                        // False means a GATT request started, so stop here and let its callback
                        // resume the drain.
                        if (!action.Execute(gatt))
                        {
                            return true;
                        }
                    }

                    // The action needed no callback, so free the slot and continue with the next
                    // one.
                    currentAction = null;
                }
            }
            catch (Exception ex)
            {
                // The failed action has no request in flight, so it no longer holds the queue.
                currentAction = null;
                App.Logger.WriteDebugLog(gatt.Device.Address + ": Execute. Exception: ", ex);
            }

            // Reached with an empty queue or after an exception, with nothing in flight.
            return false;
        }

        /// <summary>
        /// Only enqueues; nothing is sent until Execute runs. An empty descriptorGuid reads the
        /// characteristic itself, and any other value reads that descriptor of it.
        /// </summary>
        public void Read(BluetoothGattService gattService, Guid characteristicGuid, Guid descriptorGuid)
        {
            var action = ServiceReadAction(gattService, characteristicGuid, descriptorGuid);
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceReadAction(BluetoothGattService gattService, Guid characteristicGuid, Guid descriptorGuid)
        {
            return new ServiceReadClass(gattService, characteristicGuid, descriptorGuid);
        }

        private class ServiceReadClass : ServiceAction
        {
            private readonly Guid characteristicGuid;
            private readonly Guid descriptorGuid;
            private readonly BluetoothGattService gattService;

            public ServiceReadClass(BluetoothGattService gattService, Guid characteristicGuid, Guid descriptorGuid)
            {
                this.gattService = gattService;
                this.characteristicGuid = characteristicGuid;
                this.descriptorGuid = descriptorGuid;
            }

            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                BluetoothGattCharacteristic chr = gattService.GetCharacteristic(characteristicGuid.FromGuid());

                if (chr != null)
                {
                    // Guid.Empty selects a characteristic read rather than a descriptor read.
                    if (descriptorGuid == Guid.Empty)
                    {
                        // Only characteristics that advertise the Read property are requested; any
                        // other is logged and skipped.
                        if ((chr.Properties & GattProperty.Read) != 0)
                        {
                            // A refused start needs no callback, so report done; a started read
                            // waits for OnCharacteristicRead.
                            if (!bluetoothGatt.ReadCharacteristic(chr))
                            {
                                WriteDebugLog(bluetoothGatt, "read: characteristic read not started: " + Consts.ClientCharacteristicConfig.ToString());
                                return true;
                            }
                            return false;
                        }
                        else
                        {
                            WriteDebugLog(bluetoothGatt, "read: characteristic not readable: " + Consts.ClientCharacteristicConfig.ToString());
                            return true;
                        }
                    }
                    else
                    {
                        var descriptor = chr.GetDescriptor(descriptorGuid.FromGuid());
                        if (descriptor != null)
                        {
                            // A started read waits for OnDescriptorRead; a refused one is done at once.
                            return !bluetoothGatt.ReadDescriptor(descriptor);
                        }
                        else
                        {
                            WriteDebugLog(bluetoothGatt, "read: descriptor not found: " + descriptorGuid.ToString());
                            return true;
                        }
                    }
                }
                else
                {
                    WriteDebugLog(bluetoothGatt, "read: characteristic not found: " + characteristicGuid.ToString());
                }

                // A missing characteristic is logged and treated as done, so the queue does not
                // stall on it.
                return true;
            }
        }

        /// <summary>
        /// Queues a notification toggle; the descriptor write happens only when Execute reaches it.
        /// </summary>
        public void EnableNotification(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
        {
            var action = ServiceNotifyAction(gattService, characteristicGuid, enable);
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceNotifyAction(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
        {
            return new ServiceNotifyClass(gattService, characteristicGuid, enable);
        }

        private class ServiceNotifyClass : ServiceAction
        {
            private readonly Guid characteristicGuid;
            private readonly bool enable;
            private readonly BluetoothGattService gattService;

            public ServiceNotifyClass(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
            {
                this.gattService = gattService;
                this.characteristicGuid = characteristicGuid;
                this.enable = enable;
            }

            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                BluetoothGattCharacteristic characteristic = gattService.GetCharacteristic(characteristicGuid.FromGuid());

                if (characteristic == null)
                {
                    WriteDebugLog(bluetoothGatt, "Characteristic with Guid " + characteristicGuid.ToString() + " not found");
                    return true;
                }

                // Notifications are switched on at the peer by writing its client characteristic
                // configuration descriptor. Without that descriptor the step is skipped with no
                // log.
                var descriptor = characteristic.GetDescriptor(Consts.ClientCharacteristicConfig.FromGuid());
                if (descriptor == null)
                {
                    return true;
                }

                // Enables local delivery of changes to OnCharacteristicChanged. This call alone
                // does not tell the peer, which is why the descriptor write follows.
                bluetoothGatt.SetCharacteristicNotification(characteristic, enable);

                descriptor.SetValue(enable ? BluetoothGattDescriptor.EnableNotificationValue.ToArray() : BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                // A started write waits for OnDescriptorWrite; a refused write is done at once.
                return !bluetoothGatt.WriteDescriptor(descriptor);
            }
        }

        /// <summary>
        /// Follows the same sequence as EnableNotification, but writes the indication value into
        /// the descriptor when enabling.
        /// </summary>
        public void EnableIndication(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
        {
            var action = ServiceIndicateAction(gattService, characteristicGuid, enable);
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceIndicateAction(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
        {
            return new ServiceIndicateClass(gattService, characteristicGuid, enable);
        }

        private class ServiceIndicateClass : ServiceAction
        {
            private readonly Guid characteristicGuid;
            private readonly bool enable;
            private readonly BluetoothGattService gattService;

            public ServiceIndicateClass(BluetoothGattService gattService, Guid characteristicGuid, bool enable)
            {
                this.gattService = gattService;
                this.characteristicGuid = characteristicGuid;
                this.enable = enable;
            }

            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                BluetoothGattCharacteristic characteristic = gattService.GetCharacteristic(characteristicGuid.FromGuid());

                if (characteristic == null)
                {
                    WriteDebugLog(bluetoothGatt, "Characteristic with Guid " + characteristicGuid.ToString() + " not found");
                    return true;
                }

                var descriptor = characteristic.GetDescriptor(Consts.ClientCharacteristicConfig.FromGuid());
                if (descriptor == null)
                {
                    return true;
                }

                bluetoothGatt.SetCharacteristicNotification(characteristic, enable);

                descriptor.SetValue(enable ? BluetoothGattDescriptor.EnableIndicationValue.ToArray() : BluetoothGattDescriptor.DisableNotificationValue.ToArray());
                // Like the notification case, completion arrives through OnDescriptorWrite.
                return !bluetoothGatt.WriteDescriptor(descriptor);
            }
        }

        /// <summary>
        /// The byte array is stored by reference and copied into the characteristic only when the
        /// action runs, so changes made to it after queuing are what get sent.
        /// </summary>
        public void Write(BluetoothGattService gattService, Guid characteristicGuid, byte[] value)
        {
            var action = ServiceWriteAction(gattService, characteristicGuid, value);
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceWriteAction(BluetoothGattService gattService, Guid characteristicGuid, byte[] value)
        {
            return new ServiceWriteClass(gattService, characteristicGuid, value);
        }

        private class ServiceWriteClass : ServiceAction
        {
            private readonly BluetoothGattService gattService;
            private readonly Guid characteristicGuid;
            private readonly byte[] value;

            public ServiceWriteClass(BluetoothGattService gattService, Guid characteristicGuid, byte[] value)
            {
                this.gattService = gattService;
                this.characteristicGuid = characteristicGuid;
                this.value = value;
            }

            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                BluetoothGattCharacteristic characteristic = gattService.GetCharacteristic(characteristicGuid.FromGuid());

                if (characteristic != null)
                {
                    if (characteristic.SetValue(value))
                    {
                        // A started write waits for OnCharacteristicWrite; a refused one is done
                        // at once.
                        if (!bluetoothGatt.WriteCharacteristic(characteristic))
                        {
                            WriteDebugLog(bluetoothGatt, "write: characteristic write not started: " + Consts.ClientCharacteristicConfig.ToString());
                            return true;
                        }
                        return false;
                    }

                    WriteDebugLog(bluetoothGatt, "write: characteristic SetValue not started: " + Consts.ClientCharacteristicConfig.ToString());
                }
                else
                {
                    WriteDebugLog(bluetoothGatt, "write: characteristic not found: " + characteristicGuid.ToString());
                }

                // Covers both a missing characteristic and a rejected SetValue: the step is done
                // without a callback.
                return true;
            }
        }

        /// <summary>
        /// Queues one RSSI reading; the value reaches the listener through OnReadRemoteRssi.
        /// </summary>
        public void ReadRssi()
        {
            var action = ServiceRssiAction();
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceRssiAction()
        {
            return new ServiceRssiClass();
        }

        private class ServiceRssiClass : ServiceAction
        {
            /// <summary>
            /// A started reading waits for OnReadRemoteRssi, which brings the value to the listener
            /// and moves the queue on; a refused one is done at once.
            /// </summary>
            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                if (bluetoothGatt != null)
                {
                    var res = bluetoothGatt.ReadRemoteRssi();
                    WriteDebugLog(bluetoothGatt, "ReadRemoteRssi: " + res.ToString());
                    return !res;
                }
                else
                {
                    WriteDebugLog(bluetoothGatt, "ReadRemoteRssi error.");
                }

                return true;
            }
        }

        /// <summary>
        /// Queues an MTU request. The granted size is reported through OnMtuChanged and may differ
        /// from the one asked for.
        /// </summary>
        public void ChangeMtu()
        {
            var action = ServiceMtuAction();
            lock (queue) queue.Enqueue(action);
        }

        private ServiceAction ServiceMtuAction()
        {
            return new ServiceMtuClass();
        }

        private class ServiceMtuClass : ServiceAction
        {
            /// <summary>
            /// Asks for an MTU of 509. A started request waits for OnMtuChanged; a refused one is
            /// done at once.
            /// </summary>
            public override bool Execute(BluetoothGatt bluetoothGatt)
            {
                if (bluetoothGatt != null)
                {
                    var res = bluetoothGatt.RequestMtu(509);
                    WriteDebugLog(bluetoothGatt, "RequestMtu: " + res.ToString());
                    return !res;
                }
                else
                {
                    WriteDebugLog(bluetoothGatt, "RequestMtu error.");
                }

                return true;
            }
        }

        /// <summary>
        /// Each completion callback frees the slot before calling Execute. Otherwise Execute would
        /// still see the finished request as pending and start nothing.
        /// </summary>
        public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnDescriptorRead(gatt, descriptor, status);
            currentAction = null;
            Execute(gatt);
        }

        /// <summary>
        /// Ends a queued notification or indication toggle and starts the next queued action.
        /// </summary>
        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnDescriptorWrite(gatt, descriptor, status);
            currentAction = null;
            Execute(gatt);
        }

        /// <summary>
        /// The listener is not told that the write finished; only the queue advances.
        /// </summary>
        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnCharacteristicWrite(gatt, characteristic, status);
            currentAction = null;
            Execute(gatt);
        }

        /// <summary>
        /// Any state other than Disconnected leaves the queue untouched. On Disconnected, queued
        /// actions are dropped and the slot is freed, so a later connection starts with an empty
        /// queue.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] Android.Bluetooth.GattStatus status, [Android.Runtime.GeneratedEnum] ProfileState newState)
        {
            if (newState == ProfileState.Disconnected)
            {
                lock (queue) queue.Clear();
                currentAction = null;
            }
            listener.OnConnectionStateChange(gatt, status, newState);
        }

        /// <summary>
        /// Execute runs before the listener sees the value, so the next request may already be in
        /// flight while the listener handles this one.
        /// </summary>
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);
            currentAction = null;
            Execute(gatt);
            listener.OnCharacteristicRead(gatt, characteristic, status);
        }

        /// <summary>
        /// Unsolicited notifications are not queued requests, so currentAction is left alone.
        /// </summary>
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);
            listener.OnCharacteristicChanged(gatt, characteristic);
        }

        /// <summary>
        /// The reading is forwarded to the listener after the queue has moved on.
        /// </summary>
        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnReadRemoteRssi(gatt, rssi, status);
            currentAction = null;
            Execute(gatt);
            listener.OnReadRemoteRssi(gatt, rssi, status);
        }

        /// <summary>
        /// Service discovery is not run through the queue, so this only forwards the result.
        /// </summary>
        public override void OnServicesDiscovered(BluetoothGatt gatt, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);
            listener.OnServicesDiscovered(gatt, status); 
        }

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, [Android.Runtime.GeneratedEnum] GattStatus status)
        {
            base.OnMtuChanged(gatt, mtu, status);

            // The slot is freed whatever the status, so a rejected MTU change does not stall later
            // actions.
            currentAction = null;
            Execute(gatt);

            // Only the negotiated size is passed on; the status is logged but not forwarded.
            listener.OnMtuChanged(mtu);

            App.Logger.WriteDebugLog(gatt.Device.Address + ": OnMtuChanged: " + status.ToString() + " mtu " + mtu.ToString());
        }
    }
}
