/*
 * Gives callers typed methods for app-wide Xamarin.Forms MessagingCenter messages, one fixed key
 * per event. Alert methods send the alert model itself as the message sender. The other methods
 * send this service typed as object, so subscribers must register for object with the matching
 * key.
 */
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;
using Xamarin.Forms;

namespace AlvoVex.Services.Implementations
{
    public class MessagingCenterService : IMessagingCenterService
    {
        public void ShowAlert(AlertModel model)
        {
            MessagingCenter.Send(model, "ShowAlert");
        }

        public void ShowAlertWithAction(ActionAlertModel actionModel)
        {
            MessagingCenter.Send(actionModel, "ShowAlertWithOneActionKey");
        }

        /// <summary>
        /// Uses the same model type as ShowAlertWithAction; only the key tells the subscriber how
        /// many actions to show.
        /// </summary>
        public void ShowAlertWithTwoActions(ActionAlertModel actionModel)
        {
            MessagingCenter.Send(actionModel, "ShowAlertWithTwoActionsKey");
        }

        public void SetShelfAsCurrentPage()
        {
            MessagingCenter.Send<object>(this, "SetShelfAsCurrentPage");
        }

        public void UpdateReadingNowButton()
        {
            MessagingCenter.Send<object>(this, "UpdateReadingNowTabbarButtonKey");
        }

        public void DeleteOfflineContent()
        {
            MessagingCenter.Send<object>(this, "DeleteOfflineContentKey");
        }

        public void SignOut()
        {
            MessagingCenter.Send<object>(this, "SignOutKey");
        }

        public void OnAppResume()
        {
            MessagingCenter.Send<object>(this, "OnAppResumeKey");
        }
    }
}
