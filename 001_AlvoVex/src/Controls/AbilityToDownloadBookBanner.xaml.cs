/*
 * A dismissible banner that picks its text from the main page's size. On a phone page taller than
 * wide, one label shows the long message on up to four lines. Otherwise it shows a one-line
 * welcome plus a one-line tablet message in a second label. The labels are only reset when the
 * page size changes.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AbilityToDownloadBookBanner
    {
        /// <summary>
        /// Last main-page size seen; zero at first, so the first sized page always sets the labels.
        /// </summary>
        double _width, _height;

        public ICommand DismissCommand { get; set; }

        public AbilityToDownloadBookBanner()
        {
            InitializeComponent();

            DismissCommand = new Command(() =>
            {
                BannerView.IsVisible = false;
            });

            // Bindings in the content, such as the dismiss command, resolve against this control.
            Content.BindingContext = this;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            var page = Application.Current.MainPage;
            if (page == null)
            {
                return;
            }

            var pageWidth = page.Width;
            var pageHeight = page.Height;

            // A phone page of 400 by 800 gets the long text; after rotating to 800 by 400, the
            // two-label layout.
            if (pageWidth != _width || pageHeight != _height)
            {
                _width = pageWidth;
                _height =
                    pageHeight;

                if (Device.Idiom == TargetIdiom.Phone && _height > _width)
                {
                    MessageLabel.Text = AlvoVex.Resources.StringResources.AbilityToDownloadBannerMessage;
                    MessageLabel.MaxLines = 4;

                    LandscapeLabel.Text = string.Empty;
                    LandscapeLabel.MaxLines = 0;
                }
                else
                {
                    MessageLabel.Text = AlvoVex.Resources.StringResources.WelcomeToAlvovex;
                    MessageLabel.MaxLines = 1;

                    LandscapeLabel.Text = AlvoVex.Resources.StringResources.AbilityToDownloadBannerMessageTablet;
                    LandscapeLabel.MaxLines = 1;
                }
            }
        }
    }
}
