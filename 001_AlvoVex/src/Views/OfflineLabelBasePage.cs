/*
 * Shows or hides a subclass-supplied offline bar according to the device's network access. While
 * the page is subscribed, it follows connectivity change events with a fade. On appearing, or
 * through InitOfflineLabelVisibility, it sets the bar at once from the current state.
 */
using AlvoVex.Controls;
using AlvoVex.Helpers;
using AlvoVex.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlvoVex.Views
{
    public abstract class OfflineLabelBasePage : BasePage
    {
        protected abstract AppIsOfflineBar OfflineLabelControl { get; }

        protected void InitOfflineLabelVisibility()
        {
            SetOfflineLabelVisibility(Connectivity.NetworkAccess, animate: false);
        }

        public override void Subscribe()
        {
            base.Subscribe();
            Connectivity.ConnectivityChanged += ConnectivityChanged;
        }

        public override void Unsubscribe()
        {
            base.Unsubscribe();
            Connectivity.ConnectivityChanged -= ConnectivityChanged;
        }

        public override void OnPageAppearing()
        {
            base.OnPageAppearing();
            SetOfflineLabelVisibility(Connectivity.NetworkAccess, animate: false);
        }

        private void ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            SetOfflineLabelVisibility(e.NetworkAccess);
        }

        protected void SetOfflineLabelVisibility(NetworkAccess networkAccess, bool animate = true)
        {
            // Posted to the main thread, so the bar is changed on the UI thread whichever thread
            // invoked this method.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The bar is hidden only with full internet access; any other NetworkAccess value,
                // such as Local or None, shows it.
                double opacity = networkAccess == NetworkAccess.Internet ? 0 : 1;

                // Nothing happens while the subclass returns no control.
                if (OfflineLabelControl != null)
                {
                    if (animate)
                    {
                        // The fade task's outcome is ignored; the empty continuation only attaches
                        // to the fade.
                        OfflineLabelControl.FadeTo(opacity).ContinueWith(result => { });
                    }
                    else
                    {
                        OfflineLabelControl.Opacity = opacity;
                    }
                }
            });
        }
    }
}
