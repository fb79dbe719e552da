/*
 * Logs in with an email, password and two-factor code and returns the saved authentication data.
 * ForgotPassword takes an email and returns a NetworkErrorModel.
 */
using System.Threading.Tasks;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;

namespace AlvoVex.Services.Interfaces
{
    public interface ILoginService
    {
        Task<NetworkResponse<JWTNetworkModel>> Login(string email, string password, string twoFactorCode);
        AuthenticationData GetSavedAuthenticationModel();
        Task<NetworkErrorModel> ForgotPassword(string email);
    }
}
