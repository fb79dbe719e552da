using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Google.Android.Material.BottomNavigation;

namespace AlvoVex.Droid.Renderers
{
    public partial class ExtendedTabbedPageRenderer
    {
        /// <summary>
        /// Colours the labels of the tab with this item id; item ids are tab positions, so the id
        /// picks the item view. An id with no tab (such as -1) changes nothing.
        /// </summary>
        private void SetTabItemTextColor(int itemId, Color color)
        {
            if (_bottomNavMenuView?.GetChildAt(itemId) is BottomNavigationItemView itemView)
            {
                foreach (var label in GetLabels(itemView))
                {
                    label.SetTextColor(color);
                }
            }
        }

        /// <summary>
        /// Sets the font shipped in the app's assets on every tab label. Without that asset the
        /// labels keep the system font.
        /// </summary>
        private void SetFontForMenuTabs(string fontFileName)
        {
            Typeface typeface;
            try
            {
                typeface = Typeface.CreateFromAsset(Context.Assets, fontFileName);
            }
            catch (Java.Lang.RuntimeException)
            {
                return;
            }

            for (int i = 0; i < _bottomNavMenuView.ChildCount; i++)
            {
                if (_bottomNavMenuView.GetChildAt(i) is BottomNavigationItemView itemView)
                {
                    foreach (var label in GetLabels(itemView))
                    {
                        label.SetTypeface(typeface);
                    }
                }
            }
        }

        /// <summary>
        /// The text views inside an item view: its small and large labels.
        /// </summary>
        private static IEnumerable<TextView> GetLabels(ViewGroup group)
        {
            for (int i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                if (child is TextView label)
                {
                    yield return label;
                }
                else if (child is ViewGroup childGroup)
                {
                    foreach (var nested in GetLabels(childGroup))
                    {
                        yield return nested;
                    }
                }
            }
        }
    }
}
