/*
 * Sets up the login screen: it binds a LoginViewModel, hides the navigation bar, and resizes the
 * layout to fit the device and its orientation. Subscribe runs either in the constructor or on
 * each appearance, and Unsubscribe runs on each disappearance. OnSizeAllocated picks the logo
 * size, margins and MainStack bounds for phone or tablet in portrait or landscape. It also sets
 * the phone-landscape flag and base offset that EntryFocusChanged uses to slide the form up while
 * an entry has focus.
 */
using System;
using System.Windows.Input;

using AlvoVex.ViewModels;
using AlvoVex.Services;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : OfflineLabelBasePage
    {
        double baseTranslationY;
        double width;
        double height;
        bool isPhoneLandscapeMode;
        /// <summary>
        /// When true, the constructor has already subscribed, so the first OnAppearing skips
        /// Subscribe and clears this flag; later appearances, each following an OnDisappearing
        /// unsubscribe, subscribe again.
        /// </summary>
        bool shouldSubscribeOnConstruct;
        
        protected override Controls.AppIsOfflineBar OfflineLabelControl { get { return OfflineLabel; } }

        public LoginPage(bool shouldSubscribeOnConstruct = false)
        {
            InitializeComponent();

            BindingContext = new LoginViewModel(Navigation);
            NavigationPage.SetHasNavigationBar(this, false);

            NavigationPage.SetBackButtonTitle(this, string.Empty);

            this.shouldSubscribeOnConstruct = shouldSubscribeOnConstruct;
            if (shouldSubscribeOnConstruct)
                Subscribe();

            InitOfflineLabelVisibility();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Subscribes exactly once for each appearance.
            if (!shouldSubscribeOnConstruct)
                Subscribe();
            else
                shouldSubscribeOnConstruct = false;
            // Centers the form in the scroll view at once, without animation, each time the page
            // appears.
            await ScrollView.ScrollToAsync(MainStack, ScrollToPosition.Center, false);
            InitOfflineLabelVisibility();
        }

        private async void EntryFocusChanged(object sender, FocusEventArgs e)
        {
            // Only phone landscape, where the height is short, moves the form.
            if (!isPhoneLandscapeMode)
                return;

            // Lifts the form 60 units above its base over 250 ms on focus, and returns it to the
            // base when focus is lost.
            if (e.IsFocused)
                await MainStack.TranslateTo(MainStack.TranslationX, baseTranslationY - 60, 250);
            else
                await MainStack.TranslateTo(MainStack.TranslationX, baseTranslationY, 250);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Unsubscribe();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The platform can report the same size repeatedly; the layout is rebuilt only when
            // width or height really changes.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                var isLandscape = width > height;
                var isMobile = Device.Idiom != TargetIdiom.Tablet;
                isPhoneLandscapeMode = isMobile && isLandscape;

                // Captures the offset that EntryFocusChanged shifts from and returns to.
                baseTranslationY = MainStack.TranslationY;

                AbsoluteLayout.SetLayoutFlags(MainStack, AbsoluteLayoutFlags.All);

                Thickness AlvoVexLogo_Margin = new Thickness(0, 0, 0, 68);
                Thickness ForgotPwdLabel_Margin = new Thickness(0, 20, 0, 30);
                Thickness AccountStack_Margin = new Thickness(0, 40, 0, 0);

                // With all flags proportional, x 0.5 centers the stack, width is 85% of the layout
                // and height is full; phone portrait keeps these defaults.
                Rectangle MainStack_LayoutBounds = new Rectangle(0.5, 0, 0.85, 1); // Almost full width.

                int logoHeigth = 35;
                LayoutOptions mainStackVerticalOptions = LayoutOptions.Center;
                Thickness MainStack_Margin = new Thickness(0);
                if (height > width) // Vertical orientation
                {
                    // Tablet portrait uses a narrower 45% column and a 75-high logo, and is pinned
                    // to the top by a 105 margin rather than centered.
                    if (Device.Idiom == TargetIdiom.Tablet) // Tablet
                    {
                        MainStack_LayoutBounds = new Rectangle(0.5, 0, 0.45, 1);
                        AlvoVexLogo_Margin = new Thickness(0, 0, 0, 110);
                        logoHeigth = 75;
                        mainStackVerticalOptions = LayoutOptions.Start;
                        MainStack_Margin = new Thickness
                        {
                            Top = 105,
                            Left = 0,
                            Right = 0,
                            Bottom = 0
                        };
                    }
                    else
                    {
                        // Keep layout as default
                    }
                }
                else // Horizontal orientation
                {
                    // Tablet landscape uses a 50% column, a 50-high logo and a 50 top margin.
                    if (Device.Idiom == TargetIdiom.Tablet) // Tablet
                    {
                        MainStack_LayoutBounds = new Rectangle(0.5, 0, 0.5, 1);
                        logoHeigth = 50;
                        AlvoVexLogo_Margin = new Thickness(0, 0, 0, 60);
                        mainStackVerticalOptions = LayoutOptions.Start;
                        MainStack_Margin = new Thickness
                        {
                            Top = 50,
                            Left = 0,
                            Right = 0,
                            Bottom = 0
                        };
                    }
                    else
                    {
                        // Phone landscape widens the column to 60% and halves the vertical spacing
                        // so the form fits the short height.
                        MainStack_LayoutBounds = new Rectangle(0.5, 0, 0.6, 1);

                        AlvoVexLogo_Margin = new Thickness(0, 0, 0, 20);
                        ForgotPwdLabel_Margin = new Thickness(0, 10, 0, 20);
                        AccountStack_Margin = new Thickness(0, 20, 0, 0);
                    }
                }

                // Applies the chosen values together, so every branch ends in a complete layout.
                AlvoVexLogo.HeightRequest = logoHeigth;
                AlvoVexLogo.Margin = AlvoVexLogo_Margin;
                ForgotPasswordLabel.Margin = ForgotPwdLabel_Margin;
                DontHaveAccountStack.Margin = AccountStack_Margin;

                AbsoluteLayout.SetLayoutBounds(MainStack, MainStack_LayoutBounds);
                MainStack.VerticalOptions = mainStackVerticalOptions;
                MainStack.Margin = MainStack_Margin;
            }
        }
    }
}
