/*
 * Shows the two-factor login screen. The constructor builds the view model from the page's
 * navigation and the given email and password, then sets the offline label's first visibility.
 * Subscribe and Unsubscribe are paired with appearing and disappearing. On each real size change,
 * the main stack's bounds, the logo height and the header margins are chosen by orientation and
 * device idiom.
 */
using AlvoVex.ViewModels;
using Xamarin.Forms;

namespace AlvoVex.Views
{
    public partial class TwoFactorLoginPage : OfflineLabelBasePage
    {
        /// <summary>
        /// Last allocated size, starting at 0, so repeated calls with an unchanged size skip the
        /// relayout.
        /// </summary>
        private double width;
        private double height;

        protected override Controls.AppIsOfflineBar OfflineLabelControl => OfflineLabel;

        public TwoFactorLoginPage(string email, string password)
        {
            InitializeComponent();

            BindingContext = new TwoFactorLoginViewModel(Navigation, email, password);
            InitOfflineLabelVisibility();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing on disappear keeps the two calls paired when the
            // page is shown again.
            Subscribe();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Unsubscribe();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                // With these flags, X, Y and width are proportions (0.5 centres, 0.85 is 85% of
                // width) while height stays in absolute units.
                AbsoluteLayout.SetLayoutFlags(MainStack, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);

                // These defaults are kept for a portrait phone.
                var scrHeaderMargin = new Thickness(0, 50, 0, 10);
                var subheaderMargin = new Thickness(0, 0, 0, 35);
                var entryLoginRectangle = new Rectangle(0.5, 0.2, 0.85, 350);
                var logoSize = 31;

                // A square size (height equal to width) takes the landscape branch.
                if (height > width)
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        entryLoginRectangle = new Rectangle(0.5, 0.2, 0.45, 400);
                        logoSize = 75;
                    }

                } // Landscape mode
                else
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        entryLoginRectangle = new Rectangle(0.5, 0.2, 0.5, 400);
                        logoSize = 50;
                    }
                    else // Phone
                    {
                        // A landscape phone puts the stack at the top, at 60% width and 300 units
                        // high, and keeps the 31-unit logo.
                        entryLoginRectangle = new Rectangle(0.5, 0, 0.6, 300);
                        scrHeaderMargin = new Thickness(0, 10, 0, 20);
                        subheaderMargin = new Thickness(0, 20, 0, 00);
                    }
                }

                AlvoVexLogo.HeightRequest = logoSize;
                HeaderLabel.Margin = scrHeaderMargin;
                SubheaderLabel.Margin = subheaderMargin;
                AbsoluteLayout.SetLayoutBounds(MainStack, entryLoginRectangle);
            }
        }
    }
}
