// Stand-in for Android.Content.Res (Mono.Android): the app's resources, named by its Resource class and read from its Resources/ and Assets/ folders.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Util;

namespace Android.Content.Res
{
    /// <summary>
    /// A resource id is a constant of a nested class of the app's Resource class (Resource.Layout,
    /// Resource.Id, Resource.Drawable, Resource.Style...); its file, where it has one, is
    /// Resources/{type}/{name}.xml or .png.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        readonly Type _designer;
        readonly string _packageName;
        readonly string _folder;

        internal Resources(Type designer, string packageName, string folder, string assetsFolder)
        {
            _designer = designer;
            _packageName = packageName;
            _folder = folder;
            Assets = new AssetManager(assetsFolder);
        }

        public AssetManager Assets { get; }

        /// <summary>
        /// The screen the phone has (Xamarin.Essentials' main display).
        /// </summary>
        public DisplayMetrics DisplayMetrics
        {
            get
            {
                var display = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                return new DisplayMetrics
                {
                    Density = (float)display.Density,
                    WidthPixels = (int)display.Width,
                    HeightPixels = (int)display.Height,
                };
            }
        }

        /// <summary>
        /// The id of the named resource of the type ("drawable", "id", "layout"...), or 0 when the
        /// package has none.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (string.IsNullOrEmpty(name) || defPackage != _packageName)
            {
                return 0;
            }
            var field = TypeClass(defType)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field != null && field.FieldType == typeof(int) ? (int)field.GetValue(null) : 0;
        }

        /// <summary>
        /// The name of the resource of the type with this id; throws NotFoundException when there
        /// is none.
        /// </summary>
        internal string GetEntryName(int id, string type)
        {
            var field = TypeClass(type)?.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id);
            if (field == null)
            {
                throw new NotFoundException($"Resource ID #0x{id:x} is no {type}");
            }
            return field.Name;
        }

        /// <summary>
        /// The path of the resource's file in Resources/{type}/, with the given extension.
        /// </summary>
        internal string GetFilePath(int id, string type, string extension)
        {
            var path = Path.Combine(_folder, type, GetEntryName(id, type) + extension);
            if (!File.Exists(path))
            {
                throw new NotFoundException($"File {type}/{Path.GetFileName(path)} from resource ID #0x{id:x} is missing");
            }
            return path;
        }

        Type TypeClass(string type)
        {
            return _designer.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, type, StringComparison.OrdinalIgnoreCase));
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// The files the app ships in its Assets/ folder.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        readonly string _folder;

        internal AssetManager(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// The full path of an asset, or null when the app does not ship it.
        /// </summary>
        internal string Find(string fileName)
        {
            var path = Path.Combine(_folder, fileName);
            return File.Exists(path) ? path : null;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }

        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }
    }
}
