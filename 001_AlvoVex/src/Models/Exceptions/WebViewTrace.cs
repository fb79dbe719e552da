/*
 * Turns an error string reported by a WebView into an exception. When the string parses as a JSON
 * object, its message and stack fields supply Message and StackTrace. Source always reads WebView.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AlvoVex.Models.Exceptions
{
    public class WebViewTrace : Exception
    {
        private string _stackTrace = string.Empty;
        private string _message = string.Empty;

        public WebViewTrace(string originalMessage)
        {
            _message = originalMessage;

            // A string that is not a JSON object makes Parse throw, leaving the raw text as
            // Message and an empty StackTrace.
            try
            {
                var message = JObject.Parse(originalMessage);
                _stackTrace = message.Value<string>("stack");
                _message = message.Value<string>("message");
            }
            catch (Exception)
            {
                //keep message as it is
            }
        }

        public override string Message => _message;
        public override string StackTrace => _stackTrace;
        public override string Source => "WebView";
    }
}
