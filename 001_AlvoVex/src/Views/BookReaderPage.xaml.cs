/*
 * Hosts the book reader. The constructor binds a view model built from the viewer model and
 * records the book's id as the last one read. Each appearance logs a read event, starts loading
 * and adjusts iOS padding, while disappearing traces the closure and points the reader at a blank
 * page.
 */
using System;
using AlvoVex.Controls;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookReaderPage : BasePage
    {
        private BookReaderViewModel _viewModel;

        public BookReaderPage(MobileViewerModel mobileViewerModel)
        {
            InitializeComponent();

            _viewModel = new BookReaderViewModel(Navigation, mobileViewerModel);
            BindingContext = _viewModel;

            DependencyService.Resolve<Xamarin.Essentials.Interfaces.IPreferences>()
                .Set(
                    PreferencesConstants.LastReadingBookIdKey,
                    mobileViewerModel.PlatformOwnedBookId
                );
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The analytics properties come from the view model's book model, so the constructor
            // must have built it first.
            _analyticsService.LogEvent(
                AnalyticsEvent.book_read,
                BaseAnalyticsService.GetBookProperties(_viewModel.GetBookModel())
            );

            _viewModel.StartLoad();

            var padding = this.On<iOS>().SafeAreaInsets();
            // Example: insets of top 44 and bottom 34 give padding top 0 and bottom -34; with no
            // bottom inset, padding is left untouched.
            if (padding.Bottom > 0)
            {
                padding.Top = 0;
                padding.Bottom = -padding.Bottom;
                Padding = padding;
            }
        }

        protected override void OnDisappearing()
        {
            try
            {
                DependencyService.Resolve<ITracingService>()?.AddEntry(TraceEntry.ReaderPageDisappearing);
                ReviewServiceHelper.RegisterReaderClosure();

                // Loading is switched off while the URL changes to a blank page, then switched
                // back on.
                _viewModel.ShouldStartLoad = false;
                _viewModel.ReaderIndexUrl = "about:blank";
                _viewModel.ShouldStartLoad = true;
            }
            catch (Exception e)
            {
                // Errors are tracked instead of thrown, so base.OnDisappearing still runs.
                _errorTrackerService.TrackError(e);
            }

            base.OnDisappearing();
        }
    }
}
