/*
 * Sends a password-reset request for one email address. Submit ignores calls while IsLoading is
 * set, requires a non-empty field and checks network access. It then lowercases and trims the
 * email and calls the login service. A null error model means success: the page pops and a
 * check-your-inbox alert appears. Otherwise the server's message is shown and the field is marked
 * invalid.
 */
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class ForgotPasswordViewModel : BaseViewModel
    {
        private Command _submitCommand;

        ILoginService _loginService;
        INetworkAccessService _networkAccessService;
        IAnalyticsService _analyticsService;

        /// <summary>
        /// Created on first read and reused on every later read.
        /// </summary>
        public ICommand SubmitCommand => _submitCommand ?? (_submitCommand = new Command(Submit));

        public Command BackCommand { get; }

        public ValidTextInput Email { get; set; } = new ValidTextInput(StringResources.EmailHint);

        public ForgotPasswordViewModel(INavigation navigation, string email) : base(navigation)
        {
            // Pre-fills the field with the address passed in by the caller, which may already be
            // normalised.
            Email.Text = email;

            BackCommand = new Command(async () =>
            {
                await navigation.PopAsync();
            });
        }

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();

            _loginService = DependencyService.Resolve<ILoginService>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
        }

        /// <summary>
        /// Every early return happens before IsLoading is set, so a rejected tap never leaves the
        /// flag raised.
        /// </summary>
        public async void Submit()
        {
            if (IsLoading)
            {
                return;
            }

            var isValid = Validate();

            if (!isValid)
            {
                return;
            }

            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (!isNetworkAccessible)
            {
                ShowYouAreOfflineMessage();
                return;
            }

            IsLoading = true;

            var email = Email.Text?.ToLower().Trim();

            _analyticsService.LogEvent(AnalyticsEvent.forgot_password);

            NetworkErrorModel errorModel = await _loginService.ForgotPassword(email);

            if (errorModel == null)
            {
                // The page is popped first, so the success alert appears over the previous page.
                await _navigation.PopAsync();
                var alertModel = new AlertModel(StringResources.CheckInboxInstructionsMessage, StringResources.EmailSentMessage);
                _messagingCenterService.ShowAlert(alertModel);
            }
            else
            {
                var alertModel = new AlertModel(errorModel.Message, StringResources.Error);
                _messagingCenterService.ShowAlert(alertModel);
                Email.IsValid = false;
            }

            IsLoading = false;
        }

        /// <summary>
        /// Any earlier error text is cleared first, so only the current result is displayed.
        /// </summary>
        public bool Validate()
        {
            Email.ErrorText = null;

            bool allFieldsAreValid = true;

            if (String.IsNullOrEmpty(Email.Text))
            {
                Email.ErrorText = StringResources.EmailIsRequired;
                allFieldsAreValid = false;
            }

            return allFieldsAreValid;
        }
    }
}
