// Stand-in for Android.App.Application (Mono.Android): the installed app, read from the head's manifest and resources beside its assembly.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;

namespace Android.App
{
    /// <summary>
    /// The one application context. It is created with the first activity, as Android creates the
    /// application before any activity: the head's assembly (marked with [ResourceDesigner]
    /// IsApplication) and its Properties/AndroidManifest.xml and Resources/ folder beside it are
    /// the installed package. Creating it hands the manifest's label, package and version to
    /// Xamarin.Essentials' AppInfo.
    /// </summary>
    public class Application : ContextWrapper
    {
        static readonly object _lock = new object();
        static Application _current;

        static readonly XNamespace _androidNs = "http://schemas.android.com/apk/res/android";

        readonly ApplicationInfo _applicationInfo;
        readonly Resources _resources;
        readonly ContentResolver _contentResolver = new ContentResolver();

        Application(Type designer) : base(null)
        {
            var folder = Path.GetDirectoryName(designer.Assembly.Location);
            var manifestPath = Path.Combine(folder, "Properties", "AndroidManifest.xml");
            if (!File.Exists(manifestPath))
            {
                throw new FileNotFoundException("The app's manifest is not installed beside it.", manifestPath);
            }
            var manifest = XDocument.Load(manifestPath).Root;
            var packageName = (string)manifest.Attribute("package");
            var versionName = (string)manifest.Attribute(_androidNs + "versionName");
            var versionCode = long.Parse((string)manifest.Attribute(_androidNs + "versionCode") ?? "0");
            var label = (string)manifest.Element("application")?.Attribute(_androidNs + "label") ?? packageName;

            _applicationInfo = new ApplicationInfo { PackageName = packageName };
            _resources = new Resources(designer, packageName, Path.Combine(folder, "Resources"), Path.Combine(folder, "Assets"));
            Xamarin.Essentials.AppInfo.SetPackageInfo(label, packageName, versionName, versionCode.ToString());
        }

        /// <summary>
        /// The application context; created on first use from the loaded app.
        /// </summary>
        public static Context Context
        {
            get
            {
                lock (_lock)
                {
                    return _current ??= new Application(FindDesigner());
                }
            }
        }

        public override Context ApplicationContext => this;

        public override Resources Resources => _resources;

        public override string PackageName => _applicationInfo.PackageName;

        public override ApplicationInfo ApplicationInfo => _applicationInfo;

        public override ContentResolver ContentResolver => _contentResolver;

        static Type FindDesigner()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var attribute = assembly.GetCustomAttributes<ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
                if (attribute != null)
                {
                    return assembly.GetType(attribute.FullName, true);
                }
            }
            throw new InvalidOperationException("No app is loaded: no assembly carries [assembly: ResourceDesigner(..., IsApplication = true)].");
        }
    }
}
