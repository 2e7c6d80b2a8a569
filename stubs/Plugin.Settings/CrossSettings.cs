// Stand-in for Plugin.Settings (Xam.Plugins.Settings, not served): typed key/value store kept in <data folder>/prefs/settings.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    internal class FileSettings : ISettings
    {
        // Each value is kept as [type name, invariant text], so a read with another type fails as on Android.
        private Dictionary<string, string[]> values;
        private string path;
        private DateTime written;

        public T GetValueOrDefault<T>(string key, T defaultValue) where T : IConvertible
        {
            lock (this)
            {
                if (!Values().TryGetValue(key, out var stored))
                    return defaultValue;
                if (stored[0] != typeof(T).FullName)
                    throw new InvalidCastException("The value of " + key + " is a " + stored[0] + ", not a " + typeof(T).FullName);
                return (T)Convert.ChangeType(stored[1], typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public void AddOrUpdateValue<T>(string key, T value) where T : IConvertible
        {
            lock (this)
            {
                Values()[key] = new[] { typeof(T).FullName, Convert.ToString(value, CultureInfo.InvariantCulture) };
                Save();
            }
        }

        public void Remove(string key)
        {
            lock (this)
            {
                if (Values().Remove(key))
                    Save();
            }
        }

        /// <summary>
        /// Values live in a JSON file under the data folder and are reread when its write time
        /// changes, where the real plugin uses the platform's own preference store.
        /// </summary>
        private Dictionary<string, string[]> Values()
        {
            var folder = AppContext.GetData("loadpad.DataFolder") as string ?? Directory.GetCurrentDirectory();
            var file = Path.Combine(folder, "prefs", "settings.json");
            // Read again when another process changed the file, as a new app process does.
            if (file != path || File.GetLastWriteTimeUtc(file) != written)
            {
                path = file;
                written = File.GetLastWriteTimeUtc(file);
                values = File.Exists(file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file))
                    : new Dictionary<string, string[]>();
            }
            return values;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            written = File.GetLastWriteTimeUtc(path);
        }
    }
}

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue) where T : IConvertible;

        void AddOrUpdateValue<T>(string key, T value) where T : IConvertible;

        void Remove(string key);
    }
}
