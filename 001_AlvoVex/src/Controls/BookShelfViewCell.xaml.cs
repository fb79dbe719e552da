using Xamarin.Forms.Xaml;

namespace AlvoVex.Controls
{
    /// <summary>
    /// The shelf's row for one BookItemViewModel: cover, title, author, access line, the action
    /// sheet link and the download control. Tapping the row itself is handled by the list.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookShelfViewCell
    {
        public BookShelfViewCell()
        {
            InitializeComponent();
        }
    }
}
