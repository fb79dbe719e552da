/*
 * Sends HTTP requests relative to a per-instance base address through one static HttpClient. A
 * static constructor sets up that client once, with its proxy, redirect limit, 30-second timeout
 * and device and app headers.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AlvoVex.Helpers;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public class NetworkService : INetworkService
    {
        public string BaseAddress { get; }
        public Uri BaseAddressUri { get; }

        #region Infrstucture

        private static readonly HttpClient _client;

        static NetworkService()
        {
            var handler = new HttpClientHandler()
            {
                UseCookies = false,
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 10,
                Proxy = AppContainer.ResolveOptional<IProxyInfoProvider>()?.GetProxySettings()
            };

            _client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30),
            };

            _client.DefaultRequestHeaders.Add("User-Agent", AppContainer.Resolve<IDeviceInfoService>().GetUserAgentString());
            _client.DefaultRequestHeaders.Add("X-DEVICE-UUID", AppContainer.Resolve<IDeviceInfoService>().GetDeviceUuid());
            _client.DefaultRequestHeaders.Add("X-APP-VERSIONSTRING", AppContainer.Resolve<IAppInfo>().VersionString);
            _client.DefaultRequestHeaders.Add("X-APP-BUILDSTRING", AppContainer.Resolve<IAppInfo>().BuildString);
        }

        public NetworkService(string baseAddress)
        {
            BaseAddress = baseAddress;
            BaseAddressUri = new Uri(baseAddress);
        }

        public async Task<HttpResponseMessage> Send(HttpRequestMessage request)
        {
            var requestUri = new Uri(BaseAddressUri, request?.RequestUri);
            request.RequestUri = requestUri;
            return await _client.SendAsync(request);
        }

        #endregion
    }
}
