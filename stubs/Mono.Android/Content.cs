// Stand-in for Mono.Android's Android.Content, .Content.PM, .Content.Res and Android.Database: contexts, intents, resources, packages.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string BluetoothService = "bluetooth";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";
        public const string SensorService = "sensor";
        public const string VibratorService = "vibrator";
        public const string WindowService = "window";

        private static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        /// <summary>
        /// Every context here shares the one static Resources.System. On Android, a context's
        /// resources are the app's own and differ from Resources.getSystem().
        /// </summary>
        public Resources Resources => Resources.System;

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public AssetManager Assets { get; } = new AssetManager();

        public PackageManager PackageManager { get; } = new PackageManager();

        public string PackageName => "com.example.loadsol";

        // One instance of each system service for the process; the Bluetooth manager comes from stubs/Mono.Android/Bluetooth.
        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        ActivityService => new ActivityManager(),
                        InputMethodService => new Views.InputMethods.InputMethodManager(),
                        NotificationService => new NotificationManager(),
                        SensorService => new Hardware.SensorManager(),
                        VibratorService => new OS.Vibrator(),
                        WindowService => new Views.WindowManager(),
                        BluetoothService => (Java.Lang.Object)Activator.CreateInstance(typeof(Context).Assembly.GetType("Android.Bluetooth.BluetoothManager"), true),
                        _ => null
                    };
                    services[name] = service;
                }
                return service;
            }
        }

        // Only the sticky battery broadcast is served.
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            // The receiver argument is ignored and nothing is registered, so later battery changes
            // never reach it. Android delivers them to a registered receiver.
            if (filter.Action != Intent.ActionBatteryChanged)
            {
                return null;
            }
            var intent = new Intent(Intent.ActionBatteryChanged);
            intent.Ints[OS.BatteryManager.ExtraLevel] = Phone.BatteryPercent;
            intent.Ints[OS.BatteryManager.ExtraScale] = 100;
            intent.Ints[OS.BatteryManager.ExtraStatus] = Phone.Charging ? (Phone.BatteryPercent >= 100 ? 5 : 2) : 3;
            intent.Ints[OS.BatteryManager.ExtraPlugged] = Phone.Charging ? (int)OS.BatteryPlugged.Ac : 0;
            return intent;
        }

        /// <summary>
        /// Always Granted here, whereas Android reports Denied for any permission the app has not
        /// been granted.
        /// </summary>
        public Permission CheckSelfPermission(string permission) => Permission.Granted;

        public void StartActivity(Intent intent) => Phone.StartActivity(intent);

        public void StartService(Intent intent) => Phone.StartService(intent);

        public void StopService(Intent intent) => Phone.StopService(intent.Component);
    }

    public class BroadcastReceiver : Java.Lang.Object
    {
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
        SingleTop = 0x20000000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        public const string ActionEdit = "android.intent.action.EDIT";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        internal Type Component;
        internal ActivityFlags Flags;
        internal readonly Dictionary<string, int> Ints = new Dictionary<string, int>();

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; private set; }

        public Net.Uri Data { get; }

        public OS.Bundle Extras { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            Extras ??= new OS.Bundle();
            Extras.PutBoolean(name, value);
            return this;
        }

        /// <summary>
        /// Reads only the Ints set by RegisterReceiver, not the Extras bundle that PutExtra fills.
        /// Android's getIntExtra reads the one extras bundle that putExtra writes.
        /// </summary>
        public int GetIntExtra(string name, int defaultValue) => Ints.TryGetValue(name, out var v) ? v : defaultValue;
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string Action;

        public IntentFilter(string action)
        {
            Action = action;
        }
    }

    public interface IDialogInterface
    {
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    // content: URIs name files below the data folder by their path.
    public class ContentResolver : Java.Lang.Object
    {
        public Database.ICursor Query(Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var file = Path.Combine(Phone.DataFolder, uri.Path.TrimStart('/'));
            if (!File.Exists(file))
            {
                return null;
            }
            return new Database.Cursor(Array.ConvertAll(projection, c => c == "_data" ? file : c == "_display_name" ? Path.GetFileName(file) : null));
        }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();

        string GetString(int column);

        void Close();
    }

    internal class Cursor : Java.Lang.Object, ICursor
    {
        private readonly string[] row;

        public Cursor(string[] row)
        {
            this.row = row;
        }

        public bool MoveToFirst() => true;

        public string GetString(int column) => row[column];

        public void Close()
        {
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Navigation = 64,
        Orientation = 128,
        UiMode = 512,
        ScreenSize = 1024,
        LayoutDirection = 8192
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// Ignores packageName and flags and always reports version 1.0, code 1. Android returns
        /// the installed package's own version and throws NameNotFoundException for an unknown
        /// package.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo();
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName => "1.0";

        public int VersionCode => 1;

        public long LongVersionCode => 1;
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Portrait = 1,
        Landscape = 2
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();

        public Configuration Configuration { get; } = new Configuration();

        public Util.DisplayMetrics DisplayMetrics => new Util.DisplayMetrics();

        public string GetString(int id) => Phone.ResourceName(id);
    }

    // Assets are the files in the Assets folder beside the program.
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(file))
            {
                throw new Java.IO.IOException(fileName);
            }
            return File.OpenRead(file);
        }
    }
}
