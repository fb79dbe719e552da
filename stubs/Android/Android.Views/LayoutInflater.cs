// Stand-in for Android.Views.LayoutInflater (Mono.Android): builds views from the app's layout files.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Android.Content;

namespace Android.Views
{
    /// <summary>
    /// Reads Resources/layout/{name}.xml: each element becomes the view class it names, and
    /// android:id="@+id/name" gives it the id Resource.Id.name.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace _androidNs = "http://schemas.android.com/apk/res/android";

        /// <summary>
        /// Only these eight class names can be inflated here; Android resolves any View class by
        /// name, such as other android.widget classes or a custom view's full class name.
        /// </summary>
        static readonly Dictionary<string, Func<Context, View>> _viewClasses = new Dictionary<string, Func<Context, View>>
        {
            { "FrameLayout", context => new Android.Widget.FrameLayout(context) },
            { "LinearLayout", context => new Android.Widget.LinearLayout(context) },
            { "RelativeLayout", context => new Android.Widget.RelativeLayout(context) },
            { "ListView", context => new Android.Widget.ListView(context) },
            { "TextView", context => new Android.Widget.TextView(context) },
            { "ImageView", context => new Android.Widget.ImageView(context) },
            { "androidx.appcompat.widget.Toolbar", context => new AndroidX.AppCompat.Widget.Toolbar(context) },
            { "com.google.android.material.tabs.TabLayout", context => new Google.Android.Material.Tabs.TabLayout(context) },
        };

        internal LayoutInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        /// <summary>
        /// Builds the layout; with a root, the view is added to the root and the root returned.
        /// </summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var path = Context.Resources.GetFilePath(resource, "layout", ".xml");
            var document = XDocument.Load(path, LoadOptions.SetLineInfo);
            var view = Build(document.Root);
            if (root != null)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View Build(XElement element)
        {
            if (!_viewClasses.TryGetValue(element.Name.LocalName, out var create))
            {
                var line = ((IXmlLineInfo)element).LineNumber;
                throw new InflateException($"Binary XML file line #{line}: Error inflating class {element.Name.LocalName}");
            }
            var view = create(Context);
            // Of the element's attributes this stub reads only android:id; Android also applies
            // the rest, such as layout sizes, text and padding.
            var id = (string)element.Attribute(_androidNs + "id");
            if (id != null)
            {
                var name = id.Substring(id.IndexOf('/') + 1);
                view.Id = Context.Resources.GetIdentifier(name, "id", Context.PackageName);
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message)
        {
        }
    }
}
