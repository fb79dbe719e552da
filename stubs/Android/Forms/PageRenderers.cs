// Stand-in for Xamarin.Forms.Platform.Android.AppCompat's TabbedPageRenderer and NavigationPageRenderer: a TabbedPage as a tab bar over the current tab's page, a NavigationPage with the app's toolbar.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Google.Android.Material.BottomNavigation;
using Xamarin.Forms.Platform.Android.AppCompat;
using AndroidSpecific = Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using ARelativeLayout = Android.Widget.RelativeLayout;

[assembly: Xamarin.Forms.Platform.Android.ExportRenderer(typeof(Xamarin.Forms.TabbedPage), typeof(TabbedPageRenderer))]
[assembly: Xamarin.Forms.Platform.Android.ExportRenderer(typeof(Xamarin.Forms.NavigationPage), typeof(NavigationPageRenderer))]

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>
    /// With the toolbar at the bottom, the view is a RelativeLayout holding the page frame and a
    /// BottomNavigationView with one item per tab (item id = tab position, title and icon from the
    /// page); at the top, the TabLayout of FormsAppCompatActivity.TabLayoutResource above the
    /// frame. The frame shows the current page's renderer, made when the page first shows.
    /// Selecting an item makes its page current, and a new current page selects its item.
    /// </summary>
    public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>, BottomNavigationView.IOnNavigationItemSelectedListener
    {
        readonly Dictionary<Page, IVisualElementRenderer> _pageRenderers = new Dictionary<Page, IVisualElementRenderer>();
        FrameLayout _frameLayout;
        BottomNavigationView _bottomNavigationView;

        public TabbedPageRenderer(Context context) : base(context)
        {
        }

        protected override bool ManageChildRenderers => false;

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                ((INotifyCollectionChanged)e.OldElement.Children).CollectionChanged -= OnChildrenChanged;
                RemoveAllViews();
                DisposePageRenderers();
            }
            if (e.NewElement == null)
            {
                return;
            }

            // Only the current page's renderer lives in this frame, and the user cannot swipe
            // between tabs. Xamarin.Forms instead keeps the pages as fragments in a ViewPager,
            // which with top tabs can be swiped through.
            _frameLayout = new FrameLayout(Context);
            if (AndroidSpecific.TabbedPage.GetToolbarPlacement(e.NewElement) == AndroidSpecific.ToolbarPlacement.Bottom)
            {
                var relativeLayout = new ARelativeLayout(Context);
                _bottomNavigationView = new BottomNavigationView(Context);
                relativeLayout.AddView(_frameLayout);
                relativeLayout.AddView(_bottomNavigationView);
                AddView(relativeLayout);
                _bottomNavigationView.SetOnNavigationItemSelectedListener(this);
                FillMenu();
            }
            else
            {
                var linearLayout = new LinearLayout(Context);
                if (FormsAppCompatActivity.TabLayoutResource != 0)
                {
                    LayoutInflater.From(Context).Inflate(FormsAppCompatActivity.TabLayoutResource, linearLayout);
                }
                linearLayout.AddView(_frameLayout);
                AddView(linearLayout);
            }
            ((INotifyCollectionChanged)e.NewElement.Children).CollectionChanged += OnChildrenChanged;
            ShowCurrentPage();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == nameof(TabbedPage.CurrentPage))
            {
                ShowCurrentPage();
            }
        }

        public bool OnNavigationItemSelected(IMenuItem item)
        {
            if (Element == null || item.ItemId < 0 || item.ItemId >= Element.Children.Count)
            {
                return false;
            }
            Element.CurrentPage = Element.Children[item.ItemId];
            return true;
        }

        void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var page in new List<Page>(_pageRenderers.Keys))
            {
                if (!Element.Children.Contains(page))
                {
                    _pageRenderers[page].Dispose();
                    _pageRenderers.Remove(page);
                }
            }
            FillMenu();
            ShowCurrentPage();
        }

        void FillMenu()
        {
            if (_bottomNavigationView == null)
            {
                return;
            }
            var menu = _bottomNavigationView.Menu;
            // Items are only appended, starting from the menu's current size, so removed or
            // retitled pages keep their old items. Xamarin.Forms clears and rebuilds the bottom
            // menu from the children whenever they change.
            for (var i = menu.Size(); i < Element.Children.Count; i++)
            {
                var page = Element.Children[i];
                menu.Add(0, i, i, page.Title).SetIcon(GetIcon(page));
            }
        }

        /// <summary>
        /// A page's icon file names a drawable of the app (its name without the extension); null
        /// when the app has none.
        /// </summary>
        Drawable GetIcon(Page page)
        {
            if (!(page.IconImageSource is FileImageSource fileSource) || string.IsNullOrEmpty(fileSource.File))
            {
                return null;
            }
            var resources = Context.Resources;
            var id = resources.GetIdentifier(Path.GetFileNameWithoutExtension(fileSource.File), "drawable", Context.PackageName);
            return id != 0 ? new BitmapDrawable(resources.GetFilePath(id, "drawable", Path.GetExtension(fileSource.File))) : null;
        }

        void ShowCurrentPage()
        {
            var page = Element?.CurrentPage;
            if (page == null || _frameLayout == null)
            {
                return;
            }
            if (!_pageRenderers.TryGetValue(page, out var renderer))
            {
                renderer = Platform.CreateRendererWithContext(page, Context);
                _pageRenderers[page] = renderer;
            }
            if (renderer.View.Parent != _frameLayout)
            {
                _frameLayout.RemoveAllViews();
                renderer.View.Parent?.RemoveView(renderer.View);
                _frameLayout.AddView(renderer.View);
            }
            var index = Element.Children.IndexOf(page);
            if (_bottomNavigationView != null && index >= 0 && _bottomNavigationView.SelectedItemId != index)
            {
                _bottomNavigationView.SelectedItemId = index;
            }
        }

        void DisposePageRenderers()
        {
            foreach (var renderer in _pageRenderers.Values)
            {
                renderer.Dispose();
            }
            _pageRenderers.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Element != null)
                {
                    ((INotifyCollectionChanged)Element.Children).CollectionChanged -= OnChildrenChanged;
                }
                DisposePageRenderers();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A NavigationPage: the toolbar inflated from FormsAppCompatActivity.ToolbarResource, and
    /// the renderers of its pages.
    /// </summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
            // The toolbar is inflated once, when the first element arrives, and gets no title,
            // back button or toolbar items here. Xamarin.Forms fills the toolbar from the current
            // page and shows each pushed page as a fragment.
            if (e.OldElement == null && FormsAppCompatActivity.ToolbarResource != 0)
            {
                AddView(LayoutInflater.From(Context).Inflate(FormsAppCompatActivity.ToolbarResource, null));
            }
        }
    }
}
