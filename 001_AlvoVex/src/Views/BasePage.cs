/*
 * Gives app pages a shared base that resolves analytics, error-tracking and messaging services
 * once at construction, then starts the bound view model and handles alert messages. Alerts arrive
 * through MessagingCenter under three keys, and each handler runs on the main thread. Callers must
 * pair Subscribe with Unsubscribe, which removes the same three keys for this page. Each time the
 * page appears it reports its runtime type to analytics.
 */
using System;
using System.Linq;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Interfaces;
using AlvoVex.ViewModels;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace AlvoVex.Views
{
    public class BasePage : ContentPage
    {
        protected IAnalyticsService _analyticsService;
        protected IErrorTrackerService _errorTrackerService;
        protected IMessagingCenterService _messagingCenterService;

        public BasePage()
        {
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
            _errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
            _messagingCenterService = DependencyService.Resolve<IMessagingCenterService>();
        }

        protected override async void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Contexts that are not a BaseViewModel, including null, skip initialization;
            // Initialize is awaited again on every later context change.
            var viewModel = BindingContext as BaseViewModel;
            if (viewModel != null)
            {
                await viewModel.Initialize();
            }
        }

        public virtual void Subscribe()
        {
            MessagingCenter.Subscribe<AlertModel>(this, "ShowAlert", (alertModel) =>
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    // If this is a single view, then make sure we don't already have one of these up before displaying!
                    if (alertModel.Mode == AlertModel.ModeType.Single &&
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.OfType<CustomAlertPage>().Any(customAlertPage => customAlertPage.Type == alertModel.Type))
                    {
                        return;
                    }

                    await Navigation.PushPopupAsync(new CustomAlertPage(alertModel));
                });
            });

            MessagingCenter.Subscribe<ActionAlertModel>(this, "ShowAlertWithOneActionKey", actionAlert =>
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    await DisplayAlert(actionAlert.Title, actionAlert.Text, actionAlert.AcceptText);
                    // The action runs only after the one-button alert is dismissed.
                    actionAlert.Action?.Invoke();
                });
            });

            MessagingCenter.Subscribe<ActionAlertModel>(this, "ShowAlertWithTwoActionsKey", actionAlert =>
            {
                Device.BeginInvokeOnMainThread(async() =>
                {
                    // DisplayAlert returns true for the accept button, which picks Action;
                    // otherwise CancelAction runs.
                    var input = await DisplayAlert(actionAlert.Title, actionAlert.Text, actionAlert.AcceptText, actionAlert.CancelText);
                    if (input)
                    {
                        actionAlert.Action?.Invoke();
                    }
                    else
                    {
                        actionAlert.CancelAction?.Invoke();
                    }
                });
            });
        }

        public virtual void Unsubscribe()
        {
            // The keys and sender types must match those in Subscribe exactly, or the handlers
            // stay registered.
            MessagingCenter.Unsubscribe<AlertModel>(this, "ShowAlert");
            MessagingCenter.Unsubscribe<ActionAlertModel>(this, "ShowAlertWithOneActionKey");
            MessagingCenter.Unsubscribe<ActionAlertModel>(this, "ShowAlertWithTwoActionsKey");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // GetType gives the derived page's type, so each subclass reports its own name, e.g. a
            // LoginPage subclass reports "LoginPage".
            var pageType = GetType();
            _analyticsService.SetCurrentScreen(pageType.Name, pageType.FullName);
        }

        // To be defined by subclasses, in the same way that OnAppearing is.
        public virtual void OnPageAppearing() {}
    }
}
