/*
 * Removes the session-bound preference entries when the user logs out, using the preferences
 * service resolved from DependencyService.
 */
using System.Collections.Generic;
using AlvoVex.Infrastructure;
using Xamarin.Forms;

namespace AlvoVex.Helpers
{
    public static class PreferencesHelper
    {
        /// <summary>
        /// Only these six keys are cleared; all other stored values, such as the device id, email
        /// and review counters, survive a logout.
        /// </summary>
        private static readonly string[] KeysThatShouldBeClearedAfterLogout = new[]
        {
            PreferencesConstants.AutologinKey,
            PreferencesConstants.SelectedMainTabKey,
            PreferencesConstants.LastReadingBookIdKey,
            PreferencesConstants.CSRFTokenKey,
            PreferencesConstants.JWTTokenKey,
            PreferencesConstants.RefreshTokenKey
        };

        public static void ClearPreferencesAfterLogout()
        {
            var preferecnes = DependencyService.Resolve<Xamarin.Essentials.Interfaces.IPreferences>();
            foreach (var key in KeysThatShouldBeClearedAfterLogout)
            {
                preferecnes.Remove(key);
            }
        }
    }
}
