/*
 * Exchanges the stored refresh token for a new JWT and saves the JWT in preferences under
 * JWTTokenKey; the refresh token itself stays as stored.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public partial class AuthenticationService
    {
        public async Task<NetworkResponse<RefreshJWTResponse>> RefreshAuthToken()
        {
            var refreshToken = AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.RefreshTokenKey, string.Empty);
            var refreshRequestResult = new NetworkResponse<RefreshJWTResponse>();

            var refreshRequest = new RefreshJWTRequest()
            {
                RefreshToken = refreshToken
            };

            // A missing or blank refresh token returns a response carrying an ArgumentException
            // without any network call, so the failure arrives through the response rather than as
            // a thrown exception.
            if(string.IsNullOrWhiteSpace(refreshToken))
            {
                refreshRequestResult.SetException(new System.ArgumentException("Refresh token is missing", nameof(refreshToken)));
                return refreshRequestResult;
            }

            System.Func<HttpRequestMessage> jwtRequestFactory = () =>
            {
                var request = ComposeRequest(HttpMethod.Post, MethodsPaths.RefreshJWTService);
                var requestBodyJson = JsonConvertHelper.SerializeObject(refreshRequest);
                request.Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");
                return request;
            };

            // The placeholder result created above is replaced here by the network response.
            refreshRequestResult = await ProcessRequestAsync<RefreshJWTResponse>(jwtRequestFactory, false);

            if (!refreshRequestResult.IsErrorOccured())
            {
                // A successful response whose JWT is null leaves the stored JWT unchanged but is
                // still returned as a success.
                if (refreshRequestResult.Content?.JWT != null)
                {
                    AppContainer.Resolve<IPreferences>()
                                .Set(PreferencesConstants.JWTTokenKey, refreshRequestResult.Content.JWT);
                }
            }

            return refreshRequestResult;
        }

        /// <summary>
        /// Serializes as {"refresh": token}, the body posted to RefreshJWTService.
        /// </summary>
        private class RefreshJWTRequest
        {
            [JsonProperty(PropertyName = "refresh")]
            public string RefreshToken { get; set; }
        }
    }
}
