// Stand-in for Android.Webkit's clients, settings, requests and responses (Mono.Android).
using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;
using Android.OS;
using Android.Runtime;

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        bool _supportMultipleWindows;

        public bool JavaScriptEnabled { get; set; }

        public bool DomStorageEnabled { get; set; }

        public void SetSupportMultipleWindows(bool support)
        {
            _supportMultipleWindows = support;
        }

        public bool SupportMultipleWindows()
        {
            return _supportMultipleWindows;
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public WebViewClient()
        {
        }

        protected WebViewClient(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Null lets the WebView load the request from the network.
        /// </summary>
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            return null;
        }

        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }

        public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
        {
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        /// <summary>
        /// False: no new window is created.
        /// </summary>
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            return false;
        }
    }

    /// <summary>
    /// This stub's request lacks HasGesture and IsRedirect, which Android's request also gives.
    /// </summary>
    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }

        string Method { get; }

        IDictionary<string, string> RequestHeaders { get; }

        bool IsForMainFrame { get; }
    }

    internal sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, string method, bool isForMainFrame)
        {
            Url = Android.Net.Uri.Parse(url);
            Method = method;
            IsForMainFrame = isForMainFrame;
        }

        public Android.Net.Uri Url { get; }

        public string Method { get; }

        public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>();

        public bool IsForMainFrame { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        /// <summary>
        /// Throws, as Android does, for a status code outside 100-599 or a blank reason phrase.
        /// </summary>
        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase, IDictionary<string, string> responseHeaders, Stream data)
            : this(mimeType, encoding, data)
        {
            // Unlike Android, this stub accepts a status code from 300 to 399 and a reason phrase
            // with non-ASCII characters, while Android throws IllegalArgumentException for both.
            if (statusCode < 100 || statusCode > 599)
            {
                throw new Java.Lang.IllegalArgumentException("statusCode can't be less than 100 or greater than 599.");
            }
            if (string.IsNullOrWhiteSpace(reasonPhrase))
            {
                throw new Java.Lang.IllegalArgumentException("reasonPhrase can't be empty.");
            }
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ResponseHeaders = responseHeaders;
        }

        public string MimeType { get; }

        public string Encoding { get; }

        public int StatusCode { get; } = 200;

        public string ReasonPhrase { get; } = "OK";

        public IDictionary<string, string> ResponseHeaders { get; }

        public Stream Data { get; }
    }

    /// <summary>
    /// Only a description is carried in this stub; Android's error also gives an error code.
    /// </summary>
    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }
}

namespace Java.Interop
{
    /// <summary>
    /// The name a method is reachable by from Java (here: from the page's script).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
