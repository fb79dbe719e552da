// Stand-in for Android.Webkit (Mono.Android): a WebView without a JS engine that loads pages through its client's request interception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.Webkit
{
    /// <summary>
    /// LoadUrl loads the page as Android does, off the main thread: the request goes through the
    /// client's ShouldInterceptRequest, and when the client answers null the page is fetched from
    /// the network. Then, on the main looper, the client hears OnPageStarted, any
    /// OnReceivedError/OnReceivedHttpError, and OnPageFinished, by which time the response
    /// (status, headers, body text) is kept as the loaded page. There is no script engine: the objects added with AddJavascriptInterface are
    /// kept by name for the host to call as the page's script would.
    /// </summary>
    public class WebView : ViewGroup
    {
        static readonly HttpClient _network = new HttpClient();

        readonly Dictionary<string, Java.Lang.Object> _javascriptInterfaces = new Dictionary<string, Java.Lang.Object>();
        readonly System.Threading.Thread _thread;
        int _loadNumber;
        string _url;
        string _tappedLink;

        public WebView(Context context) : base(context)
        {
            _thread = System.Threading.Thread.CurrentThread;
        }

        public WebSettings Settings { get; } = new WebSettings();

        public WebViewClient WebViewClient { get; private set; } = new WebViewClient();

        public WebChromeClient WebChromeClient { get; private set; }

        /// <summary>
        /// The URL being loaded or last loaded. Like every WebView method, only on the WebView's
        /// own thread.
        /// </summary>
        public string Url
        {
            get
            {
                CheckThread();
                return _url;
            }
        }

        /// <summary>
        /// The last page loaded: its response, whose body was read into LoadedPageText. Null until
        /// a load has finished.
        /// </summary>
        public WebResourceResponse LoadedResponse { get; private set; }

        public string LoadedPageText { get; private set; }

        /// <summary>
        /// The bridge objects the page's script can reach, by name.
        /// </summary>
        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces
        {
            get
            {
                lock (_javascriptInterfaces)
                {
                    return new Dictionary<string, Java.Lang.Object>(_javascriptInterfaces);
                }
            }
        }

        public void SetWebViewClient(WebViewClient client)
        {
            CheckThread();
            WebViewClient = client ?? new WebViewClient();
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            CheckThread();
            WebChromeClient = client;
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string name)
        {
            CheckThread();
            lock (_javascriptInterfaces)
            {
                _javascriptInterfaces[name] = obj;
            }
        }

        /// <summary>
        /// The link under the last touch (TapLink), else an empty result.
        /// </summary>
        public HitTestResult GetHitTestResult()
        {
            CheckThread();
            return new HitTestResult(_tappedLink);
        }

        /// <summary>
        /// A tap on a link that opens a new window (target="_blank"): with multiple windows
        /// supported the chrome client is asked for the window, else the link loads here.
        /// </summary>
        public void TapLink(string url)
        {
            CheckThread();
            _tappedLink = url;
            if (Settings.SupportMultipleWindows() && WebChromeClient != null)
            {
                WebChromeClient.OnCreateWindow(this, false, true, new Message());
            }
            else
            {
                LoadUrl(url);
            }
        }

        public void LoadUrl(string url)
        {
            CheckThread();
            var loadNumber = Interlocked.Increment(ref _loadNumber);
            var client = WebViewClient;
            var request = new WebResourceRequest(url, "GET", true);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var response = Fetch(client, request, out var error);
                var text = response != null ? ReadText(response) : null;
                Looper.MainLooper.Post(() =>
                {
                    if (loadNumber != Volatile.Read(ref _loadNumber))
                    {
                        return;
                    }
                    _url = url;
                    client.OnPageStarted(this, url, null);
                    if (error != null)
                    {
                        client.OnReceivedError(this, request, error);
                    }
                    else if (response.StatusCode >= 400)
                    {
                        client.OnReceivedHttpError(this, request, response);
                    }
                    LoadedResponse = response;
                    LoadedPageText = text;
                    client.OnPageFinished(this, url);
                });
            });
        }

        /// <summary>
        /// Sends a request as the loaded page's script would (an XMLHttpRequest or fetch): through
        /// the client's ShouldInterceptRequest, else the network. Blocks the calling thread, so not
        /// for the main thread. Returns the response (its Data unread) or null when it failed.
        /// </summary>
        public WebResourceResponse RequestFromPage(string url, string method, IDictionary<string, string> headers)
        {
            var request = new WebResourceRequest(url, method, false);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.RequestHeaders[header.Key] = header.Value;
                }
            }
            return Fetch(WebViewClient, request, out _);
        }

        /// <summary>
        /// Calls a bridge method as the page's script would: only methods marked
        /// [JavascriptInterface], by their [Export] name. Android runs these on a background
        /// thread, so not for the main thread.
        /// </summary>
        public object CallJavascriptInterface(string interfaceName, string methodName, params object[] args)
        {
            Java.Lang.Object target;
            lock (_javascriptInterfaces)
            {
                if (!_javascriptInterfaces.TryGetValue(interfaceName, out target))
                {
                    throw new InvalidOperationException($"{interfaceName} is not defined");
                }
            }
            var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null)
                .FirstOrDefault(m => (m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? m.Name) == methodName && m.GetParameters().Length == args.Length);
            if (method == null)
            {
                throw new InvalidOperationException($"{interfaceName}.{methodName} is not a function");
            }
            return method.Invoke(target, args);
        }

        WebResourceResponse Fetch(WebViewClient client, WebResourceRequest request, out WebResourceError error)
        {
            error = null;
            // An about: page is the browser's own and never reaches the client.
            if (request.Url.Scheme == "about")
            {
                return new WebResourceResponse("text/html", "utf-8", new MemoryStream());
            }
            var response = client.ShouldInterceptRequest(this, request);
            if (response != null)
            {
                return response;
            }
            try
            {
                using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url.ToString()))
                {
                    foreach (var header in request.RequestHeaders)
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    var networkResponse = _network.SendAsync(message).GetAwaiter().GetResult();
                    var headers = networkResponse.Headers.Concat(networkResponse.Content.Headers)
                        .GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.First().Value));
                    var body = new MemoryStream(networkResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                    var reason = string.IsNullOrWhiteSpace(networkResponse.ReasonPhrase) ? networkResponse.StatusCode.ToString() : networkResponse.ReasonPhrase;
                    return new WebResourceResponse(networkResponse.Content.Headers.ContentType?.MediaType, networkResponse.Content.Headers.ContentType?.CharSet,
                        (int)networkResponse.StatusCode, reason, headers, body);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is UriFormatException || e is System.Threading.Tasks.TaskCanceledException)
            {
                error = new WebResourceError(e.Message);
                return null;
            }
        }

        static string ReadText(WebResourceResponse response)
        {
            if (response.Data == null)
            {
                return string.Empty;
            }
            Encoding encoding;
            try
            {
                encoding = string.IsNullOrEmpty(response.Encoding) ? Encoding.UTF8 : Encoding.GetEncoding(response.Encoding);
            }
            catch (ArgumentException)
            {
                encoding = Encoding.UTF8;
            }
            using (var reader = new StreamReader(response.Data, encoding))
            {
                return reader.ReadToEnd();
            }
        }

        void CheckThread()
        {
            if (System.Threading.Thread.CurrentThread != _thread)
            {
                throw new Java.Lang.RuntimeException($"A WebView method was called on thread '{System.Threading.Thread.CurrentThread.Name}'. All WebView methods must be called on the same thread.");
            }
        }

        public class HitTestResult : Java.Lang.Object
        {
            internal HitTestResult(string extra)
            {
                Extra = extra;
            }

            public string Extra { get; }
        }
    }
}
