/*
 * Displays one book's details. The constructor gets a view model for the book id, binds it,
 * applies size-dependent styles at once and sets the offline banner. While the page is visible it
 * follows connectivity changes and logs a book-details analytics event each time it appears.
 */
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlvoVex.Controls;
using AlvoVex.Helpers;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Utilities;
using AlvoVex.ViewModels;

namespace AlvoVex.Views
{
	public partial class BookDetailsPage : OfflineLabelBasePage
	{
		/// <summary>
		/// Last size seen, so styles are reapplied only when it changes.
		/// </summary>
		private double width;
		private double height;

		private BookDetailsViewModel _viewModel;

		/// <summary>
		/// Resource keys that DynamicStyleHelper re-resolves whenever the size changes.
		/// </summary>
		private static readonly List<string> _dynamicStyles = new List<string>()
		{
			nameof(RsStyleDictionary.GeneralMediumButton),
			"PageWrapper", "ImageDimmensions", "BookNoOfflineWrapper", "BookNoOfflineLabelFrame", "BookNoOfflineLabel", "BookNoOfflineIcon", "BookTitle", "BookAuthors", "BookAvailability", "BookReadNow", "BookHeader", "BookDetails", "Separator"
		};

		protected override AppIsOfflineBar OfflineLabelControl => OfflineLabel;

		public BookDetailsPage(string bookId)
		{
			InitializeComponent();

			_viewModel = BookDetailsViewModel.GetBookDetailsViewModel(Navigation, bookId);
			_viewModel.Unsubscribe();

			BindingContext = _viewModel;

			// The fields start at 0, so 1 by 2 always differs and forces the first style pass
			// before any real layout.
			OnSizeAllocated(1, 2);

			InitOfflineLabelVisibility();
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
			if (width != this.width || height != this.height)
			{
				this.width = width;
				this.height = height;
				DynamicStyleHelper.SetDynamicStyles(this.Resources, _dynamicStyles);
			}
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Added here and removed in OnDisappearing, so repeated appearances never stack
			// handlers.
			Connectivity.ConnectivityChanged += ConnectivityChanged;

			_analyticsService.LogEvent(AnalyticsEvent.book_details, BaseAnalyticsService.GetBookProperties(_viewModel.BookModel));
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			Connectivity.ConnectivityChanged -= ConnectivityChanged;
		}

		void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
		{
			SetOfflineLabelVisibility(e.NetworkAccess, true);
		}
	}
}
