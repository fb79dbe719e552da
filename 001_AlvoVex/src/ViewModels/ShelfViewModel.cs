/*
 * Backs the shelf page. It keeps an observable list of BookItemViewModel items in step with the
 * user's books and routes taps, action-sheet choices and download controls to them. Initialize
 * fills the list first from the local database and then from GetSubscriptions. SetBookSource
 * merges each result into the existing items by id rather than rebuilding the list. After each
 * merge and on app resume, pending or suspended downloads are resumed, or marked paused when
 * offline. Services come from DependencyService in ResolveDependencies, while navigation and
 * alerts use members of BaseViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlvoVex.Extensions;
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class ShelfViewModel : BaseViewModel
    {
        /// <summary>
        /// The action-sheet entries are built once in the constructor and reused on every sheet.
        /// ShowBookActionSheet pairs each entry with its handler by list position.
        /// </summary>
        private readonly ActionSheetModel _readActionSheetModel;
        private readonly ActionSheetModel _showDeatilsActionSheetModel;
        private readonly ActionSheetModel _deleteOfflineContentActionSheetModel;
        private readonly bool _isTablet;
        private ILoginService _loginService;
        private IBookService _bookService;
        private ITracingService _tracingService;
        private ICommand _itemSelectedCommand;
        private ICommand _refreshCommand;
        private ObservableCollection<BookItemViewModel> _booksSource;
        private bool _hasNoItemsVisible;
        private bool _hasItemsVisible;
        private bool _isRefreshing;

        public ShelfViewModel(INavigation navigation, bool isTablet = false) : base(navigation)
        {
            PageTitle = StringResources.MyShelfPageTitle;
            _readActionSheetModel = new ActionSheetModel(StringResources.ReadOption, (Color)Application.Current.Resources["ActionSheetNormalTextColor"], "ic_action_sheet_read");
            _showDeatilsActionSheetModel = new ActionSheetModel(StringResources.DetailsOption, (Color)Application.Current.Resources["ActionSheetNormalTextColor"], "ic_action_sheet_details");
            _deleteOfflineContentActionSheetModel = new ActionSheetModel(StringResources.DeleteDownloadOption, (Color)Application.Current.Resources["ActionSheetNormalTextColor"], "ic_action_sheet_remove");
            _isTablet = isTablet;
            HasNoItemsVisible = false;
            HasItemsVisible = true;
            // This reads _loginService, so that field must already be set when the constructor
            // body runs. BooksSource is not yet assigned at this point.
            SetBannerVisibilityIfNeeded();

            BooksSource = new ObservableCollection<BookItemViewModel>();
        }

        public ICommand ItemSelectedCommand
        {
            get
            {
                // Built on first access and cached. A tap on anything other than a
                // BookItemViewModel is ignored.
                _itemSelectedCommand = _itemSelectedCommand ?? new Command((obj) =>
                {
                    if (obj is BookItemViewModel bookViewModelTapped)
                    {
                        ReadBook(bookViewModelTapped);
                    }
                });
                return _itemSelectedCommand;
            }
        }

        public ICommand RefreshBooksCommand
        {
            get
            {
                _refreshCommand = _refreshCommand ?? new Command(async () =>
                {
                    // IsRefreshing is raised before the fetch and cleared only after the merge, so
                    // the refresh indicator covers the whole update.
                    _tracingService.AddEntry(TraceEntry.RefreshBookList);
                    IsRefreshing = true;
                    SetBookSource(await TryToUpdateBooksWithInternet());
                    IsRefreshing = false;
                });
                return _refreshCommand;
            }
        }

        public ObservableCollection<BookItemViewModel> BooksSource
        {
            get { return _booksSource; }
            set
            {
                SetProperty(ref _booksSource, value);
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification; its value is set once from the
        /// constructor.
        /// </summary>
        public bool DownloadBannerShouldBeVisible { get; set; }

        public bool HasNoItemsVisible
        {
            get { return _hasNoItemsVisible; }
            set
            {
                SetProperty(ref _hasNoItemsVisible, value);
            }
        }

        public bool HasItemsVisible
        {
            get { return _hasItemsVisible; }
            set
            {
                SetProperty(ref _hasItemsVisible, value);
            }
        }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                SetProperty(ref _isRefreshing, value);
            }
        }

        public override async Task Initialize()
        {
            // Local books are shown first so the shelf is not empty while the network call runs.
            // The second merge then adds, updates or removes items to match the subscription list.
            List<BookRealmModel> booksFromDatabase = GetBooksFromDatabase();
            SetBookSource(booksFromDatabase);
            SetBookSource(await TryToUpdateBooksWithInternet());
        }

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();
            _loginService = DependencyService.Resolve<ILoginService>();
            _bookService = DependencyService.Resolve<IBookService>();
            _tracingService = DependencyService.Resolve<ITracingService>();
        }

        private async Task<List<BookRealmModel>> TryToUpdateBooksWithInternet()
        {
            return await GetBooksList();
        }

        private async Task<List<BookRealmModel>> GetBooksList()
        {
            return await _bookService.GetSubscriptions();
        }

        private List<BookRealmModel> GetBooksFromDatabase()
        {
            return _bookService.GetBooksFromDatabase();
        }

        /// <summary>
        /// A null list is ignored and leaves the shelf as it is. Otherwise items are matched by Id
        /// against PlatformOwnedBookId. Matched items get the new model, unmatched books get new
        /// items, and items with no matching book are unsubscribed and removed. Example: shelf ids
        /// {1, 2} and books {2, 3}. Item 2 is updated, item 3 is added and item 1 is removed,
        /// giving {2, 3}.
        /// </summary>
        private void SetBookSource(IEnumerable<BookRealmModel> books)
        {
            if (books == null)
            {
                return;
            }
            // Existing items are updated before new ones are created, and the stale list is taken
            // before any add, so neither step sees the other's changes.
            UpdateExistingViewModels(books);
            var newBookViewModels = GetNewViewModels(books);
            var oldBookViewModels = GetOldViewModels(books);

            foreach (var newVm in newBookViewModels)
            {
                BooksSource.Add(newVm);
            }
            // oldBookViewModels is a separate list, so removing from BooksSource inside this loop
            // does not disturb the iteration.
            var howManyBooksViewModelsToRemove = oldBookViewModels.Count();
            for (var i = 0; i < howManyBooksViewModelsToRemove; i++)
            {
                oldBookViewModels[i].Unsubscribe();
                BooksSource.Remove(oldBookViewModels[i]);
            }
            ClearOrResumeUnfinishedDownloads(BooksSource.ToList());

            foreach (var book in BooksSource)
            {
                book.NotifyIfPropertyChanged();
            }
            // The two visibility flags are always opposite: an empty shelf shows the placeholder,
            // otherwise the list is shown.
            var isEmpty = BooksSource.Count == 0;
            HasItemsVisible = !isEmpty;
            HasNoItemsVisible = isEmpty;
        }

        public void OnAppResume()
        {
            ClearOrResumeUnfinishedDownloads(BooksSource.ToList());
        }

        /// <summary>
        /// Only DownloadSuspended and DownloadPending items are touched. The offline alert is
        /// suppressed, since the callers are the merge and app resume rather than a tap.
        /// </summary>
        private void ClearOrResumeUnfinishedDownloads(List<BookItemViewModel> books)
        {
            foreach (var book in books)
            {
                Console.WriteLine($"DOWNLOAD RESUME: {book.BookState}");
                if (book.BookState == BookState.DownloadSuspended || book.BookState == BookState.DownloadPending)
                {
                    PauseResumeDownloadBook(book, false);
                }
            }
        }

        /// <summary>
        /// A book counts as new when no current item has an Id equal to its PlatformOwnedBookId.
        /// Each new item receives this view model's callbacks for the action sheet, deletion and
        /// pause/resume.
        /// </summary>
        private List<BookItemViewModel> GetNewViewModels(IEnumerable<BookRealmModel> books)
        {
            return books
                .Where(newBook => BooksSource.FirstOrDefault(oldBookVm => oldBookVm.Id == newBook.PlatformOwnedBookId) == null)
                .Select(book => new BookItemViewModel(book, ShowBookActionSheet, DeleteOfflineContent, PauseResumeDownloadBook, _isTablet))
                .ToList();
        }

        private void UpdateExistingViewModels(IEnumerable<BookRealmModel> books)
        {
            foreach (var book in books)
            {
                BooksSource.FirstOrDefault(vm => vm.Id == book.PlatformOwnedBookId)?.UpdateDataModel(book);
            }
        }

        private List<BookItemViewModel> GetOldViewModels(IEnumerable<BookRealmModel> books)
        {
            return BooksSource
                .Where(vm => books.FirstOrDefault(book => book.PlatformOwnedBookId == vm.Id) == null)
                .ToList();
        }

        /// <summary>
        /// A book already in a readable state is opened instead of toggled. When offline, the item
        /// is marked paused and the alert appears only when requested. When online, the item
        /// toggles its own download.
        /// </summary>
        private void PauseResumeDownloadBook(BookItemViewModel bookItemViewModel, bool shouldShowOfflineAlert)
        {
            if (bookItemViewModel.BookState.IsReadonly())
            {
                bookItemViewModel.ReadBook(_navigation);
                return;
            }
            var isOffline = Connectivity.NetworkAccess != NetworkAccess.Internet;
            if (isOffline)
            {
                bookItemViewModel.SetPauseBookStatus();
                if (!shouldShowOfflineAlert)
                {
                    return;
                }
                ShowOfflineMessage(StringResources.DownloadOfflineMessage);
            }
            else
            {
                bookItemViewModel.PauseResumeDownloadOfflineContent();
            }
        }

        /// <summary>
        /// Signature shared by the handlers that ShowBookActionSheet can invoke.
        /// </summary>
        delegate void MenuAction(BookItemViewModel bookItemViewModel);

        protected async void ShowBookActionSheet(BookItemViewModel bookViewModel)
        {
            var showActionSheet = DependencyService.Get<IShowActionSheet>();
            if (showActionSheet == null)
            {
                return;
            }
            // buttonNames and actionsDelegates are parallel lists: the index the sheet returns
            // selects the handler. Every Add to one list therefore needs a matching Add to the
            // other, in the same order.
            List<ActionSheetModel> buttonNames = new List<ActionSheetModel>();
            var actionsDelegates = new List<MenuAction>();
            var state = bookViewModel.BookModel.BookState;
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // Read is offered when online or fully downloaded, but never while downloading.
            // Example: offline and Downloaded shows Read, while online and Downloading hides it.
            if ((isOnline || state == BookState.Downloaded) && state != BookState.Downloading)
            {
                buttonNames.Add(_readActionSheetModel);
                actionsDelegates.Add(ReadBook);
            }
            buttonNames.Add(_showDeatilsActionSheetModel);
            actionsDelegates.Add(ShowBookDetails);
            // Details is always offered. Deleting offline content needs a connection and a state
            // that permits deletion.
            if (isOnline && state.IsPossibleToDelete())
            {
                buttonNames.Add(_deleteOfflineContentActionSheetModel);
                actionsDelegates.Add(DeleteOfflineContent);
            }
            var result = await showActionSheet.ShowActionSheet(buttonNames);
            if (bookViewModel != null)
            {
                actionsDelegates[result].Invoke(bookViewModel);
            }
        }

        /// <summary>
        /// Shows the download banner only the first time for each signed-in email. The key is
        /// recorded in Application.Current.Properties, so later instances find it and hide the
        /// banner.
        /// </summary>
        private void SetBannerVisibilityIfNeeded()
        {
            var properties = Application.Current.Properties;
            var key = PreferencesConstants.IsBannerShownKey(_loginService.GetSavedAuthenticationModel().Email);
            if (!properties.ContainsKey(key))
            {
                DownloadBannerShouldBeVisible = true;
                properties[key] = true;
            }
            else
            {
                DownloadBannerShouldBeVisible = false;
            }
        }

        /// <summary>
        /// An id that is not on the shelf does nothing.
        /// </summary>
        public void ReadBook(long bookId)
        {
            var book = BooksSource.FirstOrDefault(b => b.Id == bookId);
            if (book != null)
            {
                ReadBook(book);
            }
        }

        public void ReadBook(BookItemViewModel bookItemViewModel)
        {
            bookItemViewModel.ReadBook(_navigation);
        }

        protected void ShowBookDetails(BookItemViewModel bookItemViewModel)
        {
            _tracingService.AddEntry(TraceEntry.BookDetails);
            // Opens the details page modally using the book's CompositePK. The push is not
            // awaited.
            _navigation.PushModalAsync(new BookDetailsPage(bookItemViewModel.BookModel.CompositePK));
        }

        /// <summary>
        /// Deletion runs only after the user confirms. The state is checked when the user confirms,
        /// not when the dialog opens.
        /// </summary>
        protected void DeleteOfflineContent(BookItemViewModel bookItemViewModel)
        {
            ShowRemoveFromDownloadAcceptMessage(async () =>
            {
                if (!bookItemViewModel.BookState.IsPossibleToDelete())
                {
                    return;
                }
                await bookItemViewModel.DeleteOfflineContent();
            });
        }

        /// <summary>
        /// Each item is set to NotDownloaded before its content is deleted, and the deletions run
        /// one after another.
        /// </summary>
        public async Task DeleteAllOfflineContent()
        {
            foreach (var bookItemViewModel in BooksSource)
            {
                bookItemViewModel.BookState = BookState.NotDownloaded;
                await bookItemViewModel.DeleteOfflineContent();
            }
        }

        private void ShowOfflineMessage(string message)
        {
            var alertModel = new AlertModel(message, StringResources.YouAreOfflineTitle)
            {
                Mode = AlertModel.ModeType.Single
            };
            _messagingCenterService.ShowAlert(alertModel);
        }

        private void ShowRemoveFromDownloadAcceptMessage(Action action)
        {
            var actionAlertModel = new ActionAlertModel(action, StringResources.RemoveOfflineContentAlertMessage, StringResources.RemoveOfflineContentAlertTitle, StringResources.Cancel, StringResources.RemoveButtonText);
            _messagingCenterService.ShowAlertWithTwoActions(actionAlertModel);
        }
    }
}
