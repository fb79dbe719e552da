// Stand-in for Java.Lang (Mono.Android): the peer base class of every Android object, and the system properties.
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// Base of every Android object. There is no Java side here, so disposing only runs the
    /// subclass's Dispose(bool).
    /// </summary>
    public class Object : IDisposable
    {
        public Object()
        {
        }

        public Object(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public sealed class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }
    }

    public static class JavaSystem
    {
        static readonly Dictionary<string, string> _properties = ReadProperties();

        /// <summary>
        /// Returns null for a property that is not set, as Java does.
        /// </summary>
        public static string GetProperty(string key)
        {
            lock (_properties)
            {
                return _properties.TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>
        /// Android fills http.proxyHost/http.proxyPort from the system proxy; this machine's system
        /// proxy is the http_proxy environment variable.
        /// </summary>
        static Dictionary<string, string> ReadProperties()
        {
            var properties = new Dictionary<string, string>();
            var proxy = Environment.GetEnvironmentVariable("http_proxy") ?? Environment.GetEnvironmentVariable("HTTP_PROXY");
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                if (!proxy.Contains("://"))
                {
                    proxy = "http://" + proxy;
                }
                if (Uri.TryCreate(proxy, UriKind.Absolute, out var uri))
                {
                    properties["http.proxyHost"] = uri.Host;
                    properties["http.proxyPort"] = uri.Port.ToString();
                }
            }
            return properties;
        }
    }
}
