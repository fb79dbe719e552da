/*
 * Picks, for each requested style name, the most specific variant in a resource dictionary that
 * fits the current platform, idiom and screen orientation, and copies it under the bare name.
 * SetDynamicStyles works out the orientation once from the main display, asks GetSearchKeys for
 * candidate keys ordered from most to least specific, and takes the first one the dictionary
 * holds. When no candidate exists, the bare key is left as it was and the miss is sent to the
 * error tracker with the keys that share the style's prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlvoVex.Infrastructure;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlvoVex.Helpers
{
    internal class DynamicStyleHelper
    {
        /// <summary>
        /// Candidates run from most to least specific. For style "Header" on an iOS phone in
        /// portrait: "Header-ios-phone-portrait", "Header-phone-portrait", "Header-phone",
        /// "Header-portrait", then "HeaderBase".
        /// </summary>
        public static List<string> GetSearchKeys(string dynamicStyle, string orientation)
        {
            var searchKeys = new List<string>();

            searchKeys.Add(dynamicStyle + "-" + DeviceInfo.Platform.ToString().ToLowerInvariant() + "-" + Device.Idiom.ToString().ToLowerInvariant() + "-" + orientation.ToLowerInvariant());

            searchKeys.Add(dynamicStyle + "-" + Device.Idiom.ToString().ToLowerInvariant() + "-" + orientation.ToLowerInvariant());

            searchKeys.Add(dynamicStyle + "-" + Device.Idiom.ToString().ToLowerInvariant());

            searchKeys.Add(dynamicStyle + "-" + orientation);

            searchKeys.Add(dynamicStyle + "Base");

            return searchKeys;
        }

        public static void SetDynamicStyles(ResourceDictionary resources, List<string> dynamicStyles)
        {
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            // A square display (equal width and height) counts as landscape.
            var orientation = displayInfo.Width < displayInfo.Height ? "portrait" : "landscape";

            foreach (var dynamicStyle in dynamicStyles)
            {
                var foundKey = GetSearchKeys(dynamicStyle, orientation).FirstOrDefault(s => resources.ContainsKey(s));
                if (foundKey != null)
                {
                    // Overwrites whatever the dictionary held under the bare style name with the
                    // matched variant.
                    resources[dynamicStyle] = resources[foundKey];
                }
                else
                {
                    // The listed options cover only keys beginning with the style name and a dash,
                    // so a "Base" variant never shows up here.
                    var exception = new Exception("Style not found: " + dynamicStyle + ". Possible styles: " + String.Join(", ", resources.Keys.Where(s => s.StartsWith(dynamicStyle + "-"))));
                    // The tracker is resolved with a null check, so if none is registered the miss
                    // goes unreported.
                    AppContainer.Resolve<Services.Interfaces.IErrorTrackerService>()?.TrackError(exception,
                        new Dictionary<Models.Infrastructure.CrashProperty, object>
                        {
                            { Models.Infrastructure.CrashProperty.Type, Device.Idiom },
                            { Models.Infrastructure.CrashProperty.Value, orientation },
                            { Models.Infrastructure.CrashProperty.Key, dynamicStyle }
                        });
                }
            }
        }
    }
}
