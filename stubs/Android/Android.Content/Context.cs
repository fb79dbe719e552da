// Stand-in for Android.Content (Mono.Android): contexts, intents and the content resolver.
using System;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    /// <summary>
    /// Everything a context offers comes from the one application: its package, resources and
    /// resolver.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual Resources Resources => ApplicationContext.Resources;

        public virtual string PackageName => ApplicationContext.PackageName;

        public virtual ApplicationInfo ApplicationInfo => ApplicationContext.ApplicationInfo;

        public virtual ContentResolver ContentResolver => ApplicationContext.ContentResolver;

        public virtual Android.Content.Res.AssetManager Assets => Resources.Assets;

        /// <summary>
        /// Hands the intent to the app that handles it. A web address viewed from a browsable
        /// intent opens in the browser; any other intent has no app here to handle it.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            if (intent == null)
            {
                throw new ArgumentNullException(nameof(intent));
            }
            var data = intent.Data?.ToString();
            if (intent.Action == Intent.ActionView && data != null
                && Uri.TryCreate(data, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                Android.Util.Log.Info("ActivityManager", $"START {intent}");
                Xamarin.Essentials.Browser.OpenAsync(uri, Xamarin.Essentials.BrowserLaunchMode.External).Wait();
                return;
            }
            // Only an http or https URI with ActionView reaches an app here. Android resolves any
            // intent its apps declare, and also matches on Component, Selector and categories,
            // which this stub ignores.
            throw new ActivityNotFoundException($"No Activity found to handle {intent}");
        }
    }

    public class ContextWrapper : Context
    {
        readonly Context _baseContext;

        public ContextWrapper(Context baseContext)
        {
            _baseContext = baseContext;
        }

        public Context BaseContext => _baseContext;

        /// <summary>
        /// A null base falls back to the application here; Android's ContextWrapper throws
        /// NullPointerException when its base is null.
        /// </summary>
        public override Context ApplicationContext => _baseContext != null ? _baseContext.ApplicationContext : base.ApplicationContext;

        public override Resources Resources => _baseContext != null ? _baseContext.Resources : base.Resources;

        public override string PackageName => _baseContext != null ? _baseContext.PackageName : base.PackageName;

        public override ApplicationInfo ApplicationInfo => _baseContext != null ? _baseContext.ApplicationInfo : base.ApplicationInfo;

        public override ContentResolver ContentResolver => _baseContext != null ? _baseContext.ContentResolver : base.ContentResolver;
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    /// <summary>
    /// Empty in this stub; Android's ComponentName holds a package name and a class name.
    /// </summary>
    public class ComponentName : Java.Lang.Object
    {
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        readonly System.Collections.Generic.List<string> _categories = new System.Collections.Generic.List<string>();

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; }

        public ActivityFlags Flags { get; private set; }

        public ComponentName Component { get; private set; }

        public Intent Selector { get; private set; }

        public System.Collections.Generic.ICollection<string> Categories => _categories;

        public Intent AddCategory(string category)
        {
            if (!_categories.Contains(category))
            {
                _categories.Add(category);
            }
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetComponent(ComponentName component)
        {
            Component = component;
            return this;
        }

        public void SetSelector(Intent selector)
        {
            Selector = selector;
        }

        public override string ToString()
        {
            var categories = _categories.Count > 0 ? $" cat=[{string.Join(",", _categories)}]" : string.Empty;
            var flags = Flags != 0 ? $" flg=0x{(int)Flags:x}" : string.Empty;
            // Android prints these fields as "Intent { act=... }". This stub gives only the
            // braces, with no class name and no inner spaces.
            return $"{{act={Action}{categories} dat={Data}{flags}}}";
        }
    }

    /// <summary>
    /// The system settings a phone keeps, read by name.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Only bluetooth_name is set, so any other secure setting, such as android_id, reads as
        /// null here, where a phone has a value.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, string> _secureSettings = new System.Collections.Generic.Dictionary<string, string>();

        internal ContentResolver()
        {
            // The phone's Bluetooth name is the name people gave the device: here, this machine's.
            _secureSettings["bluetooth_name"] = Environment.MachineName;
        }

        internal string GetSecureSetting(string name)
        {
            lock (_secureSettings)
            {
                return _secureSettings.TryGetValue(name, out var value) ? value : null;
            }
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            /// <summary>
            /// Returns null for a setting that is not set, as Android does.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                return resolver.GetSecureSetting(name);
            }
        }
    }
}
