// Stand-in for Mono.Android's Android.OS: the main looper and its handlers, bundles, build info, process, vibrator, battery, storage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.StandIn;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        private static Looper main;

        public static Looper MainLooper
        {
            get
            {
                Phone.Start();
                return main;
            }
        }

        internal readonly System.Threading.Thread Thread;
        private readonly PriorityQueue<Action, (long, long)> queue = new PriorityQueue<Action, (long, long)>();
        private long seq;

        private Looper()
        {
            Thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "main" };
        }

        public static Looper MyLooper() => System.Threading.Thread.CurrentThread == MainLooper.Thread ? main : null;

        // Called once by Phone.Start.
        internal static void StartMain()
        {
            main = new Looper();
            main.Thread.Start();
        }

        internal void Post(Action action, long delayMillis)
        {
            lock (queue)
            {
                queue.Enqueue(action, (System.Environment.TickCount64 + Math.Max(0, delayMillis), seq++));
                Monitor.PulseAll(queue);
            }
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (true)
                    {
                        if (queue.TryPeek(out action, out var due))
                        {
                            long wait = due.Item1 - System.Environment.TickCount64;
                            if (wait <= 0)
                            {
                                queue.Dequeue();
                                break;
                            }
                            Monitor.Wait(queue, (int)Math.Min(wait, int.MaxValue));
                        }
                        else
                        {
                            Monitor.Wait(queue);
                        }
                    }
                }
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

        private sealed class LooperContext : SynchronizationContext
        {
            private readonly Looper looper;

            public LooperContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state), 0);

            public override void Send(SendOrPostCallback d, object state)
            {
                if (System.Threading.Thread.CurrentThread == looper.Thread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Post(() => { try { d(state); } finally { done.Set(); } }, 0);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        // Only the main thread has a looper here.
        public Handler() : this(Looper.MainLooper)
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action) => PostDelayed(action, 0);

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Post(action, delayMillis);
            return true;
        }
    }

    public interface IBinder
    {
    }

    public sealed class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        public void PutBoolean(string key, bool value) => Map[key] = value;

        public bool GetBoolean(string key) => Map.TryGetValue(key, out var v) && v is bool b && b;

        public bool ContainsKey(string key) => Map.ContainsKey(key);
    }

    public enum BuildVersionCodes
    {
        O = 26
    }

    public static class Build
    {
        public static class VERSION
        {
            // Android 11.
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)30;
        }
    }

    public enum ThreadPriority
    {
        UrgentAudio = -19,
        UrgentDisplay = -8
    }

    public static class Process
    {
        public static void SetThreadPriority(ThreadPriority priority)
        {
            // Any value given sets the .NET thread to Highest, unlike Android, which sets the
            // calling thread's Linux priority to that value.
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
        }

        public static int MyPid() => System.Environment.ProcessId;

        public static void KillProcess(int pid)
        {
            // A pid other than the app's own is ignored here, while Android sends the kill signal
            // to that process.
            if (pid == MyPid())
            {
                Phone.Log("process killed");
                Phone.Exit();
            }
        }
    }

    public class Vibrator : Java.Lang.Object
    {
        /// <summary>
        /// Only a "vibrate:" line is logged; the phone does not vibrate as it would on Android.
        /// </summary>
        public void Vibrate(long milliseconds) => Phone.Log($"vibrate: {milliseconds} ms");
    }

    public static class BatteryManager
    {
        public const string ExtraLevel = "level";
        public const string ExtraScale = "scale";
        public const string ExtraStatus = "status";
        public const string ExtraPlugged = "plugged";
    }

    public enum BatteryPlugged
    {
        Ac = 1,
        Usb = 2,
        Wireless = 4
    }

    // The phone's file system lives below Phone.DataFolder.
    public static class Environment
    {
        public static Java.IO.File DataDirectory => new Java.IO.File(Path.Combine(Phone.DataFolder, "data"));

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Phone.DataFolder, type));
    }
}
