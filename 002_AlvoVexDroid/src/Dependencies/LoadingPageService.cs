using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AlvoVex.Controls;
using AlvoVex.Interfaces;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Xamarin.Forms.Application;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

[assembly: Dependency(typeof(AlvoVex.Droid.Dependencies.LoadingPageService))]
namespace AlvoVex.Droid.Dependencies
{
    public class LoadingPageService : ILoadingPageService
    {
        private View _nativeView;
        private Dialog _dialog;
        private double _width;
        private double _height;
        private Page _mainPage;
        private ContentPage _loadingPage;

        /// <summary>
        /// A null page leaves the previous state untouched.
        /// </summary>
        public void InitLoadingPage(ContentPage loadingPage)
        {
            if (loadingPage != null)
            {
                _mainPage = Application.Current.MainPage;
                _loadingPage = loadingPage;
                // Parenting to the main page lets the loading page resolve app resources and
                // styles.
                _loadingPage.Parent = _mainPage;
                _nativeView = GetNativeView();
            }
        }

        public void ShowLoading()
        {
            // Each call builds a new page and dialog; a second Show before Hide leaves the first
            // dialog unreachable and subscribes the size handler twice.
            var loadingPage = new LoadingPage();
            InitLoadingPage(loadingPage);
            _mainPage.SizeChanged += MainPageSizeChanged;
            CreateDialog();
            _dialog?.Show();
        }

        public void HideLoading()
        {
            _dialog?.Dismiss();
            _mainPage.SizeChanged -= MainPageSizeChanged;
            Xamarin.Forms.Platform.Android.Platform.GetRenderer(_loadingPage)?.Dispose();
        }

        /// <summary>
        /// Rebuilds the view when the main page size differs from the stored width and height,
        /// which handles rotation between portrait and landscape.
        /// </summary>
        private void MainPageSizeChanged(object sender, EventArgs e)
        {
            // SA-780 changes. Bottom nav view was appearing on the main loading page view.
            // The reason is that landscape and portrait mode of app have height difference and 
            // we are not considering that difference as we are only taking width and height of main screen.
            // Added condition to check width or height difference and prompt their difference.
            if (_width != _mainPage.Width || _height != _mainPage.Height)
            {
                _nativeView = GetNativeView();
                _dialog.SetContentView(_nativeView);
            }
        }

        private View GetNativeView()
        {
            // The page must be laid out at the main page size before rendering, otherwise the
            // native view has no size. The size is kept, and the page's previous renderer is
            // disposed.
            _width = _mainPage.Width;
            _height = _mainPage.Height;
            _loadingPage.Layout(new Rectangle(0, 0, _mainPage.Width, _mainPage.Height));
            Xamarin.Forms.Platform.Android.Platform.GetRenderer(_loadingPage)?.Dispose();
            var renderer = Xamarin.Forms.Platform.Android.Platform.CreateRendererWithContext(_loadingPage, MainActivity.Context);
            Xamarin.Forms.Platform.Android.Platform.SetRenderer(_loadingPage, renderer);
            return renderer.View;
        }

        private void CreateDialog()
        {
            _dialog = new Dialog(MainActivity.Context);
            _dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            // Not cancelable, so the back button cannot dismiss the overlay; only HideLoading can.
            _dialog.SetCancelable(false);
            _dialog.SetContentView(_nativeView);
            var window = _dialog.Window;
            window.SetLayout(WindowManagerLayoutParams.MatchParent, WindowManagerLayoutParams.MatchParent);
            // Full size, no dimming and a transparent background, so only the loading page itself
            // covers the screen.
            window.ClearFlags(WindowManagerFlags.DimBehind);
            window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
        }
    }
}
