/*
 * Reads JSON Web Tokens without any key. DecodeToken splits the token on dots, base64url-decodes
 * the header into JwtHeader and the payload into raw JSON text, and returns the signature still
 * encoded. DecodePayload and IsExpired both build on DecodeToken; IsExpired reads just the exp
 * claim and records a trace entry when the token has expired.
 */
using Newtonsoft.Json;
using AlvoVex.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using System.Text;
using Xamarin.Forms;

namespace AlvoVex.Helpers
{
    public static class JwtDecoder
    {
        public class JwtHeader
        {
            [JsonProperty("alg")]
            public string Algorithm { get; set; }

            [JsonProperty("typ")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Only the exp claim is mapped; every other claim in the payload is ignored. It is
        /// nullable so that a token without exp can be detected.
        /// </summary>
        public class JwtExpiration
        {
            [JsonProperty("exp")]
            public double? Expiration { get; set; }
        }

        internal static class DateTimeHelpers
        {
            private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            internal static DateTime FromUnixTime(long unixTime) => epoch.AddSeconds(unixTime);
        }

        public static (JwtHeader Header, string Payload, string Signature) DecodeToken(string token)
        {
            var parts = token.Split('.');
            // Three or more parts are accepted; anything past the third is ignored. Fewer parts
            // raise InvalidTokenPartsException.
            if (parts.Length > 2)
            {
                var header = JsonConvert.DeserializeObject<JwtHeader>(Base64DecodeToString(parts[0]));
                var payload = Base64DecodeToString(parts[1]);
                var signature = parts[2];
                return (header, payload, signature);
            }
            else
            {
                throw new InvalidTokenPartsException(nameof(token));
            }
        }

        public static T DecodePayload<T>(string token)
        {
            var res = DecodeToken(token);
            return JsonConvert.DeserializeObject<T>(res.Payload);
        }

        private static string Base64DecodeToString(string ToDecode)
        {
            // Turns base64url into standard base64: the two URL-safe characters are swapped back
            // and padding is restored to a multiple of four. A 10-character segment (10 % 4 = 2)
            // gets "==", a 7-character one gets "=", and a length leaving remainder 1 can never be
            // valid base64, so it throws.
            var incoming = ToDecode.Replace('-', '+').Replace('_', '/');
            switch (incoming.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    incoming += "==";
                    break;
                case 3:
                    incoming += "=";
                    break;
                default:{
                    throw new Exception("Not a legal base64 string!");}
            }
            var converted = Convert.FromBase64String(incoming);
            return Encoding.UTF8.GetString(converted);
        }

        public static bool IsExpired(string token)
        {
            var decodedToken = DecodeToken(token);
            var jwtExpiration = JsonConvert.DeserializeObject<JwtExpiration>(decodedToken.Payload);
            bool result = false;
            // A token without exp is treated as never expiring. The exp value counts seconds from
            // the Unix epoch and is truncated to whole seconds before being compared with the
            // current UTC time.
            if (jwtExpiration.Expiration.HasValue)
            {
                result = DateTimeHelpers.FromUnixTime((long)jwtExpiration.Expiration) < DateTime.UtcNow;
            }

            if (result)
            {
                // The trace entry is written only for expired tokens, and only when a tracing
                // service resolves.
                DependencyService.Resolve<ITracingService>()?.AddEntry(Infrastructure.TraceEntry.TokenExpired);
            }

            return result;
        }
    }
}
