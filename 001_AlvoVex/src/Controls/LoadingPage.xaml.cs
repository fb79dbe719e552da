/*
 * Code-behind for a XAML page that only loads its compiled markup.
 */
using Xamarin.Forms.Xaml;

namespace AlvoVex.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingPage
    {
        public LoadingPage()
        {
            InitializeComponent();
        }
    }
}
