/*
 * Returns proxy settings as a System.Net.WebProxy.
 */
using System.Net;

namespace AlvoVex.Services.Implementations
{
    public interface IProxyInfoProvider
    {
        WebProxy GetProxySettings();
    }
}
