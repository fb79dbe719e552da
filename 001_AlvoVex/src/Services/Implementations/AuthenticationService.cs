/*
 * The part of the partial authentication service that defines the constructor, the credential
 * bodies and Login. Login builds a credentials body, plain or with a one-time password, and hands
 * it with the CSRF token to GetJWTRequestFactory. The request is then sent through
 * ProcessRequestAsync and the JWT response is returned.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public partial class AuthenticationService : BaseService, IAuthenticationService
    {
        #region Constructor
        public AuthenticationService() : base(Settings.AlvovexBaseAddress)
        { }
        #endregion
        private class UserCredentials
        {
            [JsonProperty(PropertyName = "email")]
            public string Email { get; set; }
            [JsonProperty(PropertyName = "password")]
            public string Password { get; set; }
        }

        /// <summary>
        /// Adds one_time_password alongside the inherited email and password fields.
        /// </summary>
        private class TwoFactorUserCredentials : UserCredentials
        {
            [JsonProperty(PropertyName = "one_time_password")]
            public string TwoFactorCode { get; set; }
        }

        public async Task<NetworkResponse<JWTNetworkModel>> Login(string email, string password, string csrfToken, string twoFactorCode)
        {
            UserCredentials userCredentials;
            // Only null selects the plain body: an empty twoFactorCode still builds
            // TwoFactorUserCredentials and sends "" as the one-time password.
            if(twoFactorCode != null)
            {
                userCredentials = new TwoFactorUserCredentials();
                userCredentials.Email = email;
                userCredentials.Password = password;
                ((TwoFactorUserCredentials)userCredentials).TwoFactorCode = twoFactorCode;
            }
            else
            {
                userCredentials = new UserCredentials();
                userCredentials.Email = email;
                userCredentials.Password = password;
            }
            
            // Validation exceptions thrown here surface through the returned task, since the
            // method is async.
            var jwtRequest = GetJWTRequestFactory(userCredentials, csrfToken);
            return await ProcessRequestAsync<JWTNetworkModel>(jwtRequest);
        }
    }
}
