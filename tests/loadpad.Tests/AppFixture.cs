using System;
using System.IO;
using System.Linq;
using Android.StandIn;
using loadpad.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace loadpad.Tests
{
    /// <summary>
    /// The app started through the launcher, as a user starts it, with the example insoles; one for the whole run,
    /// since the phone it runs on is one per process.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public string Data { get; } = Directory.CreateTempSubdirectory("loadpad-test").FullName;

        public string Devices { get; }

        public AppLauncher App { get; private set; }

        public AppFixture()
        {
            var example = Path.Combine(AppContext.BaseDirectory, "example");
            Devices = Path.Combine(Data, "devices", "devices.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(Devices));
            foreach (var file in Directory.GetFiles(example))
            {
                File.Copy(file, Path.Combine(Path.GetDirectoryName(Devices), Path.GetFileName(file)));
            }

            Phone.Exit = () => { };
            App = new AppLauncher(Data, Devices);
            App.Start();
        }

        // ToList runs every command: on an array, Select then LastOrDefault would run only the last one.
        public string Run(params string[] commands) => commands.Select(App.Execute).ToList().LastOrDefault();

        /// <summary>
        /// The user closes the app and starts it again.
        /// </summary>
        public string Restart()
        {
            App.Stop();
            App = new AppLauncher(Data, Devices);
            return App.Start();
        }

        /// <summary>
        /// The app as on a phone where it ran before but keeps nothing: closed, its data and the insoles' kept state
        /// removed (the work folder stays, empty), and started again (what a new process would start with, statics
        /// included).
        /// </summary>
        public string Reset()
        {
            App.Stop();
            foreach (var entry in Directory.EnumerateFileSystemEntries(Data).Where(e => e != Path.GetDirectoryName(Devices)))
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
                else
                {
                    File.Delete(entry);
                }
            }

            Directory.CreateDirectory(Path.Combine(Data, "data", "dataPDO"));
            MainPageSecondTry.FirstAppRun = true;
            MainPageSecondTry.StoredDevicesCount = -1;
            App = new AppLauncher(Data, Devices);
            return App.Start();
        }

        public void Dispose() => App.Stop();
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
