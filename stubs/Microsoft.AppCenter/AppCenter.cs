// Stand-in for Microsoft.AppCenter: the SDK's start and user id, written to the log.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// The last user id set, or null.
        /// </summary>
        public static string UserId { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            Console.WriteLine("AppCenter Start: " + string.Join(", ", services.Select(service => service.Name)));
        }

        public static void SetUserId(string userId)
        {
            UserId = userId;
            Console.WriteLine("AppCenter SetUserId: " + userId);
        }

        /// <summary>
        /// Puts a logged value on one line.
        /// </summary>
        internal static string OneLine(string text) => text?.Replace("\r", "\\r").Replace("\n", "\\n");

        internal static string Format(System.Collections.Generic.IDictionary<string, string> properties) =>
            properties == null ? "{}" : "{" + string.Join(", ", properties.Select(pair => pair.Key + "=" + OneLine(pair.Value))) + "}";
    }
}
