/*
 * Builds a ShelfViewModel, binds it to the page, and relays app-wide MessagingCenter messages for
 * deleting offline content, signing out and resuming to it. Sign-out removes those subscriptions
 * and each listed book's, and books open through the view model either from a list tap or from an
 * id given to OpenBook.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShelfPage : OfflineLabelBasePage, Interfaces.IOpenBookPage
    {
        private ViewModels.ShelfViewModel viewModel;

        public ShelfPage()
        {
            InitializeComponent();

            viewModel = new ViewModels.ShelfViewModel(Navigation, false);

            BindingContext = viewModel;

            MessagingCenter.Subscribe<object>(this, "DeleteOfflineContentKey", async (obj) => {
                await viewModel.DeleteAllOfflineContent();
            });

            MessagingCenter.Subscribe<object>(this, "SignOutKey", (object obj) => {
                OnSignOut();
            });

            MessagingCenter.Subscribe<object>(this, "OnAppResumeKey", (object obj) => {
                viewModel.OnAppResume();
            });

            InitOfflineLabelVisibility();
        }

        public void OnSignOut()
        {
            Unsubscribe();

            // These keys must match the Subscribe strings exactly, or the handlers stay registered
            // after sign-out.
            MessagingCenter.Unsubscribe<object>(this, "DeleteOfflineContentKey");
            MessagingCenter.Unsubscribe<object>(this, "SignOutKey");
            MessagingCenter.Unsubscribe<object>(this, "OnAppResumeKey");

            foreach (var book in viewModel.BooksSource)
            {
                book.Unsubscribe();
            }
        }

        public void OpenBook(long id)
        {
            viewModel.ReadBook(id);
        }

        protected override Controls.AppIsOfflineBar OfflineLabelControl => OfflineLabel;

        void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Clearing the selection lets the same book be tapped again; it also raises this
            // handler with a null item, which the type check below skips.
            ItemsListView.SelectedItem = null;

            if (args.SelectedItem is ViewModels.BookItemViewModel item)
            {
                viewModel.ReadBook(item);
            }
        }
    }
}
