/*
 * Signs a user in through a CSRF-token handshake, stores the session in preferences, reads it
 * back, and starts password resets. Login checks connectivity and records a trace entry and
 * analytics properties. It then fetches the user-me model for a CSRF token, posts the credentials,
 * and saves the JWT before fetching user-me a second time. It builds UserProperties from that
 * second response and writes them with the refresh token and autologin flag. The preferences store
 * is the shared state: SaveJWTToken and SaveUserData write it, and GetSavedAuthenticationModel
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public class LoginService : BaseService, ILoginService
    {
        private IAuthenticationService _authService;
        private IAnalyticsService _analyticsService;
        private INetworkAccessService _networkAccessService;
        private ITracingService _tracingService;
        private IPreferences _preferencesService;

        /// <summary>
        /// Every dependency is required and throws ArgumentNullException when missing; the base
        /// address handed to BaseService comes from Settings.
        /// </summary>
        public LoginService(IAuthenticationService authService,
            IAnalyticsService analyticsService,
            INetworkAccessService networkAccessService,
            ITracingService tracingService,
            IPreferences preferencesService)
            : base(Settings.AlvovexBaseAddress)
        {
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _analyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
            _networkAccessService = networkAccessService ?? throw new ArgumentNullException(nameof(networkAccessService));
            _tracingService = tracingService ?? throw new ArgumentNullException(nameof(tracingService));
            _preferencesService = preferencesService ?? throw new ArgumentNullException(nameof(preferencesService));
        }

        /// <summary>
        /// Returns null in two cases: when there is no network access, and when the first user-me
        /// call succeeds but carries an empty CSRF token. Any other outcome returns a response
        /// whose error, if any, comes from the login call or from whichever user-me call failed.
        /// </summary>
        public async Task<NetworkResponse<JWTNetworkModel>> Login(string email, string password, string twoFactorCode)
        {
            if (!_networkAccessService.IsNetworkAccessible())
            {
                return null;
            }

            NetworkResponse<JWTNetworkModel> result = new NetworkResponse<JWTNetworkModel>();
            _tracingService.AddEntry(TraceEntry.Login);
            // Runs before any request, so analytics get the typed email even when the login later
            // fails.
            SetUserPropertiesForAnalytics(email);

            var userMeModelResult = await _authService.GetUserMeModel();

            if (!userMeModelResult.IsErrorOccured())
            {
                var csrfToken = userMeModelResult.Content.Data.Attributes.CSRFToken;

                if (string.IsNullOrEmpty(csrfToken))
                {
                    return null;
                }

                // When this call fails, its error stays in result and nothing is written to
                // preferences.
                result = await _authService.Login(email, password, csrfToken, twoFactorCode);

                if (!result.IsErrorOccured())
                {
                    //We need this token for the following request
                    SaveJWTToken(result.Content.Data.JWT);

                    // If this second call fails, the new JWT is already saved but the email,
                    // refresh token and user fields are not updated.
                    var finalUserMeResult = await _authService.GetUserMeModel();

                    if (!finalUserMeResult.IsErrorOccured())
                    {
                        var userProperties = GetUserProperties(finalUserMeResult);

                        SaveUserData(email, result.Content.Data.JWT, result.Content.Data.RefreshToken, result.Content.Data.TwoFactorEnabled, userProperties);
                    }
                    else
                    {
                        await result.SetFromNetworkResponse(finalUserMeResult);
                    }
                }
            }
            else
            {
                await result.SetFromNetworkResponse(userMeModelResult);
            }

            return result;
        }

        /// <summary>
        /// Unset keys come back as an empty string, or as -1 for the platform id, the same -1 that
        /// SaveUserData stores when PlatformId is null.
        /// </summary>
        public AuthenticationData GetSavedAuthenticationModel()
        {
            var email = _preferencesService.Get(PreferencesConstants.UserEmailKey, string.Empty);
            var jwt = _preferencesService.Get(PreferencesConstants.JWTTokenKey, string.Empty);
            var platformId = _preferencesService.Get(PreferencesConstants.UserPlatformIdKey, -1L);

            return new AuthenticationData
            {
                Email = email,
                JWT = jwt,
                PlatformOwnerId = platformId
            };
        }

        private UserProperties GetUserProperties(NetworkResponse<UserMeNetworkModel> userMe)
        {
            // Id is filled only when the relationships dictionary has a "user" entry; otherwise it
            // is null, and the lookup of included details below is skipped.
            var result = new UserProperties()
            {
                Id = userMe.Content?.Data?.Relationships?.ContainsKey("user") == true ? userMe.Content?.Data?.Relationships["user"]?.Data?.Id : null,
                PlatformId = userMe.Content?.Data?.Attributes?.PlatformUserId
            };

            //Include details
            if (!string.IsNullOrWhiteSpace(result.Id))
            {
                // Takes the first included entry that is a "user" with the same id; if none
                // matches, only Id and PlatformId are set.
                var include = userMe.Content?.Included?.FirstOrDefault(x => x.Type == "user" && x.Id == result.Id)?.Attributes;

                if (include != null)
                {
                    result.FullName = include.FirstName + " " + include.LastName;
                    result.Email = include.Email;
                    // Trimming removes the joining space when a part is missing: FirstName "Ann"
                    // with a null LastName gives "Ann " and then "Ann".
                    result.FullName = result.FullName?.Trim();
                    if (result.Email != null)
                    {
                        var indexOfAt = result.Email.IndexOf('@');
                        if (indexOfAt >= 0)
                        {
                            result.EmailDomain = result.Email.Substring(indexOfAt + 1);
                        }
                    }
                }
            }

            return result;
        }

        public class UserProperties
        {
            public string Id { get; internal set; }
            public string FullName { get; internal set; }
            public string Email { get; internal set; }
            public long? PlatformId { get; internal set; }
            public string EmailDomain { get; internal set; }
        }

        private void SaveUserData(string email, string jwtToken, string refreshToken, bool isTwoFactor, UserProperties userProperties)
        {
            _preferencesService.Set(PreferencesConstants.UserEmailKey, email);
            _preferencesService.Set(PreferencesConstants.RefreshTokenKey, refreshToken);
            // Autologin is stored as true only for accounts without two-factor authentication.
            _preferencesService.Set(PreferencesConstants.AutologinKey, !isTwoFactor);

            _preferencesService.Set(PreferencesConstants.UserNameKey, userProperties.FullName);
            _preferencesService.Set(PreferencesConstants.UserIdKey, userProperties.Id);
            _preferencesService.Set(PreferencesConstants.UserPlatformIdKey, userProperties.PlatformId ?? -1L);
            _preferencesService.Set(PreferencesConstants.UserEmailDomainKey, userProperties.EmailDomain);
        }

        private void SaveJWTToken(string jwtToken)
        {
            _preferencesService.Set(PreferencesConstants.JWTTokenKey, jwtToken);
        }

        private void SetUserPropertiesForAnalytics(string email)
        {
            _analyticsService.InitUserProperties(email);
        }

        public class MethodsPaths
        {
            /// <summary>
            /// Relative path; the Referer header in ForgotPassword joins it to the base address
            /// with a "/".
            /// </summary>
            public const string ForgotPassword = "accounts/forgot_mobile/";
        }

        public async Task<NetworkErrorModel> ForgotPassword(string email)
        {
            // Unlike Login, no network gives an error model with the localized message rather than
            // null.
            if (!_networkAccessService.IsNetworkAccessible())
            {
                return new NetworkErrorModel()
                {
                    Message = Resources.StringResources.NoNetworkAccessMessage
                };
            }

            var csrfTokenResult = await _authService.GetUserMeModel();
            if (csrfTokenResult.IsErrorOccured())
            {
                return csrfTokenResult.Error;
            }

            var csrfToken = csrfTokenResult.Content.Data.Attributes.CSRFToken;
            var jsonEmail = JsonConvertHelper.SerializeObject(new { email }); // body

            // The CSRF token goes out both as the X-CSRFTOKEN header and as a hand-built csrftoken
            // Cookie header.
            var result = await ProcessRequestAsync(() =>
            {
                var request = ComposeRequest(HttpMethod.Post, MethodsPaths.ForgotPassword,
                    new Dictionary<string, string>
                    {
                        {"X-CSRFTOKEN", csrfToken},
                        {"Referer", Settings.AlvovexBaseAddress + "/" + MethodsPaths.ForgotPassword},
                        {"Cookie", $"csrftoken={csrfToken}"}
                    });
                request.Content = new StringContent(jsonEmail, Encoding.UTF8, "application/json");

                return request;
            }, false, true);

            // Only the error part of the response is passed back to the caller.
            return result.Error;
        }
    }
}
