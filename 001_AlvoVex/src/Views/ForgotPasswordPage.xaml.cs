/*
 * Shows the forgot-password screen, handing the given email and the page's navigation to its view
 * model, and sizing its central stack to the device and orientation. The base page shows or hides
 * the offline bar through the overridden control property. Each size change picks layout bounds,
 * logo height and subheader margin.
 */
using AlvoVex.Resources;
using AlvoVex.ViewModels;
using AlvoVex.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ForgotPasswordPage : OfflineLabelBasePage
    {
        double width;
        double height;
        bool isPhoneLandscapeMode;

        /// <summary>
        /// Lets the base page reach the offline bar declared in this page's markup.
        /// </summary>
        protected override AppIsOfflineBar OfflineLabelControl => OfflineLabel;

        public ForgotPasswordPage(string email)
            : base()
        {
            InitializeComponent();
            BindingContext = new ForgotPasswordViewModel(Navigation, email);
            // Runs after InitializeComponent, since the offline bar must exist first.
            InitOfflineLabelVisibility();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Paired with Unsubscribe in OnDisappearing, so calls balance across repeated
            // appearances.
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

            // Skips repeated calls with an unchanged size; the fields start at zero, so the first
            // real allocation always passes.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                bool isLandscape = width > height;

                isPhoneLandscapeMode = Device.Idiom != TargetIdiom.Tablet && isLandscape;

                // X, Y and width of each Rectangle are fractions of the layout, while height stays
                // absolute; for example, 0.5, 0.2, 0.85, 350 centres a stack 85% wide and 350
                // units tall.
                AbsoluteLayout.SetLayoutFlags(MainStack, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);

                var subheaderMargin = new Thickness(0, 50, 0, 35);
                var centerTop = new Rectangle(0.5, 0.2, 0.85, 350);
                var logoHeight = 31;

                // A square size fails this test and takes the landscape branch.
                if (height > width)
                {
                    /* portrait mode */
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        centerTop = new Rectangle(0.5, 0.2, 0.45, 400);
                        logoHeight = 75;
                    }
                }
                else
                {
                    /* landscape mode */
                    if (Device.Idiom == TargetIdiom.Tablet)
                    {
                        centerTop = new Rectangle(0.5, 0.2, 0.5, 400);
                        logoHeight = 50;
                    }
                    else
                    {
                        // Phone landscape has little height, so the stack sits at the top with a
                        // smaller subheader margin.
                        centerTop = new Rectangle(0.5, 0, 0.6, 300);
                        subheaderMargin = new Thickness(0, 20, 0, 0);
                    }
                }

                AlvoVexLogo.HeightRequest = logoHeight;
                SubheaderLabel.Margin = subheaderMargin;

                AbsoluteLayout.SetLayoutBounds(MainStack, centerTop);
            }
        }
    }
}
