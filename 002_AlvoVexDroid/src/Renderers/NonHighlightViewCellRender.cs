/*
 * Registered as the renderer for ViewCell, it removes the default tap highlight from list rows.
 * Whenever a cell is produced inside an Android ListView, the list's selector and its cache colour
 * hint are set to transparent, and the base cell is returned unchanged.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using AlvoVex.Droid.Renderers;
using Android.Widget;
using Android.Graphics;
using AListView = Android.Widget.ListView;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(ViewCell), typeof(NonHighlightViewCellRender))]

namespace AlvoVex.Droid.Renderers
{
    public class NonHighlightViewCellRender : ViewCellRenderer
    {
        protected override Android.Views.View GetCellCore(Xamarin.Forms.Cell item, Android.Views.View convertView, Android.Views.ViewGroup parent, Android.Content.Context context)
        {
            var cell = base.GetCellCore(item, convertView, parent, context);
            if (parent is AListView listView)
            {
                listView.SetSelector(Android.Resource.Color.Transparent);
                listView.CacheColorHint = Color.Transparent;
            }

            return cell;
        }
    }
}
