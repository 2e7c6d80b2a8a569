/*
 * Reports the phone's battery charge, charging state and power source. Each property reads
 * Android's sticky battery-changed broadcast afresh and caches nothing between calls. A getter
 * registers a null receiver for that broadcast, which returns the last sticky intent without
 * registering anything, and then reads the intent's extras.
 */
using Android.App;
using Android.Content;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.BatteryClass))]
namespace loadpad.Droid
{
    /// <summary>
    /// Stateless IBattery implementation; every property queries the system again.
    /// </summary>
    class BatteryClass : IBattery
    {
        /// Public Constructor(s)
        public BatteryClass()
        {
        }

        /// Public Implementation Members
        public int RemainingChargePercent
        {
            get
            {
                try
                {
                    using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                    using (var battery = Application.Context.RegisterReceiver(null, filter))
                    {
                        // Level is scaled to a percent and rounded down. For example, level 7 on a
                        // scale of 15 gives 46.66, which floors to 46.
                        var level = battery.GetIntExtra(Android.OS.BatteryManager.ExtraLevel, -1);
                        var scale = battery.GetIntExtra(Android.OS.BatteryManager.ExtraScale, -1);
                        return (int)Math.Floor(level * 100D / scale);
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        public BatteryStatus Status
        {
            get
            {
                try
                {
                    using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                    using (var battery = Application.Context.RegisterReceiver(null, filter))
                    {
                        // The plug type is checked first. An Ac, Usb or Wireless plug always
                        // yields Charging, whatever the status extra says.
                        var status = battery.GetIntExtra(Android.OS.BatteryManager.ExtraStatus, -1);
                        var plugged = battery.GetIntExtra(Android.OS.BatteryManager.ExtraPlugged, -1);

                        var acPlugged = plugged == (int) Android.OS.BatteryPlugged.Ac;
                        var usbPlugged = plugged == (int)Android.OS.BatteryPlugged.Usb;
                        var wirelessPlugged = false;
#pragma warning disable CS0618 // Typ / Element ist veraltet
                        wirelessPlugged = (plugged == (int) Android.OS.BatteryPlugged.Wireless);
#pragma warning restore CS0618 // Typ / Element ist veraltet

                        if (acPlugged || usbPlugged || wirelessPlugged)
                            return BatteryStatus.Charging;

                        // With no matching plug type, the raw status extra (Android's codes 2
                        // charging, 3 discharging, 4 not charging, 5 full) is mapped by this
                        // chain. Any other value, including the -1 default for a missing extra,
                        // gives Unknown.
                        return status == 2
                            ? BatteryStatus.Charging
                            : status == 3
                                ? BatteryStatus.Discharging
                                : status == 5
                                    ? BatteryStatus.Full
                                    : status == 4
                                        ? BatteryStatus.NotCharging
                                        : BatteryStatus.Unknown;
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        public PowerSource PowerSource
        {
            get
            {
                try
                {
                    using (var filter = new IntentFilter(Intent.ActionBatteryChanged))
                    using (var battery = Application.Context.RegisterReceiver(null, filter))
                    {
                        var status = battery.GetIntExtra(Android.OS.BatteryManager.ExtraStatus, -1);
                        var plugged = battery.GetIntExtra(Android.OS.BatteryManager.ExtraPlugged, -1);

                        var acPlugged = plugged == (int) Android.OS.BatteryPlugged.Ac;
                        var usbPlugged = plugged == (int) Android.OS.BatteryPlugged.Usb;
                        var wirelessPlugged = false;
#pragma warning disable CS0618 // Typ / Element ist veraltet
                        wirelessPlugged = (plugged == (int) Android.OS.BatteryPlugged.Wireless);
#pragma warning restore CS0618 // Typ / Element ist veraltet

                        // No Ac, Usb or Wireless plug means running on battery; this includes the
                        // -1 default when the plugged extra is missing.
                        if ((!acPlugged) && (!usbPlugged) && (!wirelessPlugged))
                            return PowerSource.Battery;

                        // Ac is tested before Usb, and Usb before Wireless.
                        return acPlugged
                            ? PowerSource.Ac
                            : usbPlugged
                                ? PowerSource.Usb
                                : wirelessPlugged
                                    ? PowerSource.Wireless
                                    : PowerSource.Other;
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
