/*
 * Prepares everything an embedded reader needs to open one book. The constructor copies the ids,
 * session id, CSRF token, redirect URL and index HTML out of a MobileViewerModel, and makes sure
 * that HTML carries a hidden CSRF form field. It also saves the book id as the last-read book and
 * asks the messaging center to refresh the reading-now button. Nothing loads here: StartLoad only
 * flips ShouldStartLoad for whatever observes it. The commands turn back presses into unwinding
 * the modal stack, turn logout into an alert that pops the reader, and turn page events into
 * performance metrics.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using System;
using System.Windows.Input;
using AlvoVex.Extensions;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class BookReaderViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept after construction because GetBookModel and LogPerformanceEvent still read
        /// BookModel and Performance from it later.
        /// </summary>
        private MobileViewerModel _mobileViewerModel;

        private string _indexHTMLBody;
        private string _readerIndexUrl;
        private string _CSRFToken;
        private string _sessionId;
        private long _bookId;
        private long _epubId;

        private bool _shouldStartLoad;

        public BookReaderViewModel(INavigation navigation, MobileViewerModel mobileViewerModel) : base(navigation)
        {
            _mobileViewerModel = mobileViewerModel;

            BookId = _mobileViewerModel.PlatformOwnedBookId;
            EpubId = _mobileViewerModel.EpubId;
            SessionId = _mobileViewerModel.SessionId;
            CSRFToken = _mobileViewerModel.CSRFToken;
            // The token is added to the raw HTML before it is stored, so IndexHTMLBody never holds
            // the version without it.
            IndexHTMLBody = InsertCsrfTokenIntoHtmlIfNeeded(_mobileViewerModel.IndexHTMLBody, _mobileViewerModel.CSRFToken);
            ReaderIndexUrl = _mobileViewerModel.RedirectUrl;

            ReaderBackButtonPressedCommand = new Command(ReaderBackButonPressed);
            LogoutCommand = new Command(ShowLogoutMessageAndReturnToShelf);
            LogEventCommand = new Command(LogPerformanceEvent);

            var preferences = DependencyService.Resolve<IPreferences>();
            // The id is written before the reading-now button refresh below is requested.
            preferences.Set(PreferencesConstants.LastReadingBookIdKey, BookId);
            _messagingCenterService.UpdateReadingNowButton();
        }

        /// <summary>
        /// Does not load anything itself; it only raises the ShouldStartLoad flag through
        /// SetProperty.
        /// </summary>
        public void StartLoad()
        {
            ShouldStartLoad = true;
        }

        public string IndexHTMLBody
        {
            get => _indexHTMLBody;
            set => SetProperty(ref _indexHTMLBody, value);
        }

        public string ReaderIndexUrl
        {
            get => _readerIndexUrl;
            set => SetProperty(ref _readerIndexUrl, value);
        }

        public string CSRFToken
        {
            get => _CSRFToken;
            set => SetProperty(ref _CSRFToken, value);
        }

        public string SessionId
        {
            get => _sessionId;
            set => SetProperty(ref _sessionId, value);
        }

        public long BookId
        {
            get => _bookId;
            set => SetProperty(ref _bookId, value);
        }

        public long EpubId
        {
            get => _epubId;
            set => SetProperty(ref _epubId, value);
        }

        public bool ShouldStartLoad
        {
            get => _shouldStartLoad;
            set => SetProperty(ref _shouldStartLoad, value);
        }

        public ICommand ReaderBackButtonPressedCommand { get; set; }
        /// <summary>
        /// The null-conditional call skips the trace entry if no ITracingService is registered, but
        /// the unwind still happens.
        /// </summary>
        private void ReaderBackButonPressed()
        {
            var tracingService = DependencyService.Resolve<ITracingService>();
            tracingService?.AddEntry(TraceEntry.ReaderBackButonPressed);

            // The unwind is posted to the main thread so navigation runs on the UI thread,
            // whichever thread raised the command.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _navigation.UnwindModalStackToRoot();
            });
        }

        public ICommand LogoutCommand { get; set; }

        public ICommand LogEventCommand { get; set; }

        /// <summary>
        /// The check is a plain substring search for the field name. For example, with token abc,
        /// "&lt;body&gt;&lt;p&gt;x&lt;/p&gt;" becomes "&lt;body&gt;&lt;input type="hidden"
        /// name="csrfmiddlewaretoken" value="abc"&gt;&lt;p&gt;x&lt;/p&gt;". Every literal
        /// "&lt;body&gt;" gets the field. A tag with attributes, such as "&lt;body class=...&gt;",
        /// does not match, so the HTML comes back unchanged.
        /// </summary>
        private string InsertCsrfTokenIntoHtmlIfNeeded(string html, string csrfToken)
        {
            if (!html.Contains("name=\"csrfmiddlewaretoken\""))
            {
                var htmlToAddCsrf = $"<input type=\"hidden\" name=\"csrfmiddlewaretoken\" value=\"{csrfToken}\">";
                html = html.Replace("<body>", $"<body>{htmlToAddCsrf}");
            }

            return html;
        }

        /// <summary>
        /// The command argument is ignored. The alert is shown in Single mode, and its action pops
        /// one modal page. Any exception from that pop is passed to the error tracker instead of
        /// escaping the async lambda.
        /// </summary>
        private void ShowLogoutMessageAndReturnToShelf(object eventArgs)
        {
            var message = StringResources.YouHaveBeenLoggedOutMessage;
            var title = StringResources.YouHaveBeenLoggedOutTitle;

            var alertModel = new ActionAlertModel(async () =>
            {
                try
                {
                    await _navigation.PopModalAsync();
                }
                catch (Exception ex)
                {
                    _errorTrackerService.TrackError(ex);
                }
            }, message, title, "Cancel", "Ok")
            {
                Mode = AlertModel.ModeType.Single,
                Type = AlertModel.AlertyType.YouHaveBeenLoggedOut
            };

            _messagingCenterService.ShowAlertWithAction(alertModel);
        }

        public BookRealmModel GetBookModel()
        {
            return _mobileViewerModel.BookModel;
        }

        /// <summary>
        /// Only an EventLogModel argument is handled; anything else is dropped. The event name is
        /// matched case-insensitively, so "load" counts as Load. Load records DocumentLoad and then
        /// stops the measurement. FirstLoad only records FirstDocumentRequest, so the measurement
        /// keeps running until Load arrives. Any other name is ignored.
        /// </summary>
        private void LogPerformanceEvent(object parameters)
        {
            var eventModel = parameters as EventLogModel;

            if (eventModel != null)
            {
                if (eventModel.Event.Equals("Load", StringComparison.InvariantCultureIgnoreCase))
                {
                    _mobileViewerModel.Performance.PutMetric(PerformanceMetricName.DocumentLoad);
                    _mobileViewerModel.Performance.Stop();
                }
                else if (eventModel.Event.Equals("FirstLoad", StringComparison.InvariantCultureIgnoreCase))
                {
                    _mobileViewerModel.Performance.PutMetric(PerformanceMetricName.FirstDocumentRequest);
                }
            }
        }
    }
}
