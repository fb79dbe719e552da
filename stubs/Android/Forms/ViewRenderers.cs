// Stand-in for Xamarin.Forms.Platform.Android's WebViewRenderer, FormsWebViewClient, EntryRenderer and cell renderers: the Forms controls on Android views.
using System;
using System.ComponentModel;
using Android.Content;
using Android.Runtime;
using Android.Text;
using Xamarin.Forms.Platform.Android;
using AEditText = Android.Widget.EditText;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using AWebView = Android.Webkit.WebView;
using AWebViewClient = Android.Webkit.WebViewClient;

[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(WebViewRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(EntryRenderer))]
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
    /// renders that View.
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
            return Platform.CreateRendererWithContext(view, context).View;
        }
    }
}
