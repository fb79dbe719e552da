/*
 * Sets and reads a device UUID and supplies a user-agent string.
 */
namespace AlvoVex.Services.Interfaces
{
    public interface IDeviceInfoService
    {
        void SetDeviceUuid();
        string GetDeviceUuid();
        string GetUserAgentString();
    }
}
