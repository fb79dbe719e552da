/*
 * Acts as a local proxy for every resource request the reader WebView makes. A request for
 * ReaderIndexUrl is answered with IndexHTMLBody after two bundled scripts are injected into its
 * head. A request to the back URL gets empty JSON and raises BackToShelfRequested. Any other
 * request becomes a backend operation whose body comes from payloads the page recorded through
 * ApplicationJavascriptInterface, and the resulting HttpResponseMessage is converted into a
 * WebResourceResponse. Logout notifications from the backend service are relayed as
 * BackToShelfRequested, and after disposal every request gets a 503 placeholder.
 */
using Android.Runtime;
using Android.Webkit;
using Microsoft.AppCenter.Crashes;
using AlvoVex.Droid.Extensions;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using WebView = Android.Webkit.WebView;

namespace AlvoVex.Droid.Services
{
	public class ReaderWebViewClient : FormsWebViewClient
    {
        public long BookId { get; set; }
        public string IndexHTMLBody { get; set; }
        public string ReaderIndexUrl { get; set; }
        public ApplicationJavascriptInterface ApplicationJavascriptInterface { get; set; }
        public event EventHandler<BackToShelfEventArgs> BackToShelfRequested;
        public event EventHandler<EventLogModel> LogEvent;
        /// <summary>
        /// Marks the injected script tag, so that a second injection into the same HTML can be
        /// detected.
        /// </summary>
        private const string injectedScriptTagId = "alvovexMobileAppAndroidContext";
        /// <summary>
        /// Header names whose values are replaced by [redacted] when headers are attached to error
        /// reports; names are matched regardless of case.
        /// </summary>
        private static readonly string[] sensitiveHeaders = { "Authorization", "Cookie", "Set-Cookie" };
        /// <summary>
        /// Stays true until LoadIndex runs, so every request seen before the index is served is
        /// logged as FirstLoad.
        /// </summary>
        private bool isFirstLoad = true;
        private bool disposed;
        private IBackendOperationService _backendOperationService;
        public ReaderWebViewClient(WebViewRenderer renderer, long bookId, long epubId, string sessionId) : base(renderer)
		{
			// The service is built per reader from named bookId, epubId and sessionId arguments.
			// Its OnLoggedOut subscription is removed again in Dispose.
			_backendOperationService = AppContainer.Resolve<IBackendOperationService>(("bookId", bookId),
                ("epubId", epubId),
                ("sessionId", sessionId));

            _backendOperationService.OnLoggedOut += OnLoggedOut;
        }

        /// <summary>
        /// Constructor used when the Java side hands over an existing peer. It leaves the backend
        /// service null, so ShouldInterceptRequest answers every request with the disposed
        /// response.
        /// </summary>
        protected ReaderWebViewClient(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        private void OnLoggedOut(object sender, BackToShelfEventArgs eventArgs)
        {
            BackToShelfRequested?.Invoke(this, eventArgs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // disposed is set before the service is released, so requests running on other
                // threads see it and stop calling the service.
                disposed = true;
                if (_backendOperationService != null)
                {
                    _backendOperationService.OnLoggedOut -= OnLoggedOut;
                }
                _backendOperationService?.Dispose();
                _backendOperationService = null;
            }
            base.Dispose(disposing);
        }

        private string GetTaskId(IWebResourceRequest request)
        {
            return $"{request.Method} {request.Url}";
        }

        private bool IsBackButtonPressed(IWebResourceRequest request)
        {
            return request.Url.ToString().StartsWith("alvovex://back");
        }

        /// <summary>
        /// Answers with a 503 status, an empty body and X-PROXY-SERVED set to
        /// WebViewClientDisposed, which sets it apart from responses produced by the backend.
        /// </summary>
        private WebResourceResponse GetDisposedResponse()
        {
            var contentType = "text/plain";
            var encoding = "utf-8";
            var statusCode = 503;
            var reasonPhrase = "WebViewClient Disposed";
            var responseHeaders = new Dictionary<string, string> { { "X-PROXY-SERVED", "WebViewClientDisposed" } };
            return new WebResourceResponse(contentType, encoding, statusCode, reasonPhrase, responseHeaders, new MemoryStream());
        }

        /// <summary>
        /// Android calls this on a background thread for each request. Returning null lets the
        /// WebView load the resource itself, which happens here when the backend gives no result or
        /// the task fails before a response is set.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
		{
			WebResourceResponse webResourceResponse = null;
            var requestTaskId = GetTaskId(request);

            if (disposed || _backendOperationService == null)
            {
                return GetDisposedResponse();
            }

            if (isFirstLoad)
            {
                LogEvent?.Invoke(this, new EventLogModel { 
                    Href = request.Url?.ToString(), 
                    Event = "FirstLoad" 
                });
            }
			
			var requestUrl = request.Url.ToString();
			// Only an exact string match with ReaderIndexUrl is served from IndexHTMLBody; any
			// other URL, including one with an added query, goes to the backend.
			if (requestUrl.Equals(ReaderIndexUrl))
			{
				webResourceResponse = LoadIndex(); 
			}
			else
			{
                // WebViewClient is synchonous, android's web components is modal
                // so calling async code is totally okay. we're providing the html
                // wait here otherwise the webview termination occurs mid-network operation
                // so app continues to run but webview re-initializes... freaking out on
                // async operations. So just let them all finish before returning the response.
                try
                {
                    Task.Run(async () =>
                    {
                        if (IsBackButtonPressed(request))
                        {
                            // Back requests get an empty 200 JSON answer marked BackButton so the
                            // page's request completes, and the shelf navigation is raised after
                            // that.
                            webResourceResponse = await GetResponse(new OperationResult
                            {
                                Status = OperationResultStatus.BackButton,
                                Response = NetworkOperationHelper.GetEmptyResponse("application/json", System.Net.HttpStatusCode.OK),
                            });
                            BackToShelfRequested?.Invoke(this, new BackToShelfEventArgs(BackToShelfEventArgs.ReasonType.BackToShelfTapped));
                        }
                        else
                        {
                            // The body is looked up from the page's recorded payloads by method
                            // and path; a request with nothing recorded carries a null body.
                            var operation = request.ToBackendOperation(GetBody(request));

                            // Disposal may have happened on another thread since the check at the
                            // top, so it is checked again before the service is used.
                            if (!disposed && _backendOperationService != null)
                            {
                                var operationResult = await _backendOperationService?.Execute(operation);
                                if (operationResult != null)
                                {
                                    webResourceResponse = await GetResponse(operationResult);
                                }
                            }
                            else
                            {
                                webResourceResponse = GetDisposedResponse();
                            }
                        }
                    }).Wait();
                }
                catch (AggregateException aggregateException)
                {
                    // Wait wraps task failures in an AggregateException. Each inner failure is
                    // tracked with the request URL, and the response stays null.
                    foreach (var exception in aggregateException.InnerExceptions)
                    {
                        var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                        errorTrackerService.TrackError(exception, new Dictionary<CrashProperty, object>
                        {
                            { CrashProperty.Url, requestUrl }
                        });
                    }
                }
                catch (Exception e)
                {
                    var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                    errorTrackerService.TrackError(e, new Dictionary<CrashProperty, object>
                        {
                            { CrashProperty.Url, requestUrl }
                        });
                }

            }

            return webResourceResponse;

        }

        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            base.OnReceivedError(view, request, error);
        }

        private async Task<WebResourceResponse> GetResponse(OperationResult operationResult)
        {
            HttpResponseMessage httpResponseMessage = operationResult.Response;
            var responseHeaders = new Dictionary<string, string>();

            // Headers are flattened to one value per name because TryAdd keeps the first value. A
            // header with two values, such as two Set-Cookie lines, passes only the first, and a
            // message header wins over a content header with the same name.
            foreach (var (key, value) in httpResponseMessage.Headers.SelectMany(x => x.Value.Select(v => (x.Key, v))))
            {
                responseHeaders.TryAdd(key, value);
            }

            if (httpResponseMessage.Content != null)
            {
                foreach (var (key, value) in httpResponseMessage.Content.Headers.SelectMany(x => x.Value.Select(v => (x.Key, v))))
                {
                    responseHeaders.TryAdd(key, value);
                }
            }

            // Marks how the response was produced, for example "BackButton" for the back signal.
            responseHeaders.Add("X-PROXY-SERVED", Enum.GetName(typeof(OperationResultStatus), operationResult.Status));

            var statusCode = (int)httpResponseMessage.StatusCode;

            // Redirects are not passed to the WebView. A 3xx status is reported with both header
            // sets attached, sensitive values redacted, and is replaced by a 500 response with no
            // body.
            if (statusCode >= 300 && statusCode <= 399)
            {


                var errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
                errorTrackerService.TrackError(new UnsupportedStatusCodeException(), new Dictionary<CrashProperty, object>
                    {
                        { CrashProperty.Method, httpResponseMessage.RequestMessage?.Method },
                        { CrashProperty.Url, httpResponseMessage.RequestMessage?.RequestUri },
                        { CrashProperty.StatusCode,  statusCode }
                    },
                    ErrorAttachmentLog.AttachmentWithText(HeadersForLog(httpResponseMessage.Headers), "responseHeaders"),
                    ErrorAttachmentLog.AttachmentWithText(HeadersForLog(httpResponseMessage.RequestMessage.Headers), "requestHeaders"));
               
                return new WebResourceResponse("text/plain", "utf-8", 500 , "Unsupported Response Status Code", new Dictionary<string, string>(), null);
            }

            // The charset of the Content-Type is passed as the encoding; null when absent.
            var contentType = httpResponseMessage.Content?.Headers.ContentType?.MediaType;
            // For a content type of "text/html; charset=utf-8", the WebView receives text/html and
            // utf-8.
            var encoding = httpResponseMessage.Content?.Headers.ContentType?.CharSet;
            // The content stream is handed to the WebView unread, and the WebView reads it after
            // this method returns.
            Stream responseStream = httpResponseMessage.Content == null ? null : await httpResponseMessage.Content.ReadAsStreamAsync();
            // An empty reason phrase falls back to the status name, so 404 gives NotFound, because
            // WebResourceResponse rejects an empty reason phrase.
            var responseMessage = string.IsNullOrWhiteSpace(httpResponseMessage.ReasonPhrase) ? httpResponseMessage.StatusCode.ToString() : httpResponseMessage.ReasonPhrase;

            return new WebResourceResponse(contentType, encoding, statusCode, responseMessage, responseHeaders, responseStream);
        }

        /// <summary>
        /// Formats headers one per line as "Name: v1, v2", joined with CRLF; a null collection
        /// gives an empty string.
        /// </summary>
        private static string HeadersForLog(HttpHeaders headers)
        {
            if (headers == null)
            {
                return string.Empty;
            }

            return string.Join("\r\n", headers.Select(h =>
                $"{h.Key}: {(sensitiveHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase) ? "[redacted]" : string.Join(", ", h.Value))}"));
        }

        private string GetBody(IWebResourceRequest request)
        {
            // The key has to match what the page recorded: the request method paired with the
            // path, plus "?" and the query when there is one, for example /notes?id=3.
            var path = request.Url.Path;
            if (!string.IsNullOrEmpty(request.Url.Query))
            {
                path = path + "?" + request.Url.Query;
            }

            return ApplicationJavascriptInterface?.GetPayload(request.Method, path);
        }

        private WebResourceResponse LoadIndex()
        {
            var contentType = "text/html";
            var body = StreamHelper.ConvertStringToStream(InjectXMLHttpRequestScript(IndexHTMLBody));
            // Clearing the flag here ends FirstLoad logging once the index has been served.
            isFirstLoad = false;
            return new WebResourceResponse(contentType, "UTF-8", body);
        }

        private string InjectXMLHttpRequestScript(string html)
        {
            // webview may request the index multiple times - protect against it
            if (string.IsNullOrWhiteSpace(html) || html.Contains($"<script id=\"{injectedScriptTagId}\""))
            {
                return html;
            }

            var resourceService = AppContainer.Resolve<IResourceService>();
            var xmlHttpRequestOverride = resourceService.LoadResourceString("XMLHttpRequestOverride.js");
            var android = resourceService.LoadResourceString("android.js");
            // Both scripts go right after the literal "<head>" tag, the tagged override first. A
            // head tag with attributes or different case is not matched and leaves the HTML
            // unchanged, while every literal occurrence gets its own copy.
            return html.Replace("<head>",  $"<head>" +
                $"<script id=\"alvovexMobileAppAndroidContext\" type=\"text/javascript\">{xmlHttpRequestOverride}</script>" + 
                $"<script type=\"text/javascript\">{android}</script>");
        }
    }
}
