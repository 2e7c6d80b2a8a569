// Stand-in for Mono.Android's Android.App: activities, services, the application context, notifications and their attributes.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        internal int State;
        internal bool Finishing;

        public Intent Intent { get; set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnRestart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        /// <summary>
        /// Every permission comes back granted, with no dialog shown and nothing checked, unlike
        /// Android, where the user can deny the request.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var granted = Array.ConvertAll(permissions, p => Permission.Granted);
            Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, granted));
        }

        public void RunOnUiThread(Action action)
        {
            if (Phone.OnMainThread)
            {
                action();
            }
            else
            {
                Phone.Post(action);
            }
        }

        public void Finish() => Phone.Finish(this);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void StopSelf() => Phone.StopService(GetType());

        public void StartForeground(int id, Notification notification) => NotificationManager.Show(id, notification);

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
            {
                NotificationManager.Remove(NotificationManager.ForegroundId);
            }
        }
    }

    public enum StartCommandResult
    {
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public enum Result
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string Icon { get; set; }
        public string DataMimeType { get; set; }
        public string[] DataMimeTypes { get; set; }
        public string DataScheme { get; set; }
        public string[] DataSchemes { get; set; }
        public string DataHost { get; set; }
        public string[] DataPaths { get; set; }
        public string[] DataPathPatterns { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class ActivityManager : Java.Lang.Object
    {
        // A phone with about 5.5 GiB of memory.
        public void GetMemoryInfo(MemoryInfo outInfo) => outInfo.TotalMem = 5905580032;

        public class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem { get; internal set; }
        }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title;
        internal string Text;

        public class Builder : Java.Lang.Object
        {
            private readonly Notification n = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title)
            {
                n.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                n.Text = text;
                return this;
            }

            /// <summary>
            /// The icon, content intent, ongoing flag, priority and channel are ignored here; only
            /// the title and text are kept, while Android applies all of them and refuses to post a
            /// notification without a valid small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetOngoing(bool ongoing) => this;

            public Builder SetPriority(int priority) => this;

            public Builder SetChannelId(string channelId) => this;

            public Notification Build() => n;
        }
    }

    public enum NotificationImportance
    {
        Low = 2,
        Max = 5
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The channel's id, name and importance are dropped, and CreateNotificationChannel does
        /// nothing either, so no setting of a channel reaches a shown notification.
        /// </summary>
        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance)
        {
        }

        public void EnableVibration(bool on)
        {
        }

        public void EnableLights(bool on)
        {
        }
    }

    // Shown notifications are kept by id; showing and removing one writes to the screen log.
    public class NotificationManager : Java.Lang.Object
    {
        private static readonly System.Collections.Generic.Dictionary<int, Notification> shown = new System.Collections.Generic.Dictionary<int, Notification>();
        internal static int ForegroundId;

        internal static void Show(int id, Notification n)
        {
            lock (shown)
            {
                shown[id] = n;
                ForegroundId = id;
            }
            Phone.Log($"notification: {n.Title}: {n.Text}");
        }

        internal static void Remove(int id)
        {
            Notification n;
            lock (shown)
            {
                if (!shown.Remove(id, out n))
                {
                    return;
                }
            }
            Phone.Log($"notification removed: {n.Title}");
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        public void Cancel(int id) => Remove(id);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>
        /// Returns an empty PendingIntent that keeps neither the intent nor the flags, so nothing
        /// can be launched from it, unlike Android.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent();
    }
}
