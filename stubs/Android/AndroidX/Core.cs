// Stand-in for AndroidX.Core.Content.ContextCompat (Xamarin.AndroidX.Core): the app's drawables by resource id.
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// The image the app ships as Resources/drawable/{name}.png; throws
        /// Resources.NotFoundException for an id that names none.
        /// </summary>
        public static Drawable GetDrawable(Context context, int id)
        {
            return new BitmapDrawable(context.Resources.GetFilePath(id, "drawable", ".png"));
        }
    }
}
