// Stand-in for Xamarin.Forms.Platform.Android's Forms class and platform services, run on the Android main looper; no drawing.
// Hook for other stand-ins: Forms.SendViewInitialized(view, nativeView) raises Forms.ViewInitialized for a native view they made.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        private static bool subscribed;

        public static event EventHandler<ViewInitializedEventArgs> ViewInitialized;

        public static void SetFlags(params string[] flags) => Device.SetFlags(flags);

        public static void Init(global::Android.App.Activity activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices(activity);
            // Always the phone idiom, where Xamarin.Forms picks tablet or phone from the screen's
            // size.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, PropertiesDeserializer>();
            if (!subscribed)
            {
                subscribed = true;
                Alerts.Subscribe();
            }
        }

        public static void SendViewInitialized(VisualElement view, global::Android.Views.View nativeView) =>
            ViewInitialized?.Invoke(view, new ViewInitializedEventArgs { View = view, NativeView = nativeView });
    }

    public class ViewInitializedEventArgs : EventArgs
    {
        public VisualElement View { get; internal set; }

        public global::Android.Views.View NativeView { get; internal set; }
    }

    // [assembly: ExportRenderer(typeof(PageType), typeof(RendererType))]
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Element = handler;
            Renderer = target;
        }

        internal Type Element { get; }

        internal Type Renderer { get; }
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties, kept as text values in a file in the app's data folder.
    internal class PropertiesDeserializer : IDeserializer
    {
        private static string File => Path.Combine(global::Android.StandIn.Phone.DataFolder, "properties.json");

        public Task<System.Collections.Generic.IDictionary<string, object>> DeserializePropertiesAsync()
        {
            var values = System.IO.File.Exists(File)
                ? System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(System.IO.File.ReadAllText(File))
                : new System.Collections.Generic.Dictionary<string, string>();
            var properties = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var pair in values)
            {
                properties[pair.Key] = pair.Value;
            }
            return Task.FromResult<System.Collections.Generic.IDictionary<string, object>>(properties);
        }

        public Task SerializePropertiesAsync(System.Collections.Generic.IDictionary<string, object> properties)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var pair in properties)
            {
                // Each value is stored through ToString, so it comes back as a string (an int 5
                // returns as "5"). Xamarin.Forms keeps each value's type.
                values[pair.Key] = pair.Value?.ToString();
            }
            System.IO.File.WriteAllText(File, System.Text.Json.JsonSerializer.Serialize(values));
            return Task.CompletedTask;
        }
    }

    internal class AndroidPlatformServices : IPlatformServices
    {
        private readonly global::Android.App.Activity activity;
        private readonly Handler handler = new Handler(Looper.MainLooper);

        public AndroidPlatformServices(global::Android.App.Activity activity)
        {
            this.activity = activity;
        }

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light, where Xamarin.Forms follows the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => handler.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            long ms = (long)interval.TotalMilliseconds;
            void Tick()
            {
                if (callback())
                {
                    handler.PostDelayed(Tick, ms);
                }
            }
            handler.PostDelayed(Tick, ms);
        }

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        // Text sizes in sp, as on a phone.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 20,
            NamedSize.Header => 24,
            NamedSize.Title => 20,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14
        };

        /// <summary>
        /// Gives Color.Default for every name, where Xamarin.Forms looks the name up among
        /// Android's system colors.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        // Nothing in the app loads images from a URI.
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Throws where Xamarin.Forms gives isolated storage in the app's folder.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => activity.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));

        public void QuitApplication() => activity.Finish();

        // Nothing is drawn, so native views take no room.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    // Animation frames every 16 ms on the main looper while the ticker is on.
    internal class LooperTicker : Ticker
    {
        private int run;

        protected override void EnableTimer()
        {
            int mine = ++run;
            var handler = new Handler(Looper.MainLooper);
            void Tick()
            {
                if (run == mine)
                {
                    SendSignals();
                    handler.PostDelayed(Tick, 16);
                }
            }
            handler.PostDelayed(Tick, 16);
        }

        protected override void DisableTimer() => run++;
    }
}
