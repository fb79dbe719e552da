/*
 * Reads the JVM http.proxyHost and http.proxyPort properties and builds a WebProxy from them.
 */
using System.Net;
using Java.Lang;
using AlvoVex.Services.Implementations;

namespace AlvoVex.Droid.Services
{
    public class ProxyInfoProvider : IProxyInfoProvider
    {
        public WebProxy GetProxySettings()
        {
            string host = JavaSystem.GetProperty("http.proxyHost");
            string port = JavaSystem.GetProperty("http.proxyPort");

            // Both values are needed; host "proxy" with port "8080" gives a WebProxy for
            // "proxy:8080", otherwise the result is null.
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port))
            {
                return null;
            }

            return new WebProxy($"{host}:{port}");
        }
    }
}
