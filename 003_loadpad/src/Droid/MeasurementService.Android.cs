/*
 * Runs as a foreground Android service that records one measurement session: BLE force data from
 * each device and, if the setting allows, phone accelerometer data, both written through
 * DataSerializeClass. OnCreate subscribes to MessagingCenter messages and then announces that the
 * service is ready. The "devices" message must deliver the device list before the start action
 * arrives, because OnStartCommand walks Devices to seed a per-device counter for every device
 * name. SerializeForce later writes only the samples added since its last call for that device.
 * OnDestroy unregisters device callbacks and the sensor listener, closes files and removes the
 * notification.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Hardware;
using Android.Runtime;
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Acceleration;
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Log = Android.Util.Log;
using String = Java.Lang.String;

namespace loadpad.Droid
{
    [Service]
    public class MeasurementService : Service, ICallback, ISensorEventListener, IMeasurer
    {
        #region Fields
        /// <summary>
        /// Millisecond offset added to every converted sensor timestamp; the first-event setup in
        /// OnSensorChanged also runs only while this is zero.
        /// </summary>
        private readonly long myTimeReference;

        /// <summary>
        /// Static, so sensor events are handled one at a time across every instance of the service.
        /// </summary>
        private static readonly object syncLock = new object();
        /// <summary>
        /// Guards every call into serializeObject made from SerializeForce.
        /// </summary>
        private static readonly object serializeLock = new object();

        private SensorManager _sensorManager;
        /// <summary>
        /// Write position inside accBuffer; SerializeAcc advances it by reference.
        /// </summary>
        private int accBufferSelector;
        private byte[] accBuffer = new byte[960];
        /// <summary>
        /// Last timestamp AccelerationClass held when the first sensor event arrived; it is
        /// subtracted from each later event.
        /// </summary>
        private long deltaAccel;
        /// <summary>
        /// Set in OnDestroy; OnCreate does nothing on an instance that has it set.
        /// </summary>
        private bool isTerminated;

        /// <summary>
        /// Per device name, how many entries of that device's data list have already been
        /// serialized.
        /// </summary>
        private Dictionary<string, int> measurementCount;
        /// <summary>
        /// Raw timestamp of the first accelerometer event, or 0 until one arrives. It is reset in
        /// OnDestroy so the next session sets a new base.
        /// </summary>
        private long sensorTimeReference;
        private DataSerializeClass serializeObject;
        private NotificationManager manager;
        #endregion

        #region =========================================== Properties ==========================================

        public ObservableCollection<IBleDevice> Devices { get; set; }
        public bool IsMeasurementStarted { get; set; }
        public bool IsReconnectNeeded { get; set; } = true;

        private NotificationManager Manager
        {
            get
            {
                return manager ?? (manager = (NotificationManager)GetSystemService(NotificationService));
            }
        }
        #endregion


        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
        {
        }

        public void OnSensorChanged(SensorEvent e)
        {
            lock (syncLock)
            {
                // Events are dropped while the producer does not accept acceleration, so the time
                // base is only set once recording of acceleration is possible.
                if (!MeasurementDataProducer.CanAddAcceleration())
                    return;

                if (sensorTimeReference == 0 && myTimeReference == 0)
                {
                    deltaAccel = AccelerationClass.GetLastTimeStamp();
                    sensorTimeReference = e.Timestamp;
                }

                // Sensor timestamps are in nanoseconds; subtracting the base and dividing by
                // 1,000,000 gives rounded milliseconds. For example, with base 5,000,000,000,
                // deltaAccel 0 and myTimeReference 0, an event at 5,020,000,000 becomes 20. The
                // result must fit in an int, or Convert.ToInt32 throws OverflowException.
                e.Timestamp = Convert.ToInt32(myTimeReference + Math.Round((e.Timestamp - sensorTimeReference - deltaAccel) / 1000000.0));

                // The serialized copy holds the readings divided by 10 and the time in seconds (20
                // ms becomes 0.02). AccelerationClass below receives the undivided readings.
                serializeObject.SerializeAcc(e.Values[0] / 10,
                    e.Values[1] / 10,
                    e.Values[2] / 10,
                    e.Timestamp / 1000f, ref accBuffer, ref accBufferSelector);
                // Once the write position passes 944, fewer than 16 of the 960 bytes remain, so a
                // new zeroed buffer is started at position 0.
                if (accBufferSelector > 944)
                {
                    accBufferSelector = 0;
                    accBuffer = null;
                    accBuffer = new byte[960];
                }

                AccelerationClass.AddAndroidValues(e.Values[0], e.Values[1], e.Values[2], e.Timestamp / 1000.0);
            }
        }
        public override void OnCreate()
        {
            base.OnCreate();
            if (isTerminated)
                return;

            measurementCount = new Dictionary<string, int>();
            serializeObject = new loadpad.Classes.DataSerializeClass();

            _sensorManager = (SensorManager)GetSystemService(SensorService);
            App.Logger.WriteDebugLog("OnCreate: the service is initializing.");

            SubscribeForData();

            // Raises the priority of the thread running OnCreate, which is the service's main
            // thread.
            Process.SetThreadPriority(ThreadPriority.UrgentAudio);

            try
            {
                if (!isTerminated)
                {
                    // Readiness is announced only after the subscriptions above exist, so a reply
                    // sending "devices" is not missed. A TargetInvocationException is logged by
                    // its inner exception.
                    MessagingCenter.Send<Service>(this, "dataReady");
                    MessagingCenter.Send(this as object, "ServiceIsReady");
                }
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                App.Logger.WriteDebugLog("OnCreate service TargetInvocationException: ", tie.InnerException);
                Utilities.TrackError(tie.InnerException);
            }
            catch(Exception e)
            {
                App.Logger.WriteDebugLog("OnCreate service Exception: ", e);
                Utilities.TrackError(e);
            }
        }

        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.OnTaskRemoved(rootIntent);
            // Stops the service when the app's task is removed from the recent-apps list, which
            // leads to OnDestroy.
            StopSelf();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            base.OnStartCommand(intent, flags, startId);

            // A sticky restart by the system delivers a null intent; that case and an intent
            // without an action only keep the service alive.
            if (intent?.Action == null)
            {
                return StartCommandResult.Sticky;
            }

            if (intent.Action.Equals(AndroidConstants.ActionStartService))
            {
                // A repeated start action is ignored, so the notification, the counters and the
                // listener are set up once.
                if (IsMeasurementStarted)
                {
                    App.Logger.WriteDebugLog("OnStartCommand: The service is already running.");
                }
                else
                {
                    RegisterForegroundService();
                    IsMeasurementStarted = true;
                    for (int i = 0; i < Devices.Count; i++)
                    {
                        // Dictionary.Add throws if two devices share a DeviceName; Devices must
                        // already be set by the "devices" message.
                        measurementCount.Add(Devices[i].DeviceName, 0);
                    }
                    serializeObject?.CreateDirectoryForFile();

                    // Registration depends on the same setting that OnDestroy checks before
                    // unregistering.
                    if (LibGlobalSettings.Settings.Acceleration)
                        _sensorManager?.RegisterListener(this,
                            _sensorManager.GetDefaultSensor(SensorType.Accelerometer),
                            SensorDelay.Game);
                    App.Logger.WriteDebugLog("OnStartCommand: The service is starting.");
                }
            }
            else if (intent.Action.Equals(AndroidConstants.ActionStopService))
            {
                IsMeasurementStarted = false;

                // In order to STOP the service, we must "Unregister" the notification event
                StopForeground(true);
                StopSelf();

                App.Logger.WriteDebugLog("OnStartCommand: The service is stopping.");
            }
            // Sticky asks the system to recreate the service if it is killed; the recreated
            // service receives a null intent.
            return StartCommandResult.Sticky;
        }

        private void SubscribeForData()
        {
            // Each handler below unsubscribes itself first, so it runs at most once per
            // subscription.
            MessagingCenter.Subscribe<ObservableCollection<IBleDevice>>(this, "devices", 
                devices =>
            {
                MessagingCenter.Unsubscribe<ObservableCollection<IBleDevice>>(this, "devices");
                Devices = devices;
                foreach (var device in Devices)
                {
                    // Each device gets this service as its callback target, which routes its
                    // events to the ICallback methods below.
                    device.PrepareToMeasurement(this);
                }
                serializeObject.Devices = Devices;
            });
            MessagingCenter.Subscribe<MainPageSecondTry>(this, "TakeHeader", async sender =>
            {
                MessagingCenter.Unsubscribe<MainPageSecondTry>(this, "TakeHeader");
                // Headers are written before the motion section; the awaits keep that order.
                await serializeObject?.SerializeHeadersToFile();
                await serializeObject?.SerializeAddMotionToFile();
            });
            MessagingCenter.Subscribe<MainActivity>(this,"HardStop",sender =>
            {
                MessagingCenter.Unsubscribe<MainActivity>(this,"HardStop");
                // Ends the whole process at once; OnDestroy is not run.
                Process.KillProcess(Process.MyPid());
            });
        }

        public override IBinder OnBind(Intent intent)
        {
            // Binding is not supported; the service is controlled only through start intents.
            return null;
        }

        public override void OnDestroy()
        {
            // Set first, so an OnCreate on this instance afterwards returns early.
            isTerminated = true;
            if (Devices != null)
            {
                foreach (var device in Devices)
                {
                    device.UnregisterCallback(this);
                    device.SynchForTimer = SYNCTimer.TimerDisabled;
                }
            }
            IsMeasurementStarted = false;
            if (LibGlobalSettings.Settings.Acceleration)
                _sensorManager?.UnregisterListener(this);
            serializeObject?.CloseFiles();
            sensorTimeReference = 0;
            App.Logger.WriteDebugLog("OnDestroy: The started service is shutting down.");
            // StopForeground(true) already removes the notification on the stop path; this also
            // clears it on other ways of shutting down.
            Manager?.Cancel(AndroidConstants.ServiceRunningNotificationId);

            base.OnDestroy();
        }

        private void RegisterForegroundService()
        {
            // Java string used as the channel's visible name; it is disposed after the
            // notification is built.
            using (var channelId = new String("ANDROID CHANNEL"))
            {
                try
                {
                    using (var builder = new Notification.Builder(this)
                            .SetContentTitle(Consts.ProgramCaption)
                            .SetContentText(Resources.GetString(Resource.String.notification))
                            .SetSmallIcon(Resource.Drawable.noti)
                            .SetContentIntent(BuildIntentToShowMainActivity())
                            .SetOngoing(true)
                            .SetPriority((int)NotificationImportance.Max))
                    {
                        // Notification channels exist only on Android 8.0 (API 26) and later. The
                        // builder gets the channel's id there.
                        if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
                        {
                            // On Android 8.0 and later the channel's Low importance applies, while
                            // the builder's Max priority only affects older versions.
                            var notificationChannel = new NotificationChannel("com.example.loadsol.ANDROID", channelId, NotificationImportance.Low);
                            notificationChannel.EnableVibration(false);
                            notificationChannel.EnableLights(true);
                            Manager?.CreateNotificationChannel(notificationChannel);
                            builder.SetChannelId("com.example.loadsol.ANDROID");
                        }

                        // Promotes the service to the foreground with the shared notification id
                        // that OnDestroy cancels.
                        StartForeground(AndroidConstants.ServiceRunningNotificationId, builder.Build());
                    }
                }
                catch (Exception e)
                {
                    App.Logger.WriteDebugLog("Exception in RegisterForegroundService");
                    Utilities.TrackError(e);
                }
            }
        }



        /// <summary>
        /// Tapping the notification opens MainActivity with the stop action and ServiceStartedKey
        /// set to true. SingleTop reuses an instance already on top. UpdateCurrent replaces the
        /// extras of an existing pending intent that uses request code 0.
        /// </summary>
        private PendingIntent BuildIntentToShowMainActivity()
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.SetAction(AndroidConstants.ActionStopService);
            intent.SetFlags(ActivityFlags.SingleTop);
            intent.PutExtra(AndroidConstants.ServiceStartedKey, true);
            return PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent);
        }

        /// <summary>
        /// Serializes only the new part of a device's data list. The range runs from the stored
        /// count up to the count read at the start of this call, so entries added meanwhile wait
        /// for the next call. For example, with a stored count of 100, 130 entries and SensorCount
        /// 8, it reserves 30 × 9 × 4 = 1080 bytes. The indexer throws KeyNotFoundException for a
        /// device that was not seeded at start.
        /// </summary>
        public void SerializeForce(IBleDevice device)
        {
            if (device == null)
                return;

            var nameKey = device.DeviceName;
            var dataList = FileListClass.FLC.GetDataList(nameKey);
            if (dataList == null)
                return;
            int serializedCount = 0;
            int selector = 0;
            byte[] data;
            var Count = dataList.Count;
            if (Count > measurementCount[nameKey])
            {
                data = new byte[(Count - measurementCount[nameKey]) * (device.SensorCount + 1) * 4];
                for (int i = measurementCount[nameKey]; i < Count; i++)
                {
                    // The lock is taken per sample, so other calls can interleave between samples.
                    lock(serializeLock)
                    { 
                        serializeObject.SerializeForce(device, dataList[i], ref data, ref selector);
                    }
                    serializedCount++;
                }
                // The counter advances before the file write, so these samples are not serialized
                // again by the next call.
                measurementCount[nameKey] = Count;
                if (data == null)
                    return;
                lock(serializeLock)
                {
                    serializeObject.SerializeForceToFile(data, 0, selector, device);
                }
            }
        }

        #region ======================================= ICallback implementing ======================================

        public void OnConnecting(IBleDevice device)
        {
        }


        public void OnConnected(IBleDevice device)
        {
            // Connection handling is left to the device itself, with this service passed in as the
            // measurer.
            device.DoConnected(this);
        }


        public void OnConnectFailed(IBleDevice device, string msg)
        {
        }


        public void OnDisconnected(IBleDevice device)
        {
            device.DoDisconnected(this);
        }

        public void OnDeviceInfoAvailable()
        {
        }

        public void OnForceData(IBleDevice device, IRawMeasurementData data)
        {
            device.DoForceData(this, data);
        }

        public void OnBatteryLow(IBleDevice device)
        {
            // Sets a static flag that the producer exposes; it is not cleared here.
            MeasurementDataProducer.IsLowBattery = true;
        }
        #endregion

    }
}
