// Stand-in for Mono.Android's Android.Widget, .Media, .Util, .Views, .Net, .Provider, Android.Manifest, .Hardware, .Graphics, AndroidX.Core and Android.Gms types the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.StandIn;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private string text;

        /// <summary>
        /// The context and the duration are ignored here, so a Long toast logs the same as a Short
        /// one, while on Android Long keeps the toast on screen longer.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };

        /// <summary>
        /// Nothing appears on screen, unlike Android; the text only goes to the screen log as a
        /// "toast:" line.
        /// </summary>
        public void Show() => Phone.Log("toast: " + text);
    }
}

namespace Android.Media
{
    // Loading a sample takes a moment, as on a phone: Play returns 0 and is silent until it is loaded.
    public class SoundPool : Java.Lang.Object
    {
        private readonly List<int> resources = new List<int>();
        private readonly HashSet<int> loaded = new HashSet<int>();

        public int Load(Context context, int resId, int priority)
        {
            int soundId;
            lock (loaded)
            {
                resources.Add(resId);
                soundId = resources.Count;
            }
            Task.Delay(50).ContinueWith(t =>
            {
                lock (loaded)
                {
                    loaded.Add(soundId);
                }
            });
            return soundId;
        }

        public int Play(int soundId, float leftVolume, float rightVolume, int priority, int loop, float rate)
        {
            lock (loaded)
            {
                if (!loaded.Contains(soundId))
                {
                    return 0;
                }
            }
            // No audio plays and the volumes, priority, loop count and rate are all ignored,
            // unlike Android's SoundPool; only a "sound:" line with the resource name is logged.
            Phone.Log("sound: " + Phone.ResourceName(resources[soundId - 1]));
            return soundId;
        }

        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// The limit is ignored here, while Android's SoundPool caps how many streams play at
            /// once at maxStreams.
            /// </summary>
            public Builder SetMaxStreams(int maxStreams) => this;

            public SoundPool Build() => new SoundPool();
        }
    }

    public class MediaPlayer : Java.Lang.Object
    {
        /// <summary>
        /// Reset and Release are empty here, while on Android Reset returns the player to its idle
        /// state and Release frees its resources.
        /// </summary>
        public void Reset()
        {
        }

        public void Release()
        {
        }

        public interface IOnCompletionListener
        {
            void OnCompletion(MediaPlayer mp);
        }
    }

    // There is no media store here: a scan only reports back.
    public static class MediaScannerConnection
    {
        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            if (callback != null)
            {
                Task.Run(() => Array.ForEach(paths, p => callback.OnScanCompleted(p, File.Exists(p) ? Net.Uri.Parse("file://" + p) : null)));
            }
        }

        public interface IOnScanCompletedListener
        {
            void OnScanCompleted(string path, Net.Uri uri);
        }
    }
}

namespace Android.Util
{
    // A fixed phone screen: 1080 x 2340 pixels at 440 dpi.
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 2340;
        public float Density { get; set; } = 2.75f;
        public int DensityDpi { get; set; } = 440;
    }

    // Log lines go to logcat.txt in the data folder.
    public static class Log
    {
        private static readonly object fileLock = new object();

        public static int Debug(string tag, string msg)
        {
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(Phone.DataFolder, "logcat.txt"), $"{DateTime.Now:HH:mm:ss.fff} D {tag}: {msg}\n");
            }
            // Returns 0, unlike Android's Log.d, which returns the number of bytes written.
            return 0;
        }
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Util.DisplayMetrics outMetrics)
        {
            var m = new Util.DisplayMetrics();
            outMetrics.WidthPixels = m.WidthPixels;
            outMetrics.HeightPixels = m.HeightPixels;
            outMetrics.Density = m.Density;
            outMetrics.DensityDpi = m.DensityDpi;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags
    {
        Forced = 2
    }

    public enum HideSoftInputFlags
    {
        None = 0
    }

    public class InputMethodManager : Java.Lang.Object
    {
        private bool shown;

        /// <summary>
        /// Both flags are ignored and each call just flips the shown state and logs it, while
        /// Android applies the flags when it shows or hides the keyboard.
        /// </summary>
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
        {
            shown = !shown;
            Phone.Log(shown ? "keyboard: shown" : "keyboard: hidden");
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string s;

        private Uri(string s)
        {
            this.s = s;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public string Scheme
        {
            get
            {
                int i = s.IndexOf(':');
                int j = s.IndexOf('/');
                return i > 0 && (j < 0 || j > i) ? s.Substring(0, i) : null;
            }
        }

        // The decoded path of a hierarchical URI; null for an opaque one such as mailto:a@b.
        public string Path
        {
            get
            {
                var rest = Scheme == null ? s : s.Substring(Scheme.Length + 1);
                int end = rest.IndexOfAny(new[] { '?', '#' });
                rest = end < 0 ? rest : rest.Substring(0, end);
                if (rest.StartsWith("//"))
                {
                    int slash = rest.IndexOf('/', 2);
                    rest = slash < 0 ? "" : rest.Substring(slash);
                }
                return Scheme != null && !rest.StartsWith("/") && rest.Length > 0 ? null : System.Uri.UnescapeDataString(rest);
            }
        }

        public override string ToString() => s;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string BluetoothPrivileged = "android.permission.BLUETOOTH_PRIVILEGED";
            public const string GetAccounts = "android.permission.GET_ACCOUNTS";
            public const string Internet = "android.permission.INTERNET";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string UseCredentials = "android.permission.USE_CREDENTIALS";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Hardware
{
    public enum SensorType
    {
        Accelerometer = 1
    }

    public enum SensorDelay
    {
        Game = 1
    }

    public enum SensorStatus
    {
    }

    public class Sensor : Java.Lang.Object
    {
    }

    public class SensorEvent : Java.Lang.Object
    {
        public long Timestamp { get; set; }

        public IList<float> Values { get; internal set; }
    }

    public interface ISensorEventListener
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);

        void OnSensorChanged(SensorEvent e);
    }

    // The accelerometer of a phone lying still: (0, 0, 9.81) every 20 ms (SensorDelay.Game) on a sensor thread.
    public class SensorManager : Java.Lang.Object
    {
        private readonly Dictionary<ISensorEventListener, CancellationTokenSource> listeners = new Dictionary<ISensorEventListener, CancellationTokenSource>();
        private readonly Sensor accelerometer = new Sensor();

        public Sensor GetDefaultSensor(SensorType type) => accelerometer;

        /// <summary>
        /// The sensor and the delay are ignored: every listener gets the same fixed reading on the
        /// same cadence, whereas Android sets the rate from the delay and delivers the registered
        /// sensor's own data.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay delay)
        {
            var stop = new CancellationTokenSource();
            lock (listeners)
            {
                if (listeners.ContainsKey(listener))
                {
                    return true;
                }
                listeners[listener] = stop;
            }
            new Thread(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        listener.OnSensorChanged(new SensorEvent
                        {
                            Timestamp = System.Diagnostics.Stopwatch.GetTimestamp() * (1000000000 / System.Diagnostics.Stopwatch.Frequency),
                            Values = new[] { 0f, 0f, 9.81f }
                        });
                    }
                    catch (Exception e)
                    {
                        Phone.Crash(e);
                    }
                    stop.Token.WaitHandle.WaitOne(20);
                }
            }) { IsBackground = true, Name = "sensor" }.Start();
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (listeners)
            {
                if (listeners.Remove(listener, out var stop))
                {
                    stop.Cancel();
                }
            }
        }
    }
}

namespace Android.Graphics
{
    public class Canvas : Java.Lang.Object
    {
    }

    public class RectF : Java.Lang.Object
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }
    }

    public struct Color
    {
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public Color(int argb)
        {
            A = (byte)(argb >> 24);
            R = (byte)(argb >> 16);
            G = (byte)(argb >> 8);
            B = (byte)argb;
        }

        public static Color Argb(int alpha, int red, int green, int blue) => new Color(alpha << 24 | red << 16 | green << 8 | blue);

        public static Color Aquamarine => new Color(unchecked((int)0xFF7FFFD4));
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color Transparent => new Color(0);
        public static Color WhiteSmoke => new Color(unchecked((int)0xFFF5F5F5));
    }

    public enum TypefaceStyle
    {
        Bold = 1
    }

    public class Typeface : Java.Lang.Object
    {
        /// <summary>
        /// The style is ignored and a new plain Typeface comes back, unlike Android, which returns
        /// the default typeface in the style asked for.
        /// </summary>
        public static Typeface DefaultFromStyle(TypefaceStyle style) => new Typeface();
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat
    {
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
            activity.RequestPermissions(permissions, requestCode);

        public interface IOnRequestPermissionsResultCallback
        {
            void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults);
        }
    }
}

namespace Android.Gms.Common.Apis
{
    public interface IResultCallback
    {
        void OnResult(Java.Lang.Object result);
    }

    public class Statuses : Java.Lang.Object
    {
    }
}
