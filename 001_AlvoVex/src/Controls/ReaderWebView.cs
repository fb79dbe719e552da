/*
 * Extends the Xamarin.Forms WebView with bindable properties. A page or view model uses them to
 * hand the reader its session strings, book and epub identifiers, a start-load flag and three
 * commands. Each property pairs a static BindableProperty with a wrapper that goes through
 * GetValue and SetValue, so a binding and a direct assignment change the same stored value. None
 * registers a change callback, so setting a value only stores it and raises the usual
 * property-changed notification. Whatever consumes the control must read the values itself.
 */
using System.Windows.Input;
using System.IO;
using AlvoVex.Infrastructure;
using Xamarin.Forms;
using Newtonsoft.Json;
using AlvoVex.Models.RealmModels;
using System.ComponentModel.Design;

namespace AlvoVex.Controls
{
    public class ReaderWebView : WebView
    {

        #region Inspector Properties

        /// <summary>
        /// The string properties default to string.Empty rather than null, so a read before any
        /// binding yields an empty string.
        /// </summary>
        public static readonly BindableProperty CSRFTokenProperty = BindableProperty.Create(nameof(CSRFToken), typeof(string), typeof(ReaderWebView), string.Empty);
        public string CSRFToken
        {
            get => (string)GetValue(CSRFTokenProperty);
            set => SetValue(CSRFTokenProperty, value);
        }

        public static readonly BindableProperty SessionIdProperty = BindableProperty.Create(nameof(SessionId), typeof(string), typeof(ReaderWebView), string.Empty);
        public string SessionId
        {
            get => (string)GetValue(SessionIdProperty);
            set => SetValue(SessionIdProperty, value);
        }
        public static readonly BindableProperty IndexHTMLBodyProperty = BindableProperty.Create(nameof(IndexHTMLBody), typeof(string), typeof(ReaderWebView), string.Empty);
        public string IndexHTMLBody
        {
            get => (string)GetValue(IndexHTMLBodyProperty);
            set => SetValue(IndexHTMLBodyProperty, value);
        }

        public static readonly BindableProperty ReaderIndexUrlProperty = BindableProperty.Create(nameof(ReaderIndexUrl), typeof(string), typeof(ReaderWebView), string.Empty);
        public string ReaderIndexUrl
        {
            get => (string)GetValue(ReaderIndexUrlProperty);
            set => SetValue(ReaderIndexUrlProperty, value);
        }

        /// <summary>
        /// The default must be the long literal -1L, because BindableProperty.Create checks the
        /// default against the declared type and a plain int -1 would be rejected. Until it is set,
        /// BookId reads as -1.
        /// </summary>
        public static readonly BindableProperty BookIdProperty = BindableProperty.Create(nameof(BookId), typeof(long), typeof(ReaderWebView), -1L);
        public long BookId
        {
            get => (long)GetValue(BookIdProperty);
            set => SetValue(BookIdProperty, value);
        }

        public static readonly BindableProperty EpubIdProperty = BindableProperty.Create(nameof(EpubId), typeof(long), typeof(ReaderWebView), -1L);
        public long EpubId
        {
            get => (long)GetValue(EpubIdProperty);
            set => SetValue(EpubIdProperty, value);
        }

        public static readonly BindableProperty ShouldStartLoadProperty = BindableProperty.Create(nameof(ShouldStartLoad), typeof(bool), typeof(ReaderWebView), false);
        public bool ShouldStartLoad
        {
            get => (bool)GetValue(ShouldStartLoadProperty);
            set => SetValue(ShouldStartLoadProperty, value);
        }

        /// <summary>
        /// TwoWay lets the control push a command back to its binding source as well as receive
        /// one. The default is null, so the getter returns null until something is bound or
        /// assigned.
        /// </summary>
        public static readonly BindableProperty BackButtonCommandProperty = BindableProperty.Create(nameof(BackButtonCommand), typeof(ICommand), typeof(ReaderWebView), null, BindingMode.TwoWay);
        public ICommand BackButtonCommand
        {
            get => (ICommand)GetValue(BackButtonCommandProperty);
            set => SetValue(BackButtonCommandProperty, value);
        }

        public static readonly BindableProperty LogoutCommandProperty = BindableProperty.Create(nameof(LogoutCommand), typeof(ICommand), typeof(ReaderWebView), null, BindingMode.TwoWay);
        public ICommand LogoutCommand
        {
            get => (ICommand)GetValue(LogoutCommandProperty);
            set => SetValue(LogoutCommandProperty, value);
        }

        public static readonly BindableProperty LogEventCommandProperty = BindableProperty.Create(nameof(LogEventCommand), typeof(ICommand), typeof(ReaderWebView), null, BindingMode.TwoWay);
        public ICommand LogEventCommand
        {
            get => (ICommand)GetValue(LogEventCommandProperty);
            set => SetValue(LogEventCommandProperty, value);
        }

        #endregion
    }
}
