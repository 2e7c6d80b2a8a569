// Stand-in for the Android system around the app: main thread, activity and service manager, screen log and phone state.
// Hooks for the launcher and tests (static members of Android.StandIn.Phone):
//   Start()                               starts the main thread; data folder from AppContext.GetData("loadpad.DataFolder")
//   Invoke(Action), Invoke(Func<Task>)    runs on the main thread and waits (call it from another thread)
//   StartActivity(Intent)                 explicit: new Intent(ctx, typeof(A)); implicit: new Intent(Intent.ActionView, uri)
//   Activities, Top                       running activities, the top one last (read them on the main thread)
//   Pause(), Resume(), Back()             the app goes to the background and back; the back button
//   ScreenLog, Logged                     screen lines: "toast: ..", "sound: ..", "vibrate: N ms", "notification: ..", "crash: .."
//   BatteryPercent, Charging              the phone's battery
//   ResourceNames                         resource id -> name (sounds) or text (strings); unknown ids show as numbers
//   OtherApp                              takes intents that no activity of the app takes (browser, settings); else "open: .."
//   Exit                                  what killing the own process does (default Environment.Exit(0))
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.StandIn
{
    public static class Phone
    {
        private const int Resumed = 1, Paused = 2, Stopped = 3;
        private static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        private static readonly object startLock = new object();
        private static string dataFolder;
        private static int startId;

        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly List<string> ScreenLog = new List<string>();
        public static readonly Dictionary<int, string> ResourceNames = new Dictionary<int, string>();

        public static event Action<string> Logged;

        public static Activity Top => Activities.Count > 0 ? Activities[Activities.Count - 1] : null;

        public static int BatteryPercent { get; set; } = 80;

        public static bool Charging { get; set; }

        public static Action<Intent> OtherApp { get; set; }

        public static Action Exit { get; set; } = () => System.Environment.Exit(0);

        public static string DataFolder
        {
            get
            {
                Start();
                return dataFolder;
            }
        }

        public static void Start()
        {
            lock (startLock)
            {
                if (dataFolder != null)
                {
                    return;
                }
                dataFolder = AppContext.GetData("loadpad.DataFolder") as string ?? Path.Combine(Path.GetTempPath(), "loadpad-data");
                Directory.CreateDirectory(dataFolder);
                Looper.StartMain();
            }
        }

        public static void Invoke(Action action) => Invoke(() =>
        {
            action();
            return Task.CompletedTask;
        });

        public static void Invoke(Func<Task> func)
        {
            var done = new TaskCompletionSource();
            Post(async () =>
            {
                try
                {
                    await func();
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        public static void Log(string line)
        {
            lock (ScreenLog)
            {
                ScreenLog.Add(line);
            }
            Logged?.Invoke(line);
        }

        public static void Pause() => Invoke(() =>
        {
            if (Top != null)
            {
                Stop(Top, true);
            }
        });

        public static void Resume() => Invoke(() =>
        {
            if (Top != null)
            {
                Front(Top);
            }
        });

        public static void Back() => Invoke(() => Top?.OnBackPressed());

        public static void StartActivity(Intent intent) => Post(() => Launch(intent));

        internal static bool OnMainThread => Thread.CurrentThread == Looper.MainLooper.Thread;

        internal static void Post(Action action) => Looper.MainLooper.Post(action, 0);

        internal static void Crash(Exception e) => Log("crash: " + e);

        internal static string ResourceName(int id) => ResourceNames.TryGetValue(id, out var name) ? name : id.ToString();

        private static void Launch(Intent intent)
        {
            var type = intent.Component ?? Resolve(intent);
            if (type == null)
            {
                if (OtherApp != null)
                {
                    OtherApp(intent);
                }
                else
                {
                    Log("open: " + (intent.Data?.ToString() ?? intent.Action));
                }
                return;
            }

            var top = Top;
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            // All activities share one stack and task flags are ignored, so SingleInstance acts
            // like SingleTop here, while Android gives a SingleInstance activity a task of its
            // own.
            bool reuse = mode != LaunchMode.Multiple || (intent.Flags & ActivityFlags.SingleTop) != 0;
            var existing = mode == LaunchMode.SingleTask || (intent.Flags & ActivityFlags.ClearTop) != 0
                ? Activities.FindLast(a => a.GetType() == type)
                : reuse && top?.GetType() == type ? top : null;
            if (existing != null)
            {
                while (Top != existing)
                {
                    Destroy(Top);
                }
                if (reuse)
                {
                    Pause(existing);
                    existing.OnNewIntent(intent);
                    Front(existing);
                    return;
                }
                Destroy(existing);
                top = Top;
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            if (top != null)
            {
                Pause(top);
            }
            Activities.Add(activity);
            // OnCreate always gets a null bundle because no activity is ever recreated from saved
            // state here, as Android does after a configuration change or the loss of the process.
            activity.OnCreate(null);
            if (activity.Finishing)
            {
                return;
            }
            activity.OnStart();
            activity.State = Resumed;
            activity.OnResume();
            if (top != null)
            {
                Stop(top, true);
            }
        }

        // The activity with an [IntentFilter] for the intent's action and its data scheme.
        private static Type Resolve(Intent intent)
        {
            var scheme = intent.Data?.Scheme;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!Array.Exists(asm.GetReferencedAssemblies(), n => n.Name == "Mono.Android"))
                {
                    continue;
                }
                foreach (var t in asm.GetTypes())
                {
                    foreach (var f in t.GetCustomAttributes<IntentFilterAttribute>())
                    {
                        // Categories are not checked here, while Android's implicit startActivity
                        // matches only filters that list the DEFAULT category.
                        if (typeof(Activity).IsAssignableFrom(t) && Array.IndexOf(f.Actions, intent.Action) >= 0
                            && Array.IndexOf(f.DataSchemes ?? new[] { f.DataScheme }, scheme) >= 0)
                        {
                            return t;
                        }
                    }
                }
            }
            return null;
        }

        internal static void Finish(Activity activity)
        {
            activity.Finishing = true;
            Post(() =>
            {
                if (!Activities.Contains(activity))
                {
                    return;
                }
                bool wasTop = activity == Top;
                Pause(activity);
                Activities.Remove(activity);
                if (wasTop && Top != null)
                {
                    Front(Top);
                }
                Destroy(activity);
            });
        }

        private static void Pause(Activity a)
        {
            if (a.State == Resumed)
            {
                a.State = Paused;
                a.OnPause();
            }
        }

        private static void Stop(Activity a, bool saveState)
        {
            Pause(a);
            if (a.State == Paused)
            {
                a.State = Stopped;
                if (saveState)
                {
                    // The state is saved before OnStop here, while from Android 9 on (SdkInt here
                    // reports Android 11) onSaveInstanceState is called after onStop.
                    a.OnSaveInstanceState(new Bundle());
                }
                a.OnStop();
            }
        }

        private static void Front(Activity a)
        {
            if (a.State == Stopped)
            {
                a.OnRestart();
                a.OnStart();
            }
            if (a.State != Resumed)
            {
                a.State = Resumed;
                a.OnResume();
            }
        }

        private static void Destroy(Activity a)
        {
            Stop(a, false);
            Activities.Remove(a);
            a.OnDestroy();
        }

        internal static void StartService(Intent intent) => Post(() =>
        {
            if (!services.TryGetValue(intent.Component, out var service))
            {
                service = (Service)Activator.CreateInstance(intent.Component);
                services[intent.Component] = service;
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++startId);
        });

        // The app's process ends: its running services end with it.
        public static void StopServices() => services.Keys.ToList().ForEach(StopService);

        internal static void StopService(Type type) => Post(() =>
        {
            if (services.Remove(type, out var service))
            {
                service.OnDestroy();
            }
        });
    }
}
