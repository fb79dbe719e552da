/*
 * Shows short toasts on the application context and keeps the most recent one, so Cancel can
 * withdraw it; Cancel does nothing before any toast is shown.
 */
using Android.App;
using Android.Widget;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.Droid.Dependencies
{
    public class ToastService : IToastService
    {
        private Toast currentToast;

        public void ShowShortToast(string message)
        {
            currentToast = Toast.MakeText(Application.Context, message, ToastLength.Short);
            currentToast.Show();
        }

        public void Cancel()
        {
            currentToast?.Cancel();
        }
    }
}
