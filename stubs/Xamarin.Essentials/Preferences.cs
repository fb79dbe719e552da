// Stand-in for Xamarin.Essentials Preferences: key/value settings kept in a JSON file under LocalApplicationData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The app's preferences, stored as one JSON object in a file under LocalApplicationData.
    /// The file is read on each access, so a removed or replaced file (a fresh install) is seen
    /// at once; every change is written back before the call returns.
    /// </summary>
    public static class Preferences
    {
        private static readonly object _lock = new object();

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                         "Preferences.json");

        public static void Remove(string key)
        {
            lock (_lock)
            {
                var values = Load();
                if (values.Remove(key))
                {
                    Save(values);
                }
            }
        }

        public static string Get(string key, string defaultValue) => GetValue(key, defaultValue);

        public static bool Get(string key, bool defaultValue) => GetValue(key, defaultValue);

        public static int Get(string key, int defaultValue) => GetValue(key, defaultValue);

        public static long Get(string key, long defaultValue) => GetValue(key, defaultValue);

        /// <summary>
        /// A null string removes the key, so a later Get returns its default.
        /// </summary>
        public static void Set(string key, string value)
        {
            if (value == null)
            {
                Remove(key);
                return;
            }
            SetValue(key, value);
        }

        public static void Set(string key, bool value) => SetValue(key, value);

        public static void Set(string key, int value) => SetValue(key, value);

        public static void Set(string key, long value) => SetValue(key, value);

        private static T GetValue<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                return Load().TryGetValue(key, out var element) ? element.Deserialize<T>() : defaultValue;
            }
        }

        private static void SetValue<T>(string key, T value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = JsonSerializer.SerializeToElement(value);
                Save(values);
            }
        }

        private static Dictionary<string, JsonElement> Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Dictionary<string, JsonElement>();
            }
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath))
                   ?? new Dictionary<string, JsonElement>();
        }

        /// <summary>
        /// Writes a temporary file and moves it over the old one, so the file is never left half
        /// written.
        /// </summary>
        private static void Save(Dictionary<string, JsonElement> values)
        {
            var temporaryPath = FilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(values));
            File.Move(temporaryPath, FilePath, true);
        }
    }
}
