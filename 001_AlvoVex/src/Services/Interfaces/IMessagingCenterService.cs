/*
 * Raises app-wide messages for alerts with zero, one or two actions, shelf navigation, the
 * reading-now button, offline deletion, sign-out and resume. Each method parallels a key in
 * MessagingCenterConstants.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Models.Infrastructure;
using Xamarin.Forms;

namespace AlvoVex.Services.Interfaces
{
    public interface IMessagingCenterService
    {
        void ShowAlert(AlertModel model);
        void ShowAlertWithAction(ActionAlertModel actionModel);
        void ShowAlertWithTwoActions(ActionAlertModel actionModel);
        void SetShelfAsCurrentPage();
        void UpdateReadingNowButton();
        void DeleteOfflineContent();
        void SignOut();
        void OnAppResume();
    }
}
