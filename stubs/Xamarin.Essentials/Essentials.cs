// Stand-in for Xamarin.Essentials (its net10.0 build throws): the members the app calls, working on this host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Unknown,
        ConstrainedInternet,
        Internet,
    }

    public enum PermissionStatus
    {
        Unknown,
        Granted,
    }

    public enum BatteryState
    {
        Unknown,
    }

    public static class Connectivity
    {
        /// <summary>
        /// Always reports Internet, where Xamarin.Essentials reports the device's actual
        /// connection.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }

        /// <summary>
        /// Fixed values, where Xamarin.Essentials reads the actual screen.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(1080, 2340, 2.75);
    }

    public static class SecureStorage
    {
        private static readonly object Lock = new object();

        public static Task<string> GetAsync(string key)
        {
            lock (Lock)
                return Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);
        }

        public static Task SetAsync(string key, string value)
        {
            lock (Lock)
            {
                var values = Read();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
                // Values are written to a file as plain JSON, where Xamarin.Essentials encrypts
                // them with the Android keystore.
                File.WriteAllText(FilePath(), JsonSerializer.Serialize(values));
            }
            return Task.CompletedTask;
        }

        private static Dictionary<string, string> Read()
        {
            return File.Exists(FilePath())
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath()))
                : new Dictionary<string, string>();
        }

        private static string FilePath()
        {
            var folder = AppContext.GetData("loadpad.DataFolder") as string ?? Directory.GetCurrentDirectory();
            return Path.Combine(folder, "prefs", "securestorage.json");
        }
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class StorageWrite : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        /// <summary>
        /// Both calls give Granted without asking, where Xamarin.Essentials checks the permission
        /// and asks the user.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public static class Platform
    {
        public static void Init(object activity, object bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults)
        {
        }
    }
}
