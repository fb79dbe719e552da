/*
 * Signs a user in with email and password. Login ignores calls while IsLoading is set. It then
 * runs two checks: Validate on the raw text, and ValidateTrimmed on the normalised values. Next it
 * checks network access and calls the login service without a two-factor code. On success it
 * either pushes the two-factor page or swaps the application's MainPage and reinitialises offline
 * storage. On failure it marks the fields invalid. The other commands open the forgot-password
 * page, the browser sign-up page or the language chooser, and each refuses with an offline message
 * when there is no network.
 */
using AlvoVex.Infrastructure;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Models.NetworkModels;
using AlvoVex.Resources;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;
using AlvoVex.Views;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace AlvoVex.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private Command _loginCommand;
        private Command _forgotPasswordCommand;
        private Command _signUpCommand;
        private Command _changeLanguageCommand;

        ILoginService _loginService;
        INetworkAccessService _networkAccessService;
        IAnalyticsService _analyticsService;
        ITracingService _tracingService;
        IOfflineService _offlineService;

        public ValidTextInput Email { get; set; } = new ValidTextInput(StringResources.EmailHint);
        public ValidTextInput Password { get; set; } = new ValidTextInput(StringResources.PasswordHint);

        public LoginViewModel(INavigation navigation) : base(navigation)
        {}

        protected override void ResolveDependencies()
        {
            base.ResolveDependencies();

            _loginService = DependencyService.Resolve<ILoginService>();
            _networkAccessService = DependencyService.Resolve<INetworkAccessService>();
            _analyticsService = DependencyService.Resolve<IAnalyticsService>();
            _tracingService = DependencyService.Resolve<ITracingService>();
            _offlineService = DependencyService.Resolve<IOfflineService>();
        }

        /// <summary>
        /// Each command is created lazily on first read and reused afterwards.
        /// </summary>
        public ICommand LoginCommand => _loginCommand ??(_loginCommand = new Command(Login));
        public ICommand ForgotPasswordCommand => _forgotPasswordCommand ?? (_forgotPasswordCommand = new Command(async () => await NavigateToForgotPassword()));
        public ICommand ChangeLanguageCommand => _changeLanguageCommand ?? (_changeLanguageCommand = new Command(async () => await ChangeLanguage()));
        public ICommand SignUpCommand => _signUpCommand ?? (_signUpCommand = new Command(async () => await NavigateToSignUp()));

        public async void Login()
        {
            if (IsLoading)
            {
                return;
            }

            // This is the first of two checks; it rejects only a null or empty field, before any
            // trimming.
            var isValid = Validate();

            if (!isValid)
            {
                return;
            }

            // The email is lowercased and trimmed, but the password is only trimmed, so its case
            // is preserved.
            var email = Email.Text?.ToLower().Trim();
            var password = Password.Text?.Trim();
            
            // This catches whitespace-only input that passed Validate, for example a password of "
            // ", which becomes "" after trimming.
            if (!ValidateTrimmed(email, password))
            {
                return;
            }

            // Every early return above and here happens before IsLoading is set, so the flag is
            // never left raised by a rejected attempt.
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (!isNetworkAccessible)
            {
                ShowYouAreOfflineMessage();
                return;
            }

            IsLoading = true;

            _analyticsService.LogEvent(AnalyticsEvent.login_attempt);

            // The first request always sends no two-factor code.
            NetworkResponse<JWTNetworkModel> response = await _loginService.Login(email, password, twoFactorCode: null);

            if (!response.IsErrorOccured())
            {
                // The same credentials go to TwoFactorLoginPage, so the user does not type them
                // again.
                if (response.Content.Data.TwoFactorEnabled)
                {
                    _analyticsService.LogEvent(AnalyticsEvent.login_2fa_required);
                    var twoFactorLogin = new TwoFactorLoginPage(email, password);
                    await _navigation.PushAsync(twoFactorLogin);
                }
                else
                {
                    _analyticsService.LogEvent(AnalyticsEvent.login_success);
                    // MainPage is replaced before the offline service is reinitialised.
                    Application.Current.MainPage = new MainPage();
                    _offlineService.Reinitialize();
                }
            }
            else
            {
                _analyticsService.LogEvent(AnalyticsEvent.login_error);
                // Email is only marked invalid, while the shared invalid-credentials text is shown
                // under Password.
                Email.IsValid = false;
                Password.ErrorText = StringResources.UserPasswordIsInvalidMessage;
            }

            IsLoading = false;
        }

        /// <summary>
        /// Both error texts are cleared first, then each empty field gets its own message; both can
        /// be flagged in one pass.
        /// </summary>
        public bool Validate()
        {
            Email.ErrorText = null;
            Password.ErrorText = null;

            bool allFieldsAreValid = true;

            if (String.IsNullOrEmpty(Email.Text))
            {
                Email.ErrorText = StringResources.EmailIsRequired;
                allFieldsAreValid = false;
            }

            if (String.IsNullOrEmpty(Password.Text))
            {
                Password.ErrorText = StringResources.PasswordIsRequired;
                allFieldsAreValid = false;
            }

            return allFieldsAreValid;
        }

        /// <summary>
        /// Unlike Validate, this clears no earlier errors. An empty email or password produces one
        /// shared message under Password.
        /// </summary>
        public bool ValidateTrimmed(String email, String password)
        {
            bool allFieldsAreValid = true;

            if (String.IsNullOrEmpty(email) || String.IsNullOrEmpty(password))
            {
                Password.ErrorText = StringResources.UserPasswordIsInvalidMessage;
                allFieldsAreValid = false;
            }

            return allFieldsAreValid;
        }

        private async Task NavigateToForgotPassword()
        {
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (isNetworkAccessible)
            {
                // The page is pre-filled with the same lowercase, trimmed form that Login sends.
                var forgotPasswordPage = new ForgotPasswordPage(Email.Text?.ToLower().Trim());
                _tracingService.AddEntry(TraceEntry.ForgotPassword);
                await _navigation.PushAsync(forgotPasswordPage);
            }
            else
            {
                ShowYouAreOfflineMessage();
            }
        }

        private async Task NavigateToSignUp()
        {
            var isNetworkAccessible = _networkAccessService.IsNetworkAccessible();
            if (isNetworkAccessible)
            {
                // The sign-up address is built from the configured base address plus a register
                // path whose next parameter points back to the library.
                var settingsUrl = Settings.AlvovexBaseAddress + "/accounts/register/?next=/library/";
                _analyticsService.LogEvent(AnalyticsEvent.signup);
                await Browser.OpenAsync(new Uri(settingsUrl));
            }
            else
            {
                ShowYouAreOfflineMessage();
            }
        }

        /// <summary>
        /// The language service is resolved on every read, not cached.
        /// </summary>
        public bool IsChangeLanguageVisible => DependencyService.Resolve<ILanguageService>().IsChangeLanguageVisible;

        private async Task ChangeLanguage() => await DependencyService.Resolve<ILanguageService>().ChooseLanguage();
    }
}
