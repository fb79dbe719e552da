/*
 * Builds the reading-now screen from its XAML, binds it to a view model given this page's
 * navigation, and hides the navigation bar.
 */
using AlvoVex.Models;
using AlvoVex.Services;
using AlvoVex.ViewModels;
using AlvoVex.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReadingNowPage : BasePage
    {
        public ReadingNowPage()
        {
            InitializeComponent();

            // Set after InitializeComponent so the XAML's bindings pick up this view model.
            BindingContext = new ReadingNowViewModel(Navigation);
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }
}
