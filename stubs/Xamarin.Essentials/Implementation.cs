// Stand-in for Xamarin.Essentials.Implementation: the container's implementations, forwarding to the static classes.
using System.Threading.Tasks;
using Xamarin.Essentials.Interfaces;

namespace Xamarin.Essentials.Implementation
{
    /// <summary>
    /// Like the interface it implements, this stub lacks the library's ContainsKey, Clear,
    /// shared-name and double, float and DateTime overloads.
    /// </summary>
    public class PreferencesImplementation : IPreferences
    {
        public void Remove(string key) => Preferences.Remove(key);

        public string Get(string key, string defaultValue) => Preferences.Get(key, defaultValue);

        public bool Get(string key, bool defaultValue) => Preferences.Get(key, defaultValue);

        public int Get(string key, int defaultValue) => Preferences.Get(key, defaultValue);

        public long Get(string key, long defaultValue) => Preferences.Get(key, defaultValue);

        public void Set(string key, string value) => Preferences.Set(key, value);

        public void Set(string key, bool value) => Preferences.Set(key, value);

        public void Set(string key, int value) => Preferences.Set(key, value);

        public void Set(string key, long value) => Preferences.Set(key, value);
    }

    public class AppInfoImplementation : IAppInfo
    {
        public string Name => AppInfo.Name;

        public string PackageName => AppInfo.PackageName;

        public string VersionString => AppInfo.VersionString;

        public string BuildString => AppInfo.BuildString;
    }

    public class DeviceInfoImplementation : IDeviceInfo
    {
        public string Name => DeviceInfo.Name;

        public string VersionString => DeviceInfo.VersionString;

        public DevicePlatform Platform => DeviceInfo.Platform;
    }

    public class BrowserImplementation : IBrowser
    {
        public Task OpenAsync(string uri, BrowserLaunchMode launchMode) => Browser.OpenAsync(uri, launchMode);
    }
}
