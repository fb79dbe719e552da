/*
 * Wraps one stored book record for display as a shelf item or a details screen, deriving its
 * title, author line, access text, state icons and progress from the record. Downloads run through
 * the shared download manager: the item subscribes to its BookDownloaded event, filters events by
 * book id, and listens to the progress object returned when a download is queued. Reading opens
 * the book offline from saved content or online through the book service, with alerts for expiry,
 * offline state and errors. Callers refresh an existing item with UpdateDataModel followed by
 * NotifyIfPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlvoVex.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;

namespace AlvoVex.ViewModels
{
    public class BookItemViewModel : BaseViewModel
    {
        public BookRealmModel BookModel { get; set; }

        public long Id { get; set; }

        public string Title { get; set; }

        public string AuthorsDisplayString { get; set; }

        public string AccessDisplayString { get; set; }

        public string ImageUrl { get; set; }

        public bool WarningMessageShouldBeVisible { get; set; }

        public bool DownloadedImageShouldBeVisible
        {
            get => BookState == BookState.Downloaded;
        }

        public bool NonDownloadedImageShouldBeVisible
        {
            get => BookState == BookState.NotDownloaded;
        }

        public bool NonDownloadableImageShouldBeVisible
        {
            // Also true for any book not marked for offline download, whatever its state. The
            // BookState setter raises no change for this property.
            get => BookState == BookState.OnlineOnly || !BookModel.DownloadForOffline;
        }

        public bool ProgressBarShouldBeVisible
        {
            get => _progressBarShouldBeVisible;
            set => SetProperty(ref _progressBarShouldBeVisible, value);
        }

        public bool ShouldDisplayAuthorsLine
        {
            get => !string.IsNullOrEmpty(AuthorsDisplayString);
        }

        public BookState BookState
        {
            get => _bookState;
            set
            {
                // Keeps the record's state in step with the view model, so BookModel must already
                // be set. The two visibility flags are re-announced because they are computed from
                // this value.
                SetProperty(ref _bookState, value);
                BookModel.BookState = value;

                OnPropertyChanged(nameof(DownloadedImageShouldBeVisible));
                OnPropertyChanged(nameof(NonDownloadedImageShouldBeVisible));
            }
        }

        /// <summary>
        /// Fraction of offline items already saved. For example, 3 saved of 12 URLs gives 0.25.
        /// Each read deserializes the JSON and queries Realm. An empty URL list gives 0.
        /// </summary>
        public double LastProgress
        {
            get
            {
                if (string.IsNullOrEmpty(BookModel.OfflineUrlsJSON))
                {
                    return 0;
                }

                var urls = JsonConvertHelper.DeserializeObject<List<OfflineUrl>>(BookModel.OfflineUrlsJSON);
                // The cast to double avoids integer division, which would turn 3 / 12 into 0.
                return urls.Count == 0 ? 0 : (double)GetSavedItemsCount() / urls.Count;
            }
        }

        public double CardHeight
        {
            get => _cardHeight;
            set => SetProperty(ref _cardHeight, value);
        }

        #region commands

        public ICommand ShowBookActionSheetCommand
        {
            // Each command invokes the delegate supplied to the constructor with this item; the
            // pause/resume command passes true as the second argument.
            get => _showBookActionSheetCommand ??
                   (_showBookActionSheetCommand = new Command(() => _showBookActionSheetAction(this)));
        }

        public ICommand ResumePauseDownloadCommand
        {
            get => _downloadBookCommand ??
                   (_downloadBookCommand = new Command(() => _pauseResumeDownloadAction(this, true)));
        }
        
        public ICommand DeleteBookCommand
        {
            get => _deleteBookCommand ??
                   (_deleteBookCommand = new Command(() => _deleteBookActionSheetAction(this)));
        }

        #endregion


        public string NonDownloadableStateImageSource
        {
            // Embedded-resource image paths for the three state icons.
            get => "resource://AlvoVex.Images.ic_book_item_non_downloadable.svg";
        }

        public string DownloadedStateImageSource
        {
            get => "resource://AlvoVex.Images.ic_book_item_downloaded.svg";
        }

        public string NonDownloadedStateImageSource
        {
            get => "resource://AlvoVex.Images.ic_book_item_nondownloaded.svg";
        }

        private readonly Action<BookItemViewModel, bool> _pauseResumeDownloadAction;
        private readonly Action<BookItemViewModel> _showBookActionSheetAction;
        private readonly Action<BookItemViewModel> _deleteBookActionSheetAction;
        private ICommand _showBookActionSheetCommand;

        private ICommand _downloadBookCommand;
        
        private ICommand _deleteBookCommand;
        private bool _progressBarShouldBeVisible;
        private bool _isTablet;
        private BookState _bookState;
        private double _cardHeight;
        private double _progress;
        private Progress<double> _progressObject;

        #region Dependencies

        private ILoginService _loginService;
        private IBookService _bookService;
        private IBookDownloadService _bookDownloadService;
        private IDownloadManager _downloadManager;
        private IAnalyticsService _analyticsService;
        private ITracingService _tracingService;
        private INetworkAccessService _networkAccessService;

        #endregion

        /// <summary>
        /// ResolveDependencies already ran inside the base constructor, so _downloadManager is set
        /// before the subscription below. The download manager holds this handler until Unsubscribe
        /// is called.
        /// </summary>
        public BookItemViewModel(
            BookRealmModel bookModel,
            Action<BookItemViewModel> showBookActionSheetAction,
            Action<BookItemViewModel> deleteBookActionSheetAction,
            Action<BookItemViewModel, bool> pauseResumeDownloadAction = null,
            bool isTablet = false)
        {
            _isTablet = isTablet;
            SetPropertyValues(bookModel);

            _showBookActionSheetAction = showBookActionSheetAction;
            _deleteBookActionSheetAction = deleteBookActionSheetAction;
            _pauseResumeDownloadAction = pauseResumeDownloadAction;
            _downloadManager.BookDownloaded += OnBookDownloadStatusChanged;
        }

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();
            _loginService = DependencyService.Resolve<ILoginService>();
            _bookService = DependencyService.Resolve<IBookService>();
            _bookDownloadService = DependencyService.Resolve<IBookDownloadService>();
            _downloadManager = DependencyService.Resolve<IDownloadManager>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
            _tracingService = DependencyService.Resolve<ITracingService>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
        }

        public void Unsubscribe()
        {
            _downloadManager.BookDownloaded -= OnBookDownloadStatusChanged;
        }

        /// <summary>
        /// Order matters: SetChangedProperties compares the current values with the incoming book,
        /// and they would always match once SetPropertyValues had copied them. No events are raised
        /// here, so NotifyIfPropertyChanged must be called afterwards.
        /// </summary>
        public void UpdateDataModel(BookRealmModel book)
        {
            SetChangedProperties(book);
            SetPropertyValues(book);
        }

        /// <summary>
        /// Raises PropertyChanged for each property flagged by the last UpdateDataModel. Flags are
        /// not cleared, so a second call repeats the same notifications.
        /// </summary>
        public void NotifyIfPropertyChanged()
        {
            foreach (var item in changedStateProperties)
            {
                if (!item.Value) { continue; }

                OnPropertyChanged(item.Key);
            }
        }

        /// <summary>
        /// Keys are property names passed straight to OnPropertyChanged; the values are set by
        /// SetChangedProperties.
        /// </summary>
        private Dictionary<string, bool> changedStateProperties = new Dictionary<string, bool>
        {
            { nameof(Id), false },
            { nameof(Title), false },
            { nameof(AuthorsDisplayString), false },
            { nameof(AccessDisplayString), false },
            { nameof(ImageUrl), false }
        };

        /// <summary>
        /// BookModel is assigned first because the BookState setter and LastProgress read it. The
        /// plain auto-properties set here raise no notifications, which is why changes are tracked
        /// separately.
        /// </summary>
        private void SetPropertyValues(BookRealmModel book)
        {
            BookModel = book;
            Id = BookModel.PlatformOwnedBookId;
            Title = BookModel.Title;
            ImageUrl = BookModel.CoverImageUrl;
            BookState = BookModel.BookState;
            WarningMessageShouldBeVisible = !BookModel.DownloadForOffline;
            Progress = LastProgress;
            AuthorsDisplayString = GenerateAuthors();
            AccessDisplayString = GenerateAccessString();
        }

        /// <summary>
        /// Looks the book up again in Realm by the composite key of the signed-in user's email and
        /// the platform id, then counts its saved offline items. A missing record or missing
        /// content gives 0.
        /// </summary>
        private int GetSavedItemsCount()
        {
            var authModel = _loginService.GetSavedAuthenticationModel();

            using (var service = new RealmService<BookRealmModel>())
            {
                var bookModel = service.Find(BookRealmModel.CreateCompositePK(authModel.Email, BookModel.PlatformOwnedBookId));

                var result = bookModel?.OfflineContent?.Count();

                return result.GetValueOrDefault();
            }
        }

        /// <summary>
        /// An empty author yields an empty string, which hides the author line through
        /// ShouldDisplayAuthorsLine.
        /// </summary>
        private string GenerateAuthors()
        {
            if (string.IsNullOrEmpty(BookModel.Author))
            {
                return string.Empty;
            }

            return $"{StringResources.ByProposition} {BookModel.Author}";
        }

        private bool IsPropertyChanged<T>(T oldValue, T newValue)
        {
            return !EqualityComparer<T>.Default.Equals(oldValue, newValue);
        }

        /// <summary>
        /// The two display strings are flagged by comparing their source fields, Author and
        /// ExpirationDate, rather than the generated text.
        /// </summary>
        private void SetChangedProperties(BookRealmModel book)
        {
            changedStateProperties[nameof(Id)] = IsPropertyChanged(Id, book.PlatformOwnedBookId);
            changedStateProperties[nameof(Title)] = IsPropertyChanged(Title, book.Title);
            changedStateProperties[nameof(AuthorsDisplayString)] = IsPropertyChanged(BookModel.Author, book.Author);
            changedStateProperties[nameof(AccessDisplayString)] = IsPropertyChanged(BookModel.ExpirationDate, book.ExpirationDate);
            changedStateProperties[nameof(ImageUrl)] = IsPropertyChanged(ImageUrl, book.CoverImageUrl);
        }

        /// <summary>
        /// On a tablet the date always goes on its own line and no warning is added. On a phone the
        /// date is split only for offline books, and a newline plus the warning follows. For
        /// example, a phone book not marked for offline gives the access label, a space, the date,
        /// a newline and then the warning.
        /// </summary>
        private string GenerateAccessString()
        {
            var downloadForOffline = BookModel.DownloadForOffline || _isTablet;
            var accessTimeString = GenerateAccessTimeString(downloadForOffline);

            var warningMessage = _isTablet ? string.Empty : $"\n{GenerateDownloadOfflineWarningMessageIfNeeded()}";

            return accessTimeString + warningMessage;
        }

        protected string GenerateAccessTimeString(bool isTwoLine)
        {
            // A null expiration means lifetime access, and date formatting is skipped.
            if(BookModel.ExpirationDate is null)
            {
                return StringResources.LifetimeAccess;
            }

            string timeString = string.Empty;

            DateTimeOffset? convertedTime = BookModel.ExpirationDate?.ToUniversalTime();
            if (convertedTime != null)
            {
                var currentCulture = CultureInfo.CurrentUICulture;
                // A period is added only when the abbreviated month differs from the full name. In
                // en-US, September gives "Sep. d, yyyy" while May gives "May d, yyyy".
                // Non-breaking spaces keep the date from wrapping.
                if (convertedTime.Value.ToString("MMM", currentCulture) != convertedTime.Value.ToString("MMMM", currentCulture))
                {
                    timeString = convertedTime.Value.ToString($"MMM.\u00A0d,\u00A0yyyy", currentCulture);
                }
                else
                {
                    timeString = convertedTime.Value.ToString($"MMM\u00A0d,\u00A0yyyy", currentCulture);
                }
            }
            string separationCharacter = isTwoLine ? Environment.NewLine : " ";
            return $"{StringResources.AccessAvailableUntil}{separationCharacter}{timeString}";
        }

        private string GenerateDownloadOfflineWarningMessageIfNeeded()
        {
            if (BookModel.DownloadForOffline) { return string.Empty; }

            // Titles under 38 characters get the full warning; longer ones get the short variant.
            bool isBookNameLengthShort = BookModel.Title.Length < 38;

            return isBookNameLengthShort
                ? StringResources.DownloadOfflineWarningMessage
                : StringResources.DownloadOfflineWarningMessageShort;
        }

        /// <summary>
        /// Passes the number of items already saved to the manager along with the book. Progress is
        /// then seeded from LastProgress, so the bar starts at the saved fraction instead of
        /// waiting for the first report.
        /// </summary>
        public void DownloadOfflineContent()
        {
            _analyticsService.LogEvent(AnalyticsEvent.book_download_start, BaseAnalyticsService.GetBookProperties(BookModel));

            var offlineContentCount = GetSavedItemsCount();

            BookState = BookState.Downloading;

            _progressObject = _downloadManager.EnqueBookAndStartDownload(BookModel, offlineContentCount);

            _progressObject.ProgressChanged += ProgressChanged;

            Progress = LastProgress;
        }

        /// <summary>
        /// An expired book only shows the expiry alert. A state that allows downloading starts a
        /// download, a running download is paused, and any other state is ignored.
        /// </summary>
        public void PauseResumeDownloadOfflineContent()
        {
            if (IsBookExpired())
            {
                ShowSubscriptionExpiredMessage();
                return;
            }

            if (BookState.IsPossibleToDownload())
            {
                _tracingService.AddEntry(TraceEntry.DownloadStarted);
                DownloadOfflineContent();
            }
            else if (BookState == BookState.Downloading)
            {
                _tracingService.AddEntry(TraceEntry.DownloadPaused);
                PauseDownloading();
            }
        }

        /// <summary>
        /// Writes DownloadPaused to the stored record, found by the record's own UserEmail and id.
        /// It then sets the in-memory state even when no record was found.
        /// </summary>
        public void SetPauseBookStatus()
        {
            using (var service = new RealmService<BookRealmModel>())
            {
                var bookModel = service.Find(BookRealmModel.CreateCompositePK(BookModel.UserEmail, BookModel.PlatformOwnedBookId));

                if (bookModel != null)
                {
                    service.UpdateFields(bookModel, (book) => book.BookState = BookState.DownloadPaused);
                }

                BookState = BookState.DownloadPaused;
            }
        }

        /// <summary>
        /// The state changes first so the item shows paused at once. Detaching the progress handler
        /// stops later reports from moving the bar.
        /// </summary>
        private void PauseDownloading()
        {
            _analyticsService.LogEvent(AnalyticsEvent.book_download_pause, BaseAnalyticsService.GetBookProperties(BookModel));

            BookState = BookState.DownloadPaused;

            if (_progressObject != null)
            {
                _progressObject.ProgressChanged -= ProgressChanged;
            }

            _downloadManager.StopDownload(Id, false);
        }

        /// <summary>
        /// The manager's event is shared by every item, so only events for this book's Id are
        /// handled. Progress is reset to 0 unless the new state is Downloading, DownloadPaused or
        /// DownloadSuspended, so a paused download keeps its fraction. The progress handler is
        /// detached on any event for this book, so reports stop until DownloadOfflineContent
        /// subscribes again. Only two error kinds show an alert, and the session-limit alert
        /// appends the event's Verbose text.
        /// </summary>
        private void OnBookDownloadStatusChanged(object sender, BookDownloadedEventArgs e)
        {
            if (e.PlatformOwnedBookId == Id)
            {
                BookState = e.BookState;

                if (BookState != BookState.Downloading && BookState != BookState.DownloadPaused && BookState != BookState.DownloadSuspended)
                {
                    Progress = 0;
                }

                if (_progressObject != null)
                {
                    _progressObject.ProgressChanged -= ProgressChanged;
                }

                switch (e.DownloadError)
                {
                    case DownloadError.OfflineSessionExist:
                        ShowDownloadFailedMessage(StringResources.OfflineSessionLimitMessage, e.Verbose);
                        break;
                    case DownloadError.CommonError:
                        ShowDownloadFailedMessage();
                        break;
                    case DownloadError.NoError:
                    case DownloadError.Unauthorized:
                    default:
                        break;
                }

            }
        }

        /// <summary>
        /// Sets NotDownloaded before awaiting so the item changes at once, and restores the earlier
        /// state if the service reports failure. Progress stays at 0 either way.
        /// </summary>
        public async Task DeleteOfflineContent()
        {
            Progress = 0;

            var previousState = BookState;
            BookState = BookState.NotDownloaded;

            if (await _bookDownloadService.DeleteOfflineContentFromBook(Id))
            {
                BookState = BookState.NotDownloaded;
                return;
            }

            BookState = previousState;
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        /// <summary>
        /// Progress reports from the download manager replace the bound value directly.
        /// </summary>
        private void ProgressChanged(object sender, double e)
        {
            Progress = e;
        }

        /// <summary>
        /// Checks the stored record for the signed-in user rather than BookModel, returning true
        /// only when its state is Deleting. A missing record counts as not deleting.
        /// </summary>
        private bool IsBookDeleting(long bookId)
        {
            var authModel = _loginService.GetSavedAuthenticationModel();

            using (var service = new RealmService<BookRealmModel>())
            {
                var bookModel = service
                    .GetAll()
                    .Where(x => x.UserEmail == authModel.Email)
                    .FirstOrDefault(x => x.PlatformOwnedBookId == bookId);
                return bookModel != null && bookModel.BookState == BookState.Deleting;
            }
        }

        private bool IsBookExpired()
        {
            if (BookModel.ExpirationDate is null)
            {
                return false;
            }

            // DateTimeOffset comparison is by instant, so the offset of the stored date does not
            // matter. A book expiring exactly now is not yet expired.
            DateTimeOffset utcTime = DateTimeOffset.UtcNow;
            return BookModel.ExpirationDate.Value.CompareTo(utcTime) < 0;
        }

        /// <summary>
        /// The IsLoading guard drops repeated taps while a previous open is still running, and the
        /// trace entry is written even for dropped taps. Checks run in order: downloading, expired,
        /// then invalid id. After that, the book is read offline when it is downloaded and not
        /// being deleted, or online if the network is up.
        /// </summary>
        public async void ReadBook(INavigation navigation)
        {
            _tracingService.AddEntry(TraceEntry.OpenBook);
            if (IsLoading)
            {
                return;
            }

            IsLoading = true;

            if(BookState == BookState.Downloading)
            {
                IsLoading = false;
                ShowBookIsDownloadingMessage();
                return;
            }

            if (IsBookExpired())
            {
                ShowSubscriptionExpiredMessage();
            }
            //Should never happen, but just to be safe
            else if (BookModel.PlatformOwnedBookId <= 0)
            {
                ShowBookIsUnavailableMessage();
            }
            else
            {
                bool isBookDeleting = IsBookDeleting(Id);

                // Reads the record's state, which the BookState setter keeps equal to the view
                // model's.
                if (BookModel.BookState == BookState.Downloaded && !isBookDeleting)
                {
                    var viewerModel = await _bookService.OpenBookOffline(BookModel);
                    await navigation.PushModalAsync(new BookReaderPage(viewerModel));
                }
                else if (_networkAccessService.IsNetworkAccessible())
                {
                    var response = await _bookService.OpenBookOnline(BookModel, true);

                    // Auth errors skip the retry and, further down, any alert. A socket error or
                    // lost network ends here with the no-internet alert; any other error gets one
                    // retry.
                    if (response.IsErrorOccured() && !response.IsAuthError())
                    {
                        if (response.IsSocketException() || !_networkAccessService.IsNetworkAccessible())
                        {
                            // Most likely exception will be 'No such host is known' or 'Timed out' anytime
                            // when the app are about to loose Internet connection or has already lost it.
                            // In this case it will be correct to show pop up with 'cannot open' message.
                            Console.WriteLine("IS SOCKET EXCEPTION: Assuming 'No such host is known' or 'Timed out'");
                            Console.WriteLine($"INTERNET CONNECTION: {_networkAccessService.IsNetworkAccessible()}"); 
                            ShowMessage(StringResources.CantOpenBookNoInternetMessage, StringResources.ErrorMessageTitle);
                            // Needed because this early return skips the reset at the end of the
                            // method.
                            IsLoading = false;
                            return;
                        }
                        // if some issue occured on the first request, try again
                        response = await _bookService.OpenBookOnline(BookModel, true);
                    }

                    // Only non-auth errors reach the user here. They are also tracked, with both
                    // book ids and the response body attached.
                    if (response.IsErrorOccured())
                    {
                        if (!response.IsAuthError())
                        {
                            ShowBookIsUnavailableMessage();

                            //Book PlatformOwnedBookId doesn't exist.
                            _errorTrackerService.TrackError(new ReadBookException(response.Error.Message),
                                new Dictionary<CrashProperty, object>
                                {
                                    { CrashProperty.BookId, BookModel.BookId },
                                    { CrashProperty.PlatformOwnedBookId, BookModel.PlatformOwnedBookId }
                                },
                                new ErrorAttachmentLog[]
                                {
                                    ErrorAttachmentLog.AttachmentWithText(response.Error?.ResponseBodyString ?? string.Empty, "ResponseBodyString")
                                }
                            );
                        }
                    }
                    else
                    {
                        //no need to update BookState if book is not downloaded
                        await navigation.PushModalAsync(new BookReaderPage(response.Content));
                    }
                }
                else
                {
                    ShowMessage(StringResources.YouAreOfflineMessage, StringResources.YouAreOfflineTitle);
                }
            }

            IsLoading = false;
        }

        private void ShowMessage(string message, string title)
        {
            var alertModel = new AlertModel
            {
                Title = title,
                Text = message,
                Mode = AlertModel.ModeType.Single
            };

            _messagingCenterService.ShowAlert(alertModel);
        }

        /// <summary>
        /// Overload for rich text, which is placed in FormattedString instead of Text.
        /// </summary>
        private void ShowMessage(FormattedString message, string title)
        {
            var alertModel = new AlertModel
            {
                Title = title,
                FormattedString = message,
                Mode = AlertModel.ModeType.Single
            };

            _messagingCenterService.ShowAlert(alertModel);
        }

        private void ShowDownloadFailedMessage(string message = null, string verbose = null)
        {
            var alertModel = new AlertModel
            {
                Text = message ?? StringResources.DownloadingErrorMessage,
                Title = StringResources.ErrorMessageTitle,
                Mode = AlertModel.ModeType.Single
            };

            // The verbose text is appended directly after the message, with no separator.
            alertModel.Text += verbose ?? string.Empty;

            _messagingCenterService.ShowAlert(alertModel);
        }

        private void ShowSubscriptionExpiredMessage()
        {
            ShowMessage(StringResources.SubscriptionExpiredMessage, StringResources.SubscriptionExpiredTitle);
        }

        private void ShowBookIsDownloadingMessage()
        {
            ShowMessage(StringResources.BookIsDownloadingMessage, StringResources.BookIsDownloadingTitle);
        }

        /// <summary>
        /// Builds the message from three spans: the text, a tappable link, and a closing period.
        /// The link is coloured from the app's OceanGreen resource and opens a support request page
        /// in the system-preferred browser.
        /// </summary>
        private void ShowBookIsUnavailableMessage() {
            FormattedString message = new FormattedString();
            message.Spans.Add(new Span { Text = StringResources.ThisBookIsUnavailableMessage });

            Span hyperLink = new Span
            {
                Text = StringResources.AlvovexSolveLink,
                TextColor = (Color)Application.Current.Resources["OceanGreen"],
                GestureRecognizers = {
                    new TapGestureRecognizer
                    {
                        Command = new Command(async () => {
                            await Browser.OpenAsync("https://support.example/hc/en-us/requests/new", BrowserLaunchMode.SystemPreferred);
                        })
                    }
                }
            };
            message.Spans.Add(hyperLink);
            message.Spans.Add(new Span { Text = "." });
            ShowMessage(message, StringResources.SorryTitle);
        }
    }
}
