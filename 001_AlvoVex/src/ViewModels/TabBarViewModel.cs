/*
 * Holds tab bar state. It tracks whether the Reading Now tab should be disabled, based on the
 * last-read book id in preferences, plus a flag that callers flip to raise a change notification.
 */
using Xamarin.Forms;
using AlvoVex.Infrastructure;
using Xamarin.Essentials.Interfaces;

namespace AlvoVex.ViewModels
{
    internal class TabBarViewModel : BaseViewModel
    {
        private bool _isNeedToDisableReadingNowPage;
        private bool _trigger;

        public TabBarViewModel(INavigation navigation) : base(navigation)
        {
            SetReadingNowState();
        }

        public bool IsNeedToDisableReadingNowPage
        {
            get
            {
                return _isNeedToDisableReadingNowPage;
            }
            set
            {
                SetProperty(ref _isNeedToDisableReadingNowPage, value);
            }
        }

        public bool Trigger
        {
            get
            {
                return _trigger;
            }
            set
            {
                SetProperty(ref _trigger, value);
            }
        }

        public void SetReadingNowState()
        {
            var preferences = DependencyService.Resolve<IPreferences>();
            var bookId = preferences.Get(PreferencesConstants.LastReadingBookIdKey, -1L);
            // -1 is the default when no book has been read, so the tab stays disabled until a
            // last-read id is stored.
            var shouldShow = bookId != -1L;
            IsNeedToDisableReadingNowPage = !shouldShow;
        }

        /// <summary>
        /// Flipping the value guarantees that SetProperty sees a change, so each call raises a
        /// notification.
        /// </summary>
        public void TriggerPropertyChanged()
        {
            Trigger = !Trigger;
        }
    }
}
