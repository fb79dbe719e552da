/*
 * Validates login inputs and returns a factory that builds the JWT login POST. The factory carries
 * the CSRF token both as the X-CSRFTOKEN header and as a csrftoken cookie, with Referer set to the
 * base address.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Models.NetworkModels;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public partial class AuthenticationService
    {
        private Func<HttpRequestMessage> GetJWTRequestFactory(UserCredentials userCredentials, string csrfToken)
        {
            // Checks run once, when the factory is created, so bad input throws before any
            // request; a null token gets ArgumentNullException, while an empty or blank one gets
            // ArgumentException.
            if (csrfToken == null)
            {
                throw new ArgumentNullException(nameof(csrfToken));
            }
            else if (string.IsNullOrWhiteSpace(csrfToken))
            {
                throw new ArgumentException("CSRF token is missing", nameof(csrfToken));
            }

            if (string.IsNullOrWhiteSpace(userCredentials.Email))
            {
                throw new ArgumentException("Email is missing", nameof(userCredentials.Email));
            }

            if (string.IsNullOrWhiteSpace(userCredentials.Password))
            {
                throw new ArgumentException("Password is missing", nameof(userCredentials.Password));
            }

            return new Func<HttpRequestMessage>(
                    () =>
                    {
                        // Each call of the factory composes a new message from the captured token
                        // and credentials, serializing the credentials again every time.
                        var requestHeaders = new Dictionary<string, string>()
                        {
                            {"X-CSRFTOKEN", csrfToken},
                            {"Cookie", "csrftoken=" + csrfToken},
                            {"Referer", Settings.AlvovexBaseAddress}
                        };

                        var request = ComposeRequest(HttpMethod.Post, MethodsPaths.JWTService, requestHeaders);
                        var jsonUserCredentials = JsonConvertHelper.SerializeObject(userCredentials);
                        request.Content = new StringContent(jsonUserCredentials, Encoding.UTF8, "application/json");

                        return request;
                    }
                );
        }
    }
}
