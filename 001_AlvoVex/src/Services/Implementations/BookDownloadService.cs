/*
 * Downloads a book's offline content and removes it again. DownloadBook loads the stored book
 * record for the signed-in account. If no offline URLs are cached on it, it registers device info,
 * requests a new offline session with its URLs and stores them on the record. It then removes
 * duplicate URLs and fetches them in parallel, writing each one to the file system and adding a
 * record to Realm, with a second pass for any that failed. After that it syncs backend offline
 * storage. Deletion first invalidates the server session, then clears files, content records and
 * the book's state. A failed save stops every download through the download manager and throws
 * OperationCanceledException; IOException reports are throttled by static state shared across
 * instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dasync.Collections;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using AlvoVex.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Models.RealmModels;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using static AlvoVex.Services.Implementations.ContentNetworkService;

namespace AlvoVex.Services.Implementations
{
    public class BookDownloadService : IBookDownloadService
    {
        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        public BookDownloadService(ILoginService loginService,
                                   IContentNetworkService contentNetworkService,
                                   IPerformanceMonitoringService performanceMonitoringService,
                                   IErrorTrackerService errorTrackerService,
                                   ITracingService tracingService,
                                   IOfflineService offlineService,
                                   IResourceService resourceService)
        {
            _loginService = loginService ?? throw new ArgumentNullException(nameof(loginService));
            _contentNetworkService = contentNetworkService ?? throw new ArgumentNullException(nameof(contentNetworkService));
            _perfomanceMonitoringService = performanceMonitoringService ?? throw new ArgumentNullException(nameof(performanceMonitoringService));
            _errorTrackerService = errorTrackerService ?? throw new ArgumentNullException(nameof(errorTrackerService));
            _tracingService = tracingService ?? throw new ArgumentNullException(nameof(tracingService));
            _offlineService = offlineService ?? throw new ArgumentNullException(nameof(offlineService));
            _resourceService = resourceService ?? throw new ArgumentNullException(nameof(resourceService));
        }

        /// <summary>
        /// Returns a failed response carrying an error when device registration, the offline URL
        /// request or the Realm write fails. It returns a failed response without an error on
        /// cancellation, incomplete content or a failed backend sync. It succeeds only after the
        /// sync, and the performance trace is stopped only on that path.
        /// </summary>
        public async Task<DownloadBookResponse> DownloadBook(DownloadElement downloadElement)
        {
            var authModel = _loginService.GetSavedAuthenticationModel();

            var performanceTrace = _perfomanceMonitoringService.StartTrace(PerformanceTraceName.BookDownload);

            // The key combines the saved account email with the book id, so each account has its
            // own record for the same book.
            var primaryKey = BookRealmModel.CreateCompositePK(authModel.Email, downloadElement.BookModel.PlatformOwnedBookId);

            BookRealmModel bookModel;
            using (var bookRealmService = new RealmService<BookRealmModel>())
            {
                // The converted object is read after the using block has disposed this Realm
                // service.
                bookModel = bookRealmService.Find(primaryKey)?.ConvertToDtoObject();
            }

            string offlineUrlsJSON = bookModel.OfflineUrlsJSON;
            var offlineUrls = new List<OfflineUrl>();

            // A stored null EpubId becomes -1, and that value reaches the backend sync when the
            // cached URL list is reused.
            long epubId = bookModel.EpubId ?? -1;
            string readerUrl = bookModel.ReaderUrl;
            long offlineSessionId = bookModel.OfflineSessionId;

            // An empty JSON string means no session is cached, so a new one is requested;
            // otherwise the stored list is reused and a resumed download keeps the same session
            // and URLs.
            if (string.IsNullOrEmpty(offlineUrlsJSON))
            {
                var deviceInfoResponse = await _contentNetworkService.SendDeviceInfo();
                // The "0" default is never sent, because the error branch returns and the success
                // branch overwrites it with the server id.
                var deviceInfoId = "0";
                if (deviceInfoResponse.IsErrorOccured())
                {
                    return new DownloadBookResponse(false, new NetworkErrorModel {Message = "Unable to send device data"});
                }
                else
                {
                    deviceInfoId = deviceInfoResponse.Content.DeviceInfoData.Id;
                }
                
                var response = await _contentNetworkService.GetOfflineUrlsForBook(bookModel.PlatformOwnedBookId, performanceTrace, deviceInfoId);
                // A null URL list counts as failure even when the network call itself reported no
                // error.
                if (response.IsErrorOccured() || response.Content.OfflineUrls == null)
                {
                    return await ProcessCreateOfflineSessionUrlError(response, downloadElement.BookModel.PlatformOwnedBookId);
                }

                offlineUrls = response.Content.OfflineUrls;
                offlineUrlsJSON = JsonConvertHelper.SerializeObject(offlineUrls);
                offlineSessionId = response.Content.OfflineSessionId;

                epubId = response.Content.EpubId;
                readerUrl = response.Content.ReaderUrl;

                using var realmService = new RealmService<BookRealmModel>();

                // The action finds the stored book again inside the write and sets all four
                // session fields together. If the write fails, the session just created on the
                // server is invalidated, all downloads stop and an IO error is returned.
                if (!realmService.UpdateFields(obj: null, action: _ =>
                {
                    var storedBook = realmService.Find(primaryKey);
                    storedBook.OfflineUrlsJSON = offlineUrlsJSON;
                    storedBook.OfflineSessionId = offlineSessionId;
                    storedBook.EpubId = epubId;
                    storedBook.ReaderUrl = readerUrl;
                }))
                {
                    DependencyService.Resolve<IDownloadManager>().StopAllDownloads();
                    await _contentNetworkService.InvalidateOfflineSession(offlineSessionId);
                    RealmService.ShowRealmErrorAlert();
                    return new DownloadBookResponse(false, new NetworkErrorModel {Message = "IO error"});
                }
            }
            else
            {
                offlineUrls = JsonConvertHelper.DeserializeObject<List<OfflineUrl>>(offlineUrlsJSON);
            }

            // This metric counts URLs before duplicates are removed.
            performanceTrace.PutMetric(PerformanceMetricName.BookContentUrlsCount, offlineUrls.Count);

            // Grouping ignores case and keeps the first entry, so "/a/B.css" followed by
            // "/a/b.css" leaves only "/a/B.css".
            offlineUrls = offlineUrls.GroupBy(item => item.Url, StringComparer.InvariantCultureIgnoreCase)
                                     .Select(item => item.FirstOrDefault()).ToList();

            // The progress total is the count after deduplication, offset by the items the caller
            // reports as already saved.
            var progressService = CreateProgressService(downloadElement.Progress, offlineUrls.Count,
                downloadElement.SavedItemsCount);

            var isOfflineContentDownloaded = await DownloadOfflineContent(downloadElement, offlineUrls, progressService);
            if (isOfflineContentDownloaded)
            {
                performanceTrace.PutMetric(PerformanceMetricName.BookContentDownloaded);
            }

            // Cancellation is checked even when every URL was saved, so a cancelled download never
            // reaches the backend sync.
            if (downloadElement.CancellationToken.IsCancellationRequested || !isOfflineContentDownloaded)
            {
                return new DownloadBookResponse(isDownloaded: false);
            }

            // The backend operation is resolved with the book and epub ids and a null session id,
            // and it is disposed right after the sync.
            using (var backendOperationService = AppContainer.Resolve<IBackendOperationService>(
                ("bookId", bookModel.PlatformOwnedBookId),
                ("epubId", epubId),
                ("sessionId", null)))
            {
                if (!await backendOperationService.SyncDynamicOfflineResourceStorage())
                {
                    return new DownloadBookResponse(isDownloaded: false);
                }
            }

            performanceTrace.Stop();

            return new DownloadBookResponse(isDownloaded: true);
        }

        /// <summary>
        /// A network failure while invalidating the session returns false and leaves local content
        /// untouched. A missing book or a session id of 0 skips the network call and goes straight
        /// to local deletion.
        /// </summary>
        public async Task<bool> DeleteOfflineContentFromBook(long bookId)
        {
            _tracingService.AddEntry(TraceEntry.RemoveBook);

            var authModel = _loginService.GetSavedAuthenticationModel();

            long offlineSessionId = 0;
            using (var realmService = new RealmService<BookRealmModel>())
            {
                offlineSessionId = realmService.Find(BookRealmModel.CreateCompositePK(authModel.Email, bookId))?
                                               .OfflineSessionId ?? 0;
            }

            if (offlineSessionId > 0)
            {
                var response = await _contentNetworkService.InvalidateOfflineSession(offlineSessionId);

                if (response.IsErrorOccured())
                {
                    return false;
                }
            }

            return DeleteLocalOfflineContent(bookId);
        }

        /// <summary>
        /// Returns false only when the current account has no record for the book. The book is
        /// marked Deleting first and reset to NotDownloaded last. Its URL JSON is cleared and its
        /// session id set to 0, so the next DownloadBook requests fresh URLs.
        /// </summary>
        public bool DeleteLocalOfflineContent(long platformOwnedBookId)
        {
            var result = false;

            using (var realmService = new RealmService<BookRealmModel>())
            {
                var authModel = _loginService.GetSavedAuthenticationModel();

                var book = realmService.Find(BookRealmModel.CreateCompositePK(authModel.Email, platformOwnedBookId));

                if (book != null)
                {
                    realmService.UpdateFields(book, b => b.BookState = BookState.Deleting);

                    _offlineService.Delete(book.PlatformOwnedBookId);

                    var offlineContent = book.OfflineContent;

                    if (offlineContent.Count > 0)
                    {
                        // The folder is LocalApplicationData/<book id>, and it is removed only
                        // when the book has content records.
                        var bookContentDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                 book.PlatformOwnedBookId.ToString());

                        DeleteBookResourceFolder(bookContentDirectory);

                        using var contentRealmService = new RealmService<OfflineContent>();

                        contentRealmService.DeleteCollection(offlineContent);

                        // Need this, to refresh the Realm, before we pass the table further 
                        // (otherwise the app will crash with RealmReferencesException: 'Access Realm objects from a write transaction.')
                        contentRealmService.Count();
                    }

                    // This runs even if folder deletion failed, because DeleteBookResourceFolder
                    // tracks errors instead of throwing.
                    realmService.UpdateFields(book, b => 
                    { 
                        b.BookState = BookState.NotDownloaded;
                        b.OfflineUrlsJSON = string.Empty;
                        b.OfflineSessionId = 0;
                    });

                    result = true;
                }
            }

            return result;
        }

        #region private methods
        /// <summary>
        /// These static fields are shared by every instance, so at most one IOException is reported
        /// per window across all concurrent downloads.
        /// </summary>
        private static readonly object _ioExceptionSync = new object();
        private static DateTime _lastReportedIoException = DateTime.MinValue;
        private static readonly TimeSpan _ioExceptionReportWindow = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Without a progress reporter this returns null, which is why every progress call uses the
        /// null-conditional operator.
        /// </summary>
        private ProgressService CreateProgressService(IProgress<double> progress, int fullCount, int savedItemsCount)
        {
            return progress is null
                ? null
                : new ProgressService(progress, fullCount, savedItemsCount);
        }

        /// <summary>
        /// The response captures response.Error as it was; when that is null, the local error is
        /// replaced so the code check below has a value to read.
        /// </summary>
        private async Task<DownloadBookResponse> ProcessCreateOfflineSessionUrlError(NetworkResponse<OfflineResponse> response, long platformOwnedBookId)
        {
            var error = response.Error;
            var downloadBookResponse = new DownloadBookResponse(false, error);
            
            if (error == null)
            {
                error = new NetworkErrorModel() { Message = "Offline urls list is empty or wasn't generated" };
            }

            // Only a 403 that is also a session-limit error gets device details. Verbose starts as
            // UnknownDevice and becomes the comma-joined descriptions of devices that hold active
            // sessions. Sessions are looked up one at a time, and any with no device id, a failed
            // lookup or a blank description are skipped. For example, "Phone" and "Tablet" give
            // "Phone, Tablet"; if none qualify, UnknownDevice stays.
            if (error?.Code == 403 && response.IsSessionLimitErrorOccured())
            {
                downloadBookResponse.Verbose = StringResources.UnknownDevice;
                var activeSessionsResponse = await _contentNetworkService.GetActiveSessions(platformOwnedBookId);
                if (!activeSessionsResponse.IsErrorOccured())
                {
                    var deviceInfoDescriptions = new List<string>();
                    foreach (var activeSession in activeSessionsResponse.Content.RelationshipsData)
                    {
                        var deviceInfoId = activeSession.RelationshipsData.DeviceInfoData?.Data?.Id;
                        if (!string.IsNullOrEmpty(deviceInfoId))
                        {
                            var deviceInfoResponse = await _contentNetworkService.GetDeviceInfo(deviceInfoId);
                            if (!deviceInfoResponse.IsErrorOccured())
                            {
                                if (!string.IsNullOrWhiteSpace(deviceInfoResponse.Content.DeviceInfoData?.Attributes?.Description))
                                {
                                    deviceInfoDescriptions.Add(deviceInfoResponse.Content.DeviceInfoData.Attributes.Description);
                                }
                            }
                        }
                    }

                    if (deviceInfoDescriptions.Any())
                    {
                        downloadBookResponse.Verbose = string.Join(", ", deviceInfoDescriptions);
                    }
                }
            }

            return downloadBookResponse;
        }

        private async Task<bool> DownloadOfflineContent(DownloadElement downloadElement, List<OfflineUrl> offlineUrls, ProgressService progressService)
        {
            var unsavedUrls = new List<OfflineUrl>();
            // The first pass covers every URL, and only URLs whose fetch failed in it are retried,
            // once.
            var newUnsavedUrls = await DownloadAndSaveChunkOfUrls(downloadElement, offlineUrls, progressService);
            unsavedUrls.AddRange(newUnsavedUrls);

            if (unsavedUrls.Count > 0)
            {
                unsavedUrls = await DownloadAndSaveChunkOfUrls(downloadElement, unsavedUrls, progressService);
            }

            // Success means the progress counter reached exactly 1.0, so every URL counted as
            // saved or duplicate across both passes; any URL that failed twice leaves the book
            // incomplete and the download reported as failed. Without a progress service, success
            // means no URL failed twice.
            return progressService == null ? unsavedUrls.Count == 0 : progressService.CurrentStatus == 1.0;
        }

        /// <summary>
        /// The Realm alert is shown only when the user did not cancel. Downloads always stop and
        /// the exception always ends the current worker, so no more content is saved for this book.
        /// </summary>
        private void StopAllDownloadsAndThrowOperationCanceledException(CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                RealmService.ShowRealmErrorAlert();
            }

            DependencyService.Resolve<IDownloadManager>().StopAllDownloads();

            throw new OperationCanceledException();
        }
        /// <summary>
        /// Relative content URLs are resolved against this base before the citation-js check.
        /// </summary>
        private static readonly Uri PlatformBaseUri = new Uri(Settings.PlatformBaseAddress);

        /// <summary>
        /// Returns the URLs whose fetch failed. Paths already recorded for the book skip the
        /// network but are still registered with the offline service and counted in progress. An
        /// OperationCanceledException reaching the catch returns the failures gathered so far.
        /// </summary>
        private async Task<List<OfflineUrl>> DownloadAndSaveChunkOfUrls(DownloadElement downloadElement, IEnumerable<OfflineUrl> offlineUrls, ProgressService progressService)
        {
            var unsavedUrls = new List<OfflineUrl>();

            // The path set and the unsaved list are shared by the parallel workers, so each Add
            // runs under a lock on its collection; duplicate detection depends on the order in
            // which workers reach it.
            var pathHashSet = new System.Collections.Generic.HashSet<string>();

            try
            {
                var authModel = _loginService.GetSavedAuthenticationModel();

                using var realmService = new RealmService<BookRealmModel>();

                var platformOwnedBookId = downloadElement.BookModel.PlatformOwnedBookId;

                // The list of stored paths is read once before the loop, so items saved during
                // this pass are not in it; the retry pass reads it again.
                var downloadedUrls = realmService.Find(BookRealmModel.CreateCompositePK(authModel.Email, platformOwnedBookId)).OfflineContent
                                                 .Select(k => k.Path).ToList();

                await offlineUrls.ParallelForEachAsync(async url =>
                {
                    // The fetch path and the storage key differ: subresources are fetched under
                    // /rscontent/epub, and "/x/rsspineitemoffline/5" is stored as
                    // "/x/rsspineitem/5".
                    var contentUrl = CalculateMethodPath(url);

                    var path = url.Url.Contains("/rsspineitemoffline/") ? url.Url.Replace("/rsspineitemoffline/", "/rsspineitem/") : url.Url;

                    bool isNewPath;
                    lock (pathHashSet)
                    {
                        isNewPath = pathHashSet.Add(path);
                    }
                    // A duplicate still counts toward progress so the total can reach 1.0, but it
                    // is not fetched or saved again.
                    if (!isNewPath)
                    {
                        progressService?.AddOneAndReport(contentUrl);
                        return;
                    }

                    if (!downloadedUrls.Contains(path))
                    {
                        var response = await _contentNetworkService.GetContent(contentUrl);

                        // A failed fetch is neither counted in progress nor registered with the
                        // offline service, so progress can reach 1.0 only if the retry pass saves
                        // it.
                        if (response.IsErrorOccured())
                        {
                            lock (unsavedUrls)
                            {
                                unsavedUrls.Add(url);
                            }
                            return;
                        }

                        var content = GetProcessedContent(url, response);

                        var offlineContent = new OfflineContent
                        {
                            MimeType = content.ContentType.MediaType,
                            Path = path,
                            Expires = url?.Expires,
                            PlatformOwnedBookId = platformOwnedBookId
                        }.CreatePK();

                        // The file is written before the database record, and a failed write
                        // throws first, so a content record is added only after its file has been
                        // saved.
                        await SaveDownloadDataToFileSystem(downloadElement, content, offlineContent);

                        SaveDownloadDataToDatabase(downloadElement, authModel, offlineContent);
                    }

                    _offlineService.Add(path, platformOwnedBookId);

                    progressService?.AddOneAndReport(contentUrl);
                }, Settings.MaxDegreeOfParallelismToDownload, downloadElement.CancellationToken);
            }
            catch (OperationCanceledException)
            { /* should not throw exception, but cover, just in case */ }

            return unsavedUrls;
        }

        /// <summary>
        /// Changes response.Content in place. On iOS, text content has its URLs rewritten unless it
        /// is a citation-js script. Any rsspineitemoffline path is renamed to match the storage
        /// key.
        /// </summary>
        private NetworkOfflineContent GetProcessedContent(OfflineUrl url, NetworkResponse<NetworkOfflineContent> response)
        {
            var deviceType = DeviceInfo.Platform;
            NetworkOfflineContent content = response.Content;

            if (deviceType == DevicePlatform.iOS && response.Content.ContentType.IsTextContent() && ShouldReplaceUrlsForIOS(url.Url))
            {
                content.Content = ReplaceUrlsForIOS(content.Content);
            }

            if (content.Path.Contains("rsspineitemoffline"))
            {
                content.Path = content.Path.Replace("rsspineitemoffline", "rsspineitem");
            }
            return content;
        }

        /// <summary>
        /// Each call opens and disposes its own Realm service rather than sharing one across
        /// parallel workers. The when filter lets the OperationCanceledException from inside the
        /// try pass through, so the stop-and-throw step runs only once.
        /// </summary>
        private void SaveDownloadDataToDatabase(DownloadElement downloadElement, AuthenticationData authModel, OfflineContent offlineContent)
        {
            try
            {
                using var realmService = new RealmService<BookRealmModel>();

                var book = realmService.Find(BookRealmModel.CreateCompositePK(authModel.Email, downloadElement.BookModel.PlatformOwnedBookId));

                if (!realmService.UpdateFields(book, b => b.OfflineContent.Add(offlineContent)))
                {
                    StopAllDownloadsAndThrowOperationCanceledException(downloadElement.CancellationToken);
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                StopAllDownloadsAndThrowOperationCanceledException(downloadElement.CancellationToken);
            }
        }

        /// <summary>
        /// Any exception ends in stop-and-throw; the filter below only decides whether it is also
        /// reported.
        /// </summary>
        private async Task SaveDownloadDataToFileSystem(DownloadElement downloadElement, NetworkOfflineContent content, OfflineContent offlineContent)
        {
            try
            {
                await _resourceService.SaveOfflineContentAsync(offlineContent, content.Content);
            }
            catch (Exception ex)
            {
                // sometimes it's expected to fail with I/O exceptions due to lack of space
                // Let's do our best, but be careful about overloading our error tracking reporting
                var shouldReportInAppCenter = false;
                if (ex is IOException)
                {
                    lock (_ioExceptionSync)
                    {
                        // The comparison is strict: after a report at 10:00:00, one at 10:00:30 is
                        // skipped and one at 10:01:01 is reported.
                        if (DateTime.UtcNow > _lastReportedIoException + _ioExceptionReportWindow)
                        {
                            shouldReportInAppCenter = true;
                            _lastReportedIoException = DateTime.UtcNow;
                        }
                    }
                }
                else
                {
                    shouldReportInAppCenter = true;
                }

                if (shouldReportInAppCenter)
                {
                    _errorTrackerService.TrackError(ex, new Dictionary<CrashProperty, object>()
                    {
                        { CrashProperty.PlatformOwnedBookId, downloadElement.BookModel.PlatformOwnedBookId },
                        { CrashProperty.Path, offlineContent.Path }
                    });
                }
                StopAllDownloadsAndThrowOperationCanceledException(downloadElement.CancellationToken);
            }
        }

        private bool ShouldReplaceUrlsForIOS(string url)
        {
            // The purpose of this coding is to avoid requests to the code library for citojs
            // This requests are dinamic and hard to replace manualy because it is the same file with different names
            var subUrl = new Uri(PlatformBaseUri, url);
            var regex = new Regex(@".*/citation-js(@[\w\d\.]+)?\.js", RegexOptions.IgnoreCase);
            return !regex.IsMatch(subUrl.AbsolutePath);
        }

        private Stream ReplaceUrlsForIOS(Stream content)
        {
            Stream result = content;
            var text = new StreamReader(content).ReadToEnd();
            bool wasReplaced = false;
            if (text.Contains(Settings.PlatformBaseAddress))
            {
                text = text.Replace(Settings.PlatformBaseAddress, "alvovex://www.stub.com");
                wasReplaced = true;
            }
            if (text.Contains("https://"))
            {
                text = text.Replace("https://", "alvovex://");
                wasReplaced = true;
            }
            if (wasReplaced)
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(text);
                result = new MemoryStream(byteArray);
                content.Close();
            }
            return result;
        }

        /// <summary>
        /// For a subresource with EpubId 42 and Url "images/a.png" this gives
        /// "/rscontent/epub/42/images/a.png"; other URLs are returned unchanged. The result also
        /// labels progress reports.
        /// </summary>
        private string CalculateMethodPath(OfflineUrl url)
        {
            var contentUrl = url.Url;

            if (url.IsSubresource)
            {
                contentUrl = $"/rscontent/epub/{url.EpubId}/{url.Url}";
            }
            return contentUrl;
        }

        /// <summary>
        /// Deletes only the top-level files and then the folder, without recursion; if a subfolder
        /// remains, Delete throws and the error is tracked, not rethrown.
        /// </summary>
        private void DeleteBookResourceFolder(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);

                foreach (var file in directory.GetFiles())
                {
                    file.Delete();
                }

                directory.Delete();
            }
            catch (Exception e)
            {
                _errorTrackerService.TrackError(e, new Dictionary<CrashProperty, object>
                {
                    { CrashProperty.Path, path }
                });
            }
        }
        #endregion

        /// <summary>
        /// Assigned only in the constructor, where each is checked for null.
        /// </summary>
        private IContentNetworkService _contentNetworkService;
        private ILoginService _loginService;
        private IPerformanceMonitoringService _perfomanceMonitoringService;
        private IErrorTrackerService _errorTrackerService;
        private ITracingService _tracingService;
        private IOfflineService _offlineService;
        private IResourceService _resourceService;
    }
}
