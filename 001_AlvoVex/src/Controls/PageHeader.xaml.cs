using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Controls
{
    /// <summary>
    /// A page's title bar: the title and, when IsBackButtonVisible is set, a back button that runs
    /// BackButtonCommand. Padding is the ContentView's own.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageHeader
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title),
            typeof(string),
            typeof(PageHeader),
            defaultValue: string.Empty);

        public static readonly BindableProperty IsBackButtonVisibleProperty = BindableProperty.Create(nameof(IsBackButtonVisible),
            typeof(bool),
            typeof(PageHeader),
            defaultValue: false);

        public static readonly BindableProperty BackButtonCommandProperty = BindableProperty.Create(nameof(BackButtonCommand),
            typeof(ICommand),
            typeof(PageHeader),
            defaultValue: null);

        public PageHeader()
        {
            InitializeComponent();

            // The inner views bind to this control's properties, while the header itself keeps
            // the page's binding context, so the page can bind Title and BackButtonCommand.
            Content.BindingContext = this;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public bool IsBackButtonVisible
        {
            get => (bool)GetValue(IsBackButtonVisibleProperty);
            set => SetValue(IsBackButtonVisibleProperty, value);
        }

        public ICommand BackButtonCommand
        {
            get => (ICommand)GetValue(BackButtonCommandProperty);
            set => SetValue(BackButtonCommandProperty, value);
        }
    }
}
