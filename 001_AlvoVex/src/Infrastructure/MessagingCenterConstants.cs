/*
 * String keys for MessagingCenter messages. A message reaches only subscribers registered under
 * the identical key, so sender and subscriber must use the same constant, and each value must stay
 * unique or two message kinds would collide.
 */
namespace AlvoVex.Infrastructure
{
    public static class MessagingCenterConstants
    {
        public const string ShowAlertMessageKey = "ShowAlert";
        public const string ShowAlertWithOneActionKey = "ShowAlertWithOneActionKey";
        public const string ShowAlertWithTwoActionsKey = "ShowAlertWithTwoActionsKey";
        public const string SetShelfAsCurrentPageKey = "SetShelfAsCurrentPage";
        public const string UpdateReadingNowTabbarButtonKey = "UpdateReadingNowTabbarButtonKey";
        public const string DeleteOfflineContentKey = "DeleteOfflineContentKey";
        public const string SignOutKey = "SignOutKey";
        public const string OnAppResumeKey = "OnAppResumeKey";
    }
}
