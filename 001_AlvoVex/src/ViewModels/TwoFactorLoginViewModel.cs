/*
 * Backs the two-factor login step. It keeps the email and password from the previous step and
 * sends them with the entered code through ILoginService. Login checks the busy flag, the input
 * and the network before calling the server, and logs attempt, success and error events. On
 * success it replaces the app's main page; on failure the server's error text is shown on the Code
 * input.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class TwoFactorLoginViewModel : BaseViewModel
    {
        private Command _loginCommand;
        private Command _resendCodeCommand;
        private string _email;
        private string _password;
        private ILoginService _loginService;
        private INetworkAccessService _networkAccessService;
        private IAnalyticsService _analyticsService;

        /// <summary>
        /// Text entry for the one-time code. Its ErrorText carries both validation errors and
        /// server errors.
        /// </summary>
        public ValidTextInput Code { get; set; } = new ValidTextInput(StringResources.Code);

        public TwoFactorLoginViewModel(INavigation navigation, string email, string password) : base(navigation)
        {
            _email = email;
            _password = password;
        }

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();
            _loginService = DependencyService.Resolve<ILoginService>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
        }

        /// <summary>
        /// Both commands are created on first access and cached.
        /// </summary>
        public ICommand LoginCommand => _loginCommand ?? (_loginCommand = new Command(Login));
        public ICommand ResendCodeCommand => _resendCodeCommand ?? (_resendCodeCommand = new Command(ResendCode));

        /// <summary>
        /// IsLoading stops a second login while one is in progress. A null networkResponse shows
        /// the generic error message.
        /// </summary>
        public async void Login()
        {
            if(IsLoading)
            {
                return;
            }
            if(!Validate())
            {
                return;
            }
            if(!_networkAccessService.IsNetworkAccessible())
            {
                ShowYouAreOfflineMessage();
                return;
            }
            IsLoading = true;
            _analyticsService.LogEvent(AnalyticsEvent.twofa_login_attempt);
            var networkResponse = await _loginService.Login(_email, _password, Code.Text);
            // This is true only when a response exists and reports no error, so a null response
            // falls to the error branch.
            if(networkResponse?.IsErrorOccured() == false)
            {
                _analyticsService.LogEvent(AnalyticsEvent.twofa_loggin_success);
                // Success replaces the whole main page rather than pushing a new page, so the
                // login screens are no longer the root.
                Application.Current.MainPage = new MainPage();
            }
            else
            {
                _analyticsService.LogEvent(AnalyticsEvent.twofa_login_error);
                var errorMessage = StringResources.ErrorOccuredMessage;

                // Server field errors are joined in a fixed order: one_time_password, then
                // non_field_errors, then detail. If none of those keys is present, the generic
                // message stays.
                if (networkResponse?.Error?.ResponseBodyErrorModel?.Errors != null)
                {
                    // Example: Errors {"detail": ["Expired"], "one_time_password": ["Invalid
                    // code"]} gives "Invalid code, Expired".
                    var combinedErrors = new List<string>();
                    if (networkResponse.Error.ResponseBodyErrorModel.Errors.TryGetValue("one_time_password", out var oneTimePasswordErrors))
                    {
                        combinedErrors.AddRange(oneTimePasswordErrors);
                    }
                    if (networkResponse.Error.ResponseBodyErrorModel.Errors.TryGetValue("non_field_errors", out var nonFieldErrors))
                    {
                        combinedErrors.AddRange(nonFieldErrors);
                    }
                    if (networkResponse.Error.ResponseBodyErrorModel.Errors.TryGetValue("detail", out var detailErrors))
                    {
                        combinedErrors.AddRange(detailErrors);
                    }
                    errorMessage = combinedErrors.Count > 0 ? string.Join(", ", combinedErrors) : errorMessage;
                }
                else if (!string.IsNullOrWhiteSpace(networkResponse?.Error?.Message))
                {
                    // Reached only when the response has no Errors dictionary. A blank Message
                    // keeps the generic text.
                    errorMessage = networkResponse.Error.Message;
                }
                Code.ErrorText = errorMessage;
            }
            // Reset on both paths, so a failed attempt allows another try.
            IsLoading = false;
        }

        public void ResendCode()
        {
        }

        /// <summary>
        /// Clears any earlier error first so a stale server message does not linger. Only null or
        /// empty text fails; whitespace passes and is sent as it is.
        /// </summary>
        public bool Validate()
        {
            Code.ErrorText = null;
            var isValid = true;
            if (string.IsNullOrEmpty(Code.Text))
            {
                Code.ErrorText = StringResources.CodeIsRequired;
                isValid = false;
            }
            return isValid;
        }
    }
}
