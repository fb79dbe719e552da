// Stand-in for Xamarin.Essentials.Interfaces: the interfaces the app resolves from its container.
using System.Threading.Tasks;

namespace Xamarin.Essentials.Interfaces
{
    /// <summary>
    /// Unlike the Xamarin.Essentials interface, this stub has no ContainsKey, Clear, shared-name,
    /// double, float or DateTime members.
    /// </summary>
    public interface IPreferences
    {
        void Remove(string key);

        string Get(string key, string defaultValue);

        bool Get(string key, bool defaultValue);

        int Get(string key, int defaultValue);

        long Get(string key, long defaultValue);

        void Set(string key, string value);

        void Set(string key, bool value);

        void Set(string key, int value);

        void Set(string key, long value);
    }

    public interface IAppInfo
    {
        string Name { get; }

        string PackageName { get; }

        string VersionString { get; }

        string BuildString { get; }
    }

    public interface IDeviceInfo
    {
        string Name { get; }

        string VersionString { get; }

        DevicePlatform Platform { get; }
    }

    public interface IBrowser
    {
        Task OpenAsync(string uri, BrowserLaunchMode launchMode);
    }
}
