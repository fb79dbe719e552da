/*
 * Decides when to ask the user for an app store review, based on counters and dates kept in
 * preferences. RegisterAppStartOrResume and RegisterReaderClosure feed the conditions, and
 * ShowPreReviewScreen checks them. When they hold, it records today as a prompt date and shows a
 * popup on the main thread. "Love it" triggers the platform review request, while "needs work"
 * opens a second popup that can launch the support page. Prompt dates are kept as a JSON list
 * trimmed to the newest three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Helpers
{
    public static class ReviewServiceHelper
    {
        const int LOGIN_COUNT = 10;
        /// <summary>
        /// Every property here reads preferences afresh on each access, so the result reflects the
        /// latest stored values.
        /// </summary>
        public static bool ShouldShowReview
        {
            get
            {
                var shouldShow = false;

                // logged in 10 times, reader closed on one occasion, 30 days since last review, fewer than three review prompts in the past 365 days
                if (AppStartCount >= LOGIN_COUNT && HasClosedReaderOnce && Has30DaysPassedSinceLastReviewPrompt && HasLessThanThreeReviewShownPastYear)
                {
                    shouldShow = true;
                }

                return shouldShow;
            }
        }

        public static int AppStartCount
        {
            get =>AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.AppStartCountKey, 0);
            private set => AppContainer.Resolve<IPreferences>().Set(PreferencesConstants.AppStartCountKey, value);
        }

        public static bool HasClosedReaderOnce
        {
            get => AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.HasClosedReaderOnceKey, false);
            // The setter stores true whatever value is assigned, so this flag can only be switched
            // on, never cleared, through it.
            private set => AppContainer.Resolve<IPreferences>().Set(PreferencesConstants.HasClosedReaderOnceKey, true);
        }

        public static bool Has30DaysPassedSinceLastReviewPrompt
        {
            get
            {
                // No recorded prompt counts as enough time passed. Otherwise the newest date is
                // compared with today: a prompt 29 days ago blocks, one 30 days ago allows.
                var has30DaysPassed = true;
                var reviewDates = GetReviewDates();

                if (reviewDates.Count > 0)
                {
                    var lastReviewPromptedDate = reviewDates.Last();
                    has30DaysPassed = (DateTime.Today - lastReviewPromptedDate).TotalDays >= 30;
                }

                return has30DaysPassed;
            }
        }

        public static bool HasLessThanThreeReviewShownPastYear
        {
            get
            {
                var hasLessThanThreeReviewShownPastYear = true;
                var reviewDates = GetReviewDates();

                if (reviewDates.Count > 0)
                {
                    // At most three dates are ever stored, so this is false only when all three
                    // fall within 365 days. For example, prompts 400, 200 and 10 days ago leave
                    // two inside the window, which allows another prompt.
                    var reviewDatesWithinPastYear = reviewDates.Where(d => (DateTime.Today - d).TotalDays <= 365);
                    hasLessThanThreeReviewShownPastYear = reviewDatesWithinPastYear.Count() < 3;
                }

                return hasLessThanThreeReviewShownPastYear;
            }
        }

        private static List<DateTime> GetReviewDates()
        {
            List<DateTime> reviewDates = new List<DateTime>();
            var jsonString = AppContainer.Resolve<IPreferences>().Get(PreferencesConstants.ReviewDatesJSONStringKey, string.Empty);
            if (!String.IsNullOrEmpty(jsonString))
            {
                // A missing or empty preference yields an empty list, which the callers treat as
                // "never prompted".
                reviewDates = JsonConvert.DeserializeObject<List<DateTime>>(jsonString);
            }

            //just to sort in ascending order
            reviewDates.Sort();

            return reviewDates;
        }

        /// <summary>
        /// Second-stage popup shown after "needs work"; ShowContactSupport is its only action, and
        /// it is pushed on the main thread.
        /// </summary>
        private static void ShowNeedsWork(INavigation naigation)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var alertModel = new AlertModel
                {
                    Title = StringResources.WeDLikeToImprove,
                    Text = StringResources.PleaseContactSupport,
                    DisableBackButton = true,
                    Button1Text = StringResources.ContactSupport,
                    Button2Text = StringResources.Close
                };

                naigation.PushPopupAsync(new AppPreReviewPage(alertModel, ShowContactSupport), true);
            });
        }

        private static void ShowAppReview()
        {
            AppContainer.Resolve<IReviewService>()?.RequestReview();
        }

        private static void ShowContactSupport()
        {
            Launcher.OpenAsync(Settings.ContactSupportUrl);
        }

        /// <summary>
        /// Worked case: stored dates b, c, d (ascending) plus a new e become e, d, c, b after
        /// sorting and reversing. Taking three keeps e, d, c, and the final reverse saves them as
        /// c, d, e, so the oldest is dropped.
        /// </summary>
        public static void RegisterReviewDate(DateTime date)
        {
            var reviewDates = GetReviewDates();
            reviewDates.Add(date);

            // dates should be sorted already, but just to sort in descending order
            reviewDates.Sort();
            reviewDates.Reverse();

            // take last 3 items only
            reviewDates = reviewDates.Take(3).ToList();

            // save them in ascending order
            reviewDates.Reverse();

            var jsonString = JsonConvert.SerializeObject(reviewDates);
            AppContainer.Resolve<IPreferences>().Set(PreferencesConstants.ReviewDatesJSONStringKey, jsonString);
        }

        public static void RegisterAppStartOrResume()
        {
            var currentCount = AppStartCount;
            AppStartCount = ++currentCount;
        }

        private static void RegisterReviewDate()
        {
            RegisterReviewDate(DateTime.Today);
        }

        public static void RegisterReaderClosure()
        {
            HasClosedReaderOnce = true;
        }

        /// <summary>
        /// The date is recorded before the popup appears, so the 30-day gap counts from when it was
        /// shown, whatever the user then chooses.
        /// </summary>
        public static void ShowPreReviewScreen(INavigation navigation)
        {
            if (ShouldShowReview)
            {
                RegisterReviewDate();
                ShowAppPreReviewPopup(navigation);
            }
        }

        /// <summary>
        /// Shows the popup without checking ShouldShowReview and without recording a date;
        /// ShowPreReviewScreen does both before calling it.
        /// </summary>
        internal static void ShowAppPreReviewPopup(INavigation navigation)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var model = new AlertModel
                {
                    Title = StringResources.ReviewTitle,
                    Text = StringResources.ReviewDescription,
                    DisableBackButton = true,
                    Button1Text = StringResources.LoveIt,
                    Button2Text = StringResources.NeedsWork
                };

                // The first action asks the review service for the store review. The second opens
                // the "needs work" popup on the same navigation stack.
                navigation.PushPopupAsync(new AppPreReviewPage(model, ShowAppReview, () => ShowNeedsWork(navigation)), true);
            });
        }
    }
}
