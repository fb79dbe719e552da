/*
 * Keeps a random device UUID in app preferences and builds a user agent string from app and device
 * information.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Services.Interfaces;
using System;
using Unidecode.NET;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.Services.Implementations
{
    public class DeviceInfoService : IDeviceInfoService
    {
        IPreferences _preferencesService;
        IDeviceInfo _deviceInfo;
        IAppInfo _appInfoService;
        IDeviceNameService _deviceNameService;

        public DeviceInfoService(IPreferences preferencesService, IDeviceInfo deviceInfo, IAppInfo appInfoService, IDeviceNameService deviceNameService)
        {
            _preferencesService = preferencesService;
            _deviceInfo = deviceInfo;
            _appInfoService = appInfoService;
            _deviceNameService = deviceNameService;
        }

        /// <summary>
        /// Creates the UUID only when none is stored, so repeated calls keep the first value for as
        /// long as the preferences hold it.
        /// </summary>
        public void SetDeviceUuid()
        {
            if (string.IsNullOrEmpty(_preferencesService.Get(PreferencesConstants.DeviceUuidKey, string.Empty)))
            {
                _preferencesService.Set(PreferencesConstants.DeviceUuidKey, Guid.NewGuid().ToString());
            }
        }

        /// <summary>
        /// Returns an empty string until SetDeviceUuid has run.
        /// </summary>
        public string GetDeviceUuid()
        {
            return _preferencesService.Get(PreferencesConstants.DeviceUuidKey, string.Empty);
        }

        public string GetUserAgentString()
        {
            // A null name from the device name service falls back to the Xamarin.Essentials device
            // name; Unidecode then turns any non-ASCII characters into ASCII approximations.
            var deviceName = _deviceNameService.GetDeviceName();
            //iPhone/10.0.15 (iPhone) iOS 16.0.2 iPhone 
            var result = $"{_appInfoService.Name}/{_appInfoService.VersionString} ({deviceName ?? _deviceInfo.Name}) {_deviceInfo.VersionString} {_deviceInfo.Platform}".Unidecode();
            return result;
        }
    }
}
