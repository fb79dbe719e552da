/*
 * Binds the profile page to a view model built from its navigation and listens for a sign-out
 * message that drops its subscriptions. The back button goes to the shelf page instead.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlvoVex.ViewModels;
using AlvoVex.Controls;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)] 
	public partial class ProfilePage : OfflineLabelBasePage
	{
		public ProfilePage()
		{
			InitializeComponent ();

            BindingContext = new ProfileViewModel(Navigation);

            MessagingCenter.Subscribe<object>(this, "SignOutKey", (obj) =>
            {
                OnSignOut();
            });

            this.InitOfflineLabelVisibility();
        }

        private void OnSignOut()
        {
            Unsubscribe();
            MessagingCenter.Unsubscribe<object>(this, "SignOutKey");
        }

        protected override AppIsOfflineBar OfflineLabelControl => OfflineLabel;

        protected override bool OnBackButtonPressed()
        {
            _messagingCenterService.SetShelfAsCurrentPage();

            // Returning true marks the back press as handled, so Xamarin.Forms does not pop this
            // page itself.
            return true;
        }
    }
}
