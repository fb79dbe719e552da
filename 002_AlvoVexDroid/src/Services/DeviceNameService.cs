/*
 * Returns a device name for display, preferring the secure setting "bluetooth_name" and falling
 * back to Xamarin.Essentials DeviceInfo.Name when that setting is null or empty.
 */
using Android.Content;
using Android.Provider;
using AlvoVex.Services.Interfaces;
using Xamarin.Essentials;

namespace AlvoVex.Droid.Services
{
    public class DeviceNameService : IDeviceNameService
    {
        public string GetDeviceName()
        {
            var deviceName = Settings.Secure.GetString(Platform.AppContext.ContentResolver, "bluetooth_name");
            if (string.IsNullOrEmpty(deviceName))
            {
                deviceName = DeviceInfo.Name;
            }
            return deviceName;
        }
    }
}
