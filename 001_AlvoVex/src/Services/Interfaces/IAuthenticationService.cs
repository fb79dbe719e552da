/*
 * Network calls that log in with an email, password, CSRF token and two-factor code, fetch the
 * current user, and refresh the auth token. Each returns a NetworkResponse.
 */
using System.Threading.Tasks;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Services.Interfaces
{
    public interface IAuthenticationService
    {
        Task<NetworkResponse<JWTNetworkModel>> Login(string email, string password, string csrfToken, string twoFactorCode);
        Task<NetworkResponse<UserMeNetworkModel>> GetUserMeModel();
        Task<NetworkResponse<RefreshJWTResponse>> RefreshAuthToken();
    }
}
