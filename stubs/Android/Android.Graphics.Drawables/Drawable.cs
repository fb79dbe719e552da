// Stand-in for Android.Graphics.Drawables and Android.Graphics.Typeface (Mono.Android): drawables and typefaces as plain values.
using System;
using Android.Content.Res;

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public int Alpha { get; private set; } = 255;

        public virtual void SetAlpha(int alpha)
        {
            Alpha = Math.Clamp(alpha, 0, 255);
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class GradientDrawable : Drawable
    {
        public Color Color { get; private set; }

        public void SetColor(int argb)
        {
            Color = new Color(argb);
        }
    }

    /// <summary>
    /// An image the app ships in Resources/drawable.
    /// </summary>
    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}

namespace Android.Graphics
{
    public sealed class Typeface : Java.Lang.Object
    {
        Typeface(string path)
        {
            Path = path;
        }

        public static Typeface Default { get; } = new Typeface(null);

        /// <summary>
        /// The font file the app ships in Assets/; null for the system's default font.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Throws, as Android does, when the app ships no such font asset.
        /// </summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            var file = mgr.Find(path);
            if (file == null)
            {
                throw new Java.Lang.RuntimeException("Font asset not found " + path);
            }
            return new Typeface(file);
        }
    }
}
