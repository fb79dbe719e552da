// Stand-in for Xamarin.Essentials AppInfo: the app's name, package and version, filled by the host from the head's manifest.
using System;
using System.Reflection;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Until the host calls SetPackageInfo, the values come from the entry assembly's name and
    /// version (VersionString "major.minor.build", BuildString the revision).
    /// </summary>
    public static class AppInfo
    {
        static AppInfo()
        {
            var assemblyName = Assembly.GetEntryAssembly()?.GetName();
            var version = assemblyName?.Version;
            Name = assemblyName?.Name ?? string.Empty;
            PackageName = Name;
            VersionString = version?.ToString(3) ?? string.Empty;
            BuildString = version != null ? Math.Max(version.Revision, 0).ToString() : string.Empty;
        }

        public static string Name { get; private set; }

        public static string PackageName { get; private set; }

        public static string VersionString { get; private set; }

        public static string BuildString { get; private set; }

        /// <summary>
        /// Called by the host at start with the manifest's label, package, android:versionName and
        /// android:versionCode.
        /// </summary>
        public static void SetPackageInfo(string name, string packageName, string versionString, string buildString)
        {
            Name = name;
            PackageName = packageName;
            VersionString = versionString;
            BuildString = buildString;
        }
    }
}
