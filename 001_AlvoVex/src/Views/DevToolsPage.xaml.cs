/*
 * Builds a modal debug page that lists diagnostic values and test actions in a list view. The
 * constructor fills Items once, reading each review flag and setting at that moment, so the values
 * shown don't refresh while the page is open. Tapping a row runs its Action if it has one, then
 * clears the selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DevToolsPage : ContentPage
	{
		/// <summary>
		/// One list row. Action stays null for rows that only display a value.
		/// </summary>
		public class Item
		{
			public string Text
			{
				get;
				set;
			}
			public string Detail
			{
				get;
				set;
			}

			public Action Action
			{
				get;
				set;
			}

			public override string ToString()
			{
				return Text;
			}
		}

		public ObservableCollection<Item> Items { get; set; }

		public DevToolsPage()
		{
			InitializeComponent();

			Items = new ObservableCollection<Item>
			{
				new Item
				{
					Text = "AppStartCount",
					Detail = ReviewServiceHelper.AppStartCount.ToString()
				},
				new Item
				{
					Text = "HasClosedReaderOnce",
					Detail = ReviewServiceHelper.HasClosedReaderOnce.ToString(),
				},
				new Item
				{
					Text = "Has30DaysPassedSinceLastReviewPrompt",
					Detail = ReviewServiceHelper.Has30DaysPassedSinceLastReviewPrompt.ToString()
				},
				new Item
				{
					Text = "HasLessThanThreeReviewShownPastYear",
					Detail = ReviewServiceHelper.HasLessThanThreeReviewShownPastYear.ToString()
				},
				new Item
				{
					Text = "ShouldShowReview",
					Detail = ReviewServiceHelper.ShouldShowReview.ToString()
				},
				new Item
				{
					Text = "ShowAppPreReviewPopup()",
					Detail = "Force In-App Review flow",
					Action = () => ReviewServiceHelper.ShowAppPreReviewPopup(Navigation)
				},
				new Item
				{
					Text = "ShowAppPreReviewPopup()",
					Detail = "Force In-App Review flow in 10 seconds",
					Action = async () =>
					{
						// The tap handler returns at once, and the popup opens 10000 ms (10
						// seconds) later using this page's Navigation.
						await Task.Delay(10000);
						ReviewServiceHelper.ShowAppPreReviewPopup(Navigation);
					}
				},
				new Item
				{
					Text = "GC.Collect()",
					Detail = "Forces an immediate garbage collection of all generations.",
					Action = () => GC.Collect()
				},
				new Item
				{
					Text = "Settings.PlatformBaseAddress",
					Detail = Settings.PlatformBaseAddress
				}
			};

			ItemsListView.ItemsSource = Items;

			// The back button closes the page with PopModalAsync, so the page expects to be shown
			// modally.
			PageHeader.BackButtonCommand = new Command(() => Navigation.PopModalAsync());
        }

		void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (e.Item == null)
			{
				return;
			}

			var item = e.Item as Item;

			// Display-only rows have no Action, so nothing runs. A tapped object that isn't an
			// Item is ignored through the as-cast. Clearing SelectedItem afterwards removes the
			// selection highlight.
			item?.Action?.Invoke();

			((ListView)sender).SelectedItem = null;
		}

		public System.Windows.Input.ICommand BackButtonCommand { get; }
	}
}
