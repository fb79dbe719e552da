/*
 * Lets the user pick one of three cultures from a platform action sheet and applies the chosen one
 * to the app.
 */
using Xamarin.Forms;
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Services.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace AlvoVex.Services.Implementations
{
    public class LanguageService : ILanguageService
    {
        /// <summary>
        /// Fixed at false, so the language option is reported as hidden.
        /// </summary>
        public bool IsChangeLanguageVisible => false;

        public async Task ChooseLanguage()
        {
            // The list order matters: the sheet returns an index into this list, and its rows are
            // built in the same order.
            var cultures = new List<CultureInfo>()
            {
                CultureInfo.CreateSpecificCulture("en"),
                CultureInfo.CreateSpecificCulture("fr"),
                CultureInfo.CreateSpecificCulture("ru")
            };

            var normalColor = (Color)Xamarin.Forms.Application.Current.Resources["ActionSheetNormalTextColor"];
            var sheetPlatformService = DependencyService.Get<IShowActionSheet>();

            // With no platform action sheet registered, nothing is shown and the culture stays
            // unchanged.
            if (sheetPlatformService != null)
            {
                var result = await sheetPlatformService.ShowActionSheet(cultures.Select(l => new Models.Infrastructure.ActionSheetModel(l.NativeName, normalColor)).ToList());

                var currentApp = Xamarin.Forms.Application.Current as App;
                // Skipped when the current application is not an App.
                currentApp?.SetCulture(cultures[result]);
            }
        }
    }
}
