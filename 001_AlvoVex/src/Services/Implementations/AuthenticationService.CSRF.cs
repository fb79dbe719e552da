/*
 * Fetches the current user record from the account service and, on success, stores its CSRF token
 * in preferences under CSRFTokenKey; the response is returned whether or not an error occurred.
 */
using System;
using System.Net.Http;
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
        public async Task<NetworkResponse<UserMeNetworkModel>> GetUserMeModel()
        {
            // Passed as a factory because an HttpRequestMessage can be sent only once.
            var csrfRequestFactory = new Func<HttpRequestMessage>(
                () => ComposeRequest(HttpMethod.Get, MethodsPaths.CSRFService));
            var result = await ProcessRequestAsync<UserMeNetworkModel>(csrfRequestFactory, true);

            if (!result.IsErrorOccured())
            {
                AppContainer.Resolve<IPreferences>()
                            .Set(PreferencesConstants.CSRFTokenKey, result.Content.Data.Attributes.CSRFToken);
            }

            return result;
        }
    }
}
