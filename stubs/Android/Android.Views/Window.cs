// Stand-in for Android.Views.Window and the window constants (Mono.Android): a dialog's window holding its content view.
using System;
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum WindowFeatures
    {
        NoTitle = 1,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        DimBehind = 0x2,
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
    }

    /// <summary>
    /// Holds the content view in its decor view; a MatchParent size is the screen's.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            DecorView = new Android.Widget.FrameLayout(context);
        }

        public View DecorView { get; }

        public int Width { get; private set; } = ViewGroup.LayoutParams.WrapContent;

        public int Height { get; private set; } = ViewGroup.LayoutParams.WrapContent;

        public WindowManagerFlags Flags { get; private set; } = WindowManagerFlags.DimBehind;

        public WindowFeatures? Feature { get; private set; }

        public Drawable BackgroundDrawable { get; private set; }

        public bool RequestFeature(int featureId)
        {
            Feature = (WindowFeatures)featureId;
            return true;
        }

        public void SetLayout(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            Flags &= ~flags;
        }

        public void SetBackgroundDrawable(Drawable drawable)
        {
            BackgroundDrawable = drawable;
        }

        public void SetContentView(View view)
        {
            var decor = (ViewGroup)DecorView;
            decor.RemoveAllViews();
            if (view != null)
            {
                decor.AddView(view);
            }
        }

        /// <summary>
        /// Lays the window out on the screen and runs the global layout listeners.
        /// </summary>
        internal void LayOut()
        {
            var metrics = DecorView.Context.Resources.DisplayMetrics;
            // Without a measuring pass a wrap-content window takes the screen's size too.
            var width = Width >= 0 ? Width : metrics.WidthPixels;
            var height = Height >= 0 ? Height : metrics.HeightPixels;
            DecorView.Layout(0, 0, width, height);
            DecorView.DispatchGlobalLayout();
        }
    }
}
