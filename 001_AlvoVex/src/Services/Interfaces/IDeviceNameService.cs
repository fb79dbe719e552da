/*
 * Returns the device's name as a string.
 */
namespace AlvoVex.Services.Interfaces
{
    public interface IDeviceNameService
    {
        string GetDeviceName();
    }
}
