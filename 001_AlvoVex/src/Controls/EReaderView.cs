/*
 * Declares a View with no behaviour of its own that carries reader state as bindable properties:
 * session strings, an HTML body, an index URL, book and epub ids, a load flag and three commands.
 * The data properties bind TwoWay, so a value set on the control is written back to the bound
 * source. The commands bind OneWay. Strings start empty and ids start at -1, and those are the
 * unset values.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace AlvoVex.Controls
{
    public class EReaderView : View
    {
        /// <summary>
        /// With TwoWay, a value assigned on the control, for example by platform code, is copied
        /// back to the bound view-model property as well as received from it.
        /// </summary>
        public static readonly BindableProperty CSRFTokenProperty =
            BindableProperty.Create("CSRFToken", typeof(string), typeof(EReaderView), string.Empty, BindingMode.TwoWay);
        public string CSRFToken
        {
            get => (string)GetValue(CSRFTokenProperty);
            set => SetValue(CSRFTokenProperty, value);
        }

        public static readonly BindableProperty SessionIdProperty =
            BindableProperty.Create("SessionId", typeof(string), typeof(EReaderView), string.Empty, BindingMode.TwoWay);
        public string SessionId
        {
            get => (string)GetValue(SessionIdProperty);
            set => SetValue(SessionIdProperty, value);
        }

        /// <summary>
        /// Holds page markup as one string, empty until set.
        /// </summary>
        public static readonly BindableProperty IndexHTMLBodyProperty =
            BindableProperty.Create("IndexHTMLBody", typeof(string), typeof(EReaderView), string.Empty, BindingMode.TwoWay);
        public string IndexHTMLBody
        {
            get => (string)GetValue(IndexHTMLBodyProperty);
            set => SetValue(IndexHTMLBodyProperty, value);
        }

        public static readonly BindableProperty ReaderIndexUrlProperty =
            BindableProperty.Create("ReaderIndexUrl", typeof(string), typeof(EReaderView), string.Empty, BindingMode.TwoWay);
        public string ReaderIndexUrl
        {
            get => (string)GetValue(ReaderIndexUrlProperty);
            set => SetValue(ReaderIndexUrlProperty, value);
        }

        /// <summary>
        /// The default is written as -1L because Create rejects a default whose type differs from
        /// long, so an int -1 would fail. The same holds for EpubId.
        /// </summary>
        public static readonly BindableProperty BookIdProperty =
            BindableProperty.Create("BookId", typeof(long), typeof(EReaderView), -1L, BindingMode.TwoWay);
        public long BookId
        {
            get => (long)GetValue(BookIdProperty);
            set => SetValue(BookIdProperty, value);
        }

        public static readonly BindableProperty EpubIdProperty =
            BindableProperty.Create("EpubId", typeof(long), typeof(EReaderView), -1L, BindingMode.TwoWay);
        public long EpubId
        {
            get => (long)GetValue(EpubIdProperty);
            set => SetValue(EpubIdProperty, value);
        }

        /// <summary>
        /// Starts false. Because it is TwoWay, a reset done on the control side reaches the source.
        /// Setting the value it already holds raises no change notification.
        /// </summary>
        public static readonly BindableProperty ShouldStartLoadProperty =
            BindableProperty.Create("ShouldStartLoad", typeof(bool), typeof(EReaderView), false, BindingMode.TwoWay);
        public bool ShouldStartLoad
        {
            get => (bool)GetValue(ShouldStartLoadProperty);
            set => SetValue(ShouldStartLoadProperty, value);
        }

        /// <summary>
        /// No default is given, so this command and the other two are null until bound, and any
        /// caller has to handle that.
        /// </summary>
        public static readonly BindableProperty BackButtonCommandProperty =
            BindableProperty.Create("BackButtonCommand", typeof(ICommand), typeof(EReaderView), defaultBindingMode: BindingMode.OneWay);
        public ICommand BackButtonCommand
        {
            get => (ICommand)GetValue(BackButtonCommandProperty);
            set => SetValue(BackButtonCommandProperty, value);
        }

        public static readonly BindableProperty LogoutCommandProperty =
            BindableProperty.Create("LogoutCommand", typeof(ICommand), typeof(EReaderView), defaultBindingMode: BindingMode.OneWay);
        public ICommand LogoutCommand
        {
            get => (ICommand)GetValue(LogoutCommandProperty);
            set => SetValue(LogoutCommandProperty, value);
        }

        public static readonly BindableProperty LogEventCommandProperty =
            BindableProperty.Create("LogEventCommand", typeof(ICommand), typeof(EReaderView), defaultBindingMode: BindingMode.OneWay);
        public ICommand LogEventCommand
        {
            get => (ICommand)GetValue(LogEventCommandProperty);
            set => SetValue(LogEventCommandProperty, value);
        }
    }
}
