// Stand-in for Xamarin.Forms.Platform.Android's WebViewRenderer, FormsWebViewClient, EntryRenderer, ListView, CollectionView and cell renderers: the Forms controls on Android views.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Xamarin.Forms.Platform.Android;
using AEditText = Android.Widget.EditText;
using AListView = Android.Widget.ListView;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using AWebView = Android.Webkit.WebView;
using AWebViewClient = Android.Webkit.WebViewClient;

[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(WebViewRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(EntryRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.ListView), typeof(ListViewRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.CollectionView), typeof(CollectionViewRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.ViewCell), typeof(ViewCellRenderer))]

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Shows a Forms WebView in an Android WebView whose client is a FormsWebViewClient. A
    /// UrlWebViewSource is loaded when the element arrives and whenever Source changes.
    /// </summary>
    public class WebViewRenderer : ViewRenderer<WebView, AWebView>
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                var webView = new AWebView(Context);
                webView.SetWebViewClient(GetWebViewClient());
                SetNativeControl(webView);
            }
            if (e.NewElement != null)
            {
                Load();
            }
        }

        protected virtual FormsWebViewClient GetWebViewClient()
        {
            return new FormsWebViewClient(this);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
            {
                Load();
            }
        }

        void Load()
        {
            if (Element?.Source is UrlWebViewSource urlSource && !string.IsNullOrEmpty(urlSource.Url))
            {
                Control.LoadUrl(urlSource.Url);
            }
        }
    }

    /// <summary>
    /// Tells the Forms WebView when a page starts and finishes loading (Navigating, Navigated).
    /// </summary>
    public class FormsWebViewClient : AWebViewClient
    {
        WebViewRenderer _renderer;

        public FormsWebViewClient(WebViewRenderer renderer)
        {
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        }

        protected FormsWebViewClient(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public override void OnPageStarted(AWebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
            if (_renderer?.Element is IWebViewController controller)
            {
                controller.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url));
            }
        }

        public override void OnPageFinished(AWebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (_renderer?.Element is IWebViewController controller)
            {
                var result = view.LoadedResponse != null && view.LoadedResponse.StatusCode < 400 ? WebNavigationResult.Success : WebNavigationResult.Failure;
                controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, result));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _renderer = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Shows a Forms Entry in an Android EditText that shows the Entry's text.
    /// </summary>
    public class EntryRenderer : ViewRenderer<Entry, AEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                SetNativeControl(new AEditText(Context));
            }
            if (e.NewElement != null)
            {
                Control.Text = e.NewElement.Text;
                Control.InputType = e.NewElement.IsPassword ? InputTypes.ClassText | InputTypes.TextVariationPassword : InputTypes.ClassText;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Entry.TextProperty.PropertyName && Control != null)
            {
                Control.Text = Element.Text;
            }
        }
    }

    /// <summary>
    /// Shows a Forms ListView in an Android ListView with a row per item: each row is the view
    /// the cell's registered renderer makes. Rows are made again when the items change; a tap on
    /// a row (ItemClick) taps the item in Forms (ItemTapped, SelectedItem).
    /// </summary>
    public class ListViewRenderer : ViewRenderer<ListView, AListView>
    {
        readonly List<AView> _rows = new List<AView>();
        ITemplatedItemsList<Cell> _templatedItems;

        public ListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            if (_templatedItems != null)
            {
                ((INotifyCollectionChanged)_templatedItems).CollectionChanged -= OnItemsChanged;
                _templatedItems = null;
            }
            if (Control == null)
            {
                var listView = new AListView(Context);
                listView.ItemClick += OnItemClick;
                SetNativeControl(listView);
            }
            if (e.NewElement != null)
            {
                _templatedItems = ((ITemplatedItemsView<Cell>)e.NewElement).TemplatedItems;
                ((INotifyCollectionChanged)_templatedItems).CollectionChanged += OnItemsChanged;
                ResetRows();
            }
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ResetRows();
        }

        void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (Element != null && e.Position < _templatedItems.Count)
            {
                ((IListViewController)Element).NotifyRowTapped(e.Position, _templatedItems[e.Position]);
            }
        }

        /// <summary>
        /// Drops the rows made so far and lays the list out again, which makes the rows anew.
        /// </summary>
        void ResetRows()
        {
            DisposeRows();
            Control.Adapter = new RowAdapter(this);
            if (Control.Width > 0 && Control.Height > 0)
            {
                Control.Layout(Control.Left, Control.Top, Control.Right, Control.Bottom);
            }
        }

        void DisposeRows()
        {
            foreach (var row in _rows)
            {
                (row as IVisualElementRenderer)?.Dispose();
            }
            _rows.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_templatedItems != null)
                {
                    ((INotifyCollectionChanged)_templatedItems).CollectionChanged -= OnItemsChanged;
                    _templatedItems = null;
                }
                DisposeRows();
            }
            base.Dispose(disposing);
        }

        sealed class RowAdapter : BaseAdapter
        {
            readonly ListViewRenderer _renderer;

            public RowAdapter(ListViewRenderer renderer)
            {
                _renderer = renderer;
            }

            public override int Count => _renderer._templatedItems?.Count ?? 0;

            public override long GetItemId(int position)
            {
                return position;
            }

            public override AView GetView(int position, AView convertView, AViewGroup parent)
            {
                var cell = _renderer._templatedItems[position];
                var cellRenderer = Xamarin.Forms.Internals.Registrar.Registered.GetHandlerForObject<CellRenderer>(cell);
                var row = cellRenderer != null ? cellRenderer.GetCell(cell, convertView, parent, _renderer.Context) : new AView(_renderer.Context);
                _renderer._rows.Add(row);
                ((IListViewController)_renderer.Element).SendCellAppearing(cell);
                return row;
            }
        }
    }

    /// <summary>
    /// Shows a Forms CollectionView as a view group with one view per item of ItemsSource, made
    /// from the ItemTemplate with the item as its BindingContext, or the EmptyView when there are
    /// no items. The views are the CollectionView's logical children, so their renderers are this
    /// view's children; they are made again when ItemsSource or its items change, and laid out in
    /// rows of the grid's span across the CollectionView's width.
    /// </summary>
    public class CollectionViewRenderer : VisualElementRenderer<CollectionView>
    {
        readonly List<View> _views = new List<View>();
        INotifyCollectionChanged _items;

        public CollectionViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CollectionView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                ResetItems();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == ItemsView.ItemsSourceProperty.PropertyName || e.PropertyName == ItemsView.ItemTemplateProperty.PropertyName
                || e.PropertyName == ItemsView.EmptyViewProperty.PropertyName)
            {
                ResetItems();
            }
            else if (e.PropertyName == VisualElement.WidthProperty.PropertyName)
            {
                LayoutItems();
            }
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ResetItems();
        }

        void ResetItems()
        {
            RemoveItems();
            _items = Element.ItemsSource as INotifyCollectionChanged;
            if (_items != null)
            {
                _items.CollectionChanged += OnItemsChanged;
            }
            foreach (var item in Element.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var view = (View)Element.ItemTemplate.CreateContent();
                view.BindingContext = item;
                _views.Add(view);
            }
            if (_views.Count == 0 && Element.EmptyView is View emptyView)
            {
                _views.Add(emptyView);
            }
            foreach (var view in _views)
            {
                Element.AddLogicalChild(view);
            }
            LayoutItems();
        }

        void RemoveItems()
        {
            if (_items != null)
            {
                _items.CollectionChanged -= OnItemsChanged;
                _items = null;
            }
            foreach (var view in _views)
            {
                Element.RemoveLogicalChild(view);
            }
            _views.Clear();
        }

        /// <summary>
        /// Each row is as high as its tallest item; a layout other than a grid has one item a row.
        /// </summary>
        void LayoutItems()
        {
            if (Element.Width <= 0)
            {
                return;
            }
            var span = Element.ItemsLayout is GridItemsLayout grid ? Math.Max(1, grid.Span) : 1;
            var width = Element.Width / span;
            var top = 0.0;
            for (var first = 0; first < _views.Count; first += span)
            {
                var row = _views.Skip(first).Take(span).ToList();
                var height = row.Max(view => view.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height);
                for (var column = 0; column < row.Count; column++)
                {
                    row[column].Layout(new Rectangle(column * width, top, width, height));
                }
                top += height;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                RemoveItems();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Makes the Android view of a cell shown in a list.
    /// </summary>
    public class CellRenderer : IRegisterable
    {
        public AView GetCell(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            return GetCellCore(item, convertView, parent, context);
        }

        protected virtual AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            throw new NotSupportedException($"No view for a {item.GetType().Name}.");
        }
    }

    /// <summary>
    /// A ViewCell's view is the renderer of its View, made afresh unless the recycled view already
    /// renders that View, and laid out at the list's width and the cell's (or the View's) height.
    /// </summary>
    public class ViewCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            var view = ((ViewCell)item).View;
            if (convertView is IVisualElementRenderer recycled)
            {
                if (recycled.Element == view)
                {
                    return convertView;
                }
                recycled.Dispose();
            }
            var width = parent != null && parent.Width > 0 ? context.FromPixels(parent.Width) : Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Width / Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
            var renderer = Platform.CreateRendererWithContext(view, context);
            var height = item.Height > 0 ? item.Height : view.Measure(width, double.PositiveInfinity, MeasureFlags.IncludeMargins).Request.Height;
            view.Layout(new Rectangle(0, 0, width, height));
            return renderer.View;
        }
    }
}
