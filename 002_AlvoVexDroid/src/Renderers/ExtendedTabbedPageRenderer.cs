/*
 * Customises the bottom navigation bar of an ExtendedTabbedPage. It finds the BottomNavigationView
 * that the base renderer creates, colours the selected tab's text and sets a font on the tabs. It
 * also enables the tab at position 1, or dims it, according to IsNeedToDisableReadingNowPage. A
 * nested listener replaces the default selection handling, so text colours follow the selection
 * and page switches pass through the renderer. _lastItemId carries the previously coloured item
 * from one selection to the next.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using Google.Android.Material.BottomNavigation;
using AlvoVex.Controls;
using AlvoVex.Droid.Renderers;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;
using Color = Android.Graphics.Color;
using RelativeLayout = Android.Widget.RelativeLayout;

[assembly: ExportRenderer(typeof(ExtendedTabbedPage), typeof(ExtendedTabbedPageRenderer))]
namespace AlvoVex.Droid.Renderers
{
    public partial class ExtendedTabbedPageRenderer : TabbedPageRenderer
    {
        private ExtendedTabbedPage _tabbedPage;
        private BottomNavigationView _bottomNavigationView;
        private int _lastItemId;
        private Color _normalColor;
        private Color _selectedColor;
        private BottomNavigationMenuView _bottomNavMenuView;

        public ExtendedTabbedPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                _tabbedPage = e.NewElement as ExtendedTabbedPage;
                // The bar is found by position: the first child must be a RelativeLayout whose
                // second child is the BottomNavigationView. If the layout differs, nothing is
                // customised and the default listener stays in place.
                if (GetChildAt(0) is RelativeLayout)
                {
                    if ((GetChildAt(0) as RelativeLayout).GetChildAt(1) is BottomNavigationView)
                    {
                        _bottomNavigationView = (GetChildAt(0) as RelativeLayout).GetChildAt(1) as BottomNavigationView;

                        if (_bottomNavigationView.GetChildAt(0) is BottomNavigationMenuView)
                        {
                            _bottomNavMenuView = _bottomNavigationView.GetChildAt(0) as BottomNavigationMenuView;
                            _normalColor = _tabbedPage.UnselectedTabColor.ToAndroid();
                            _selectedColor = _tabbedPage.SelectedTabColor.ToAndroid();
                            // The item selected at creation is coloured as selected and
                            // remembered, so the next selection can give it back its normal
                            // colour.
                            _lastItemId = _bottomNavMenuView.SelectedItemId;
                            SetTabItemTextColor(_lastItemId, _selectedColor);
                            SetFontForMenuTabs("FuturaPT-Book.ttf");
                            SetStateForReadingNowTab();
                        }

                        _bottomNavigationView.SetOnNavigationItemSelectedListener(new CustomSelectedListener(this));
                    }
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Every property change reapplies the reading tab's state, so a new
            // IsNeedToDisableReadingNowPage value takes effect whatever property changed.
            SetStateForReadingNowTab();
        }

        private void SetTextColor(IMenuItem menuItem)
        {
            // An id of -1 skips the restore. Otherwise the previous item returns to the normal
            // colour before the tapped item takes the selected colour.
            if (_lastItemId != -1)
            {
                SetTabItemTextColor(_lastItemId, _normalColor);
            }
            SetTabItemTextColor(menuItem.ItemId, _selectedColor);
            _lastItemId = menuItem.ItemId;
        }

        /// <summary>
        /// The reading tab is fixed at position 1; it is disabled and faded to half alpha (128)
        /// instead of hidden. Without the bottom bar there is no tab to change.
        /// </summary>
        private void SetStateForReadingNowTab()
        {
            if (_bottomNavMenuView == null)
            {
                return;
            }

            var isNeedToDisable = _tabbedPage.IsNeedToDisableReadingNowPage;
            // The listener treats item ids as indices into Children, so this tab is both child 1
            // and item id 1.
            var view = _bottomNavMenuView.GetChildAt(1) as BottomNavigationItemView;
            view.ItemData.SetEnabled(!isNeedToDisable);
            if (isNeedToDisable)
            {
                byte alpha = 128;
                // The dimmed colour keeps the normal RGB but uses alpha 128 out of 255, which is
                // about half opacity.
                Color bottomTabIconColor = new Color(_normalColor.R, _normalColor.G, _normalColor.B, alpha);
                SetColorsForReadingNowTab(view, alpha, bottomTabIconColor);
                // The "--disabled" suffix on the page's AutomationId exposes the disabled state
                // through the content description.
                view.ContentDescription = ((ExtendedTabbedPage)Element).Children[1].AutomationId + "--disabled";
            }
            else
            {
                // An alpha of 255 makes the icon fully opaque again.
                SetColorsForReadingNowTab(view, 255, _normalColor);
                view.ContentDescription = ((ExtendedTabbedPage)Element).Children[1].AutomationId;
            }
        }

        private void SetColorsForReadingNowTab(BottomNavigationItemView view, byte alpha, Color iconColor) 
        {
            SetTabItemTextColor(1, iconColor);
            view.ItemData.Icon.SetAlpha(alpha);
        }

        class CustomSelectedListener : Java.Lang.Object, BottomNavigationView.IOnNavigationItemSelectedListener
        {
            private const int readingNowIndex = 1;
            private ExtendedTabbedPageRenderer _renderer;

            public CustomSelectedListener(ExtendedTabbedPageRenderer renderer)
            {
                _renderer = renderer;
            }

            public bool OnNavigationItemSelected(IMenuItem item)
            {
                if (_renderer.Element == null)
                {
                    return false;
                }

                // The text colour moves to the tapped item even when it is the reading tab.
                _renderer.SetTextColor(item);
                int index = item.ItemId;
                if (index == readingNowIndex)
                {
                    _renderer.Element.CurrentPage = _renderer.Element.Children[index];
                    // Returning false tells BottomNavigationView not to show the item as selected,
                    // so the reading page opens while the bar's selection stays where it was.
                    return false;
                }

                // The page changes only when the tapped item differs from the bar's current
                // selection and its id is a valid index into Children. Returning true lets the bar
                // mark the item as selected.
                if (_renderer._bottomNavigationView.SelectedItemId != item.ItemId && _renderer.Element.Children.Count > item.ItemId)
                {
                    _renderer.Element.CurrentPage = _renderer.Element.Children[item.ItemId];
                }

                return true;
            }
        }
    }
}
