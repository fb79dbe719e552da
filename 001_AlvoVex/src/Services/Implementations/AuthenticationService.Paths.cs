/*
 * Relative endpoint paths for the AuthenticationService requests, which go to the service built on
 * Settings.AlvovexBaseAddress.
 */
namespace AlvoVex.Services.Implementations
{
    public partial class AuthenticationService
    {
        public class MethodsPaths
        {
            public static string CSRFService = $"services/account/user/me";
            public static string JWTService = $"services/account/login?get_jwt=true";
            public static string RefreshJWTService = $"services/account/token/refresh";
        }
    }
}
