/*
 * A login text field that wraps an inner Entry with an icon, an underline, an error label and a
 * clear icon. Bindable properties forward their new values to the inner views from their
 * propertyChanging callbacks, and typing in the Entry flows back out through Text. Focus changes
 * and IsValid share one rule: valid shows the primary or unfocused colour and the active or plain
 * icon depending on focus, while invalid always shows the error colour and error icon. Pressing
 * the return key runs DoneCommand.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginEntry
    {
        /// <summary>
        /// Read from the application resources when the type is first used, so the resource keys
        /// must already be loaded by then or the cast fails.
        /// </summary>
        private static Color PrimaryColor { get; } = (Color)Application.Current.Resources["OceanGreen"];

        private static Color UnfocusedColor { get; } = Color.FromHex("#ECEEEF");

        private static Color ErrorColor { get; } = (Color)Application.Current.Resources["CrimsonRed"];

        /// <summary>
        /// OneWayToSource means typed text is pushed to the bound source, but the source does not
        /// push values back into the control.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text",
           typeof(string),
           typeof(string),
           defaultValue: string.Empty,
           defaultBindingMode: BindingMode.OneWayToSource,
           propertyChanging: TextPropertyChanging);

        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create("Placeholder",
            typeof(string),
            typeof(LoginEntry),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanging: PlaceholderPropertyChanging
        );

        public static readonly BindableProperty ErrorTextProperty = BindableProperty.Create("ErrorText",
           typeof(string),
           typeof(LoginEntry),
           defaultValue: string.Empty,
           defaultBindingMode: BindingMode.OneWay,
           propertyChanging: ErrorTextPropertyChanging);

        public static readonly BindableProperty IsValidProperty = BindableProperty.Create("IsValid",
            typeof(bool),
            typeof(LoginEntry),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanging: IsValidPropertyChanging);

        /// <summary>
        /// Only runs on the Entry's Completed event; it is not passed any parameter.
        /// </summary>
        public static readonly BindableProperty DoneCommandProperty = BindableProperty.Create("DoneCommand",
            typeof(ICommand),
            typeof(LoginEntry),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// These backing fields exist because the following four are plain CLR properties that are
        /// not bindable; each setter copies its value straight into the inner view.
        /// </summary>
        private string _iconResource;

        private ReturnType _returnType;

        private bool _isPassword;

        private Keyboard _keyboard;

        public LoginEntry()
        {
            InitializeComponent();

            // Subscribed after InitializeComponent, which creates the named child views these
            // handlers use.
            TextEntry.Focused += EntryViewOnfocusChanged;
            TextEntry.Unfocused += EntryViewOnfocusChanged;
            TextEntry.TextChanged += EntryViewOnTextChanged;
            TextEntry.Completed += (sender, args) =>
            {
                // Both CanExecute and Execute get null as the parameter.
                if (DoneCommand != null && DoneCommand.CanExecute(null))
                {
                    DoneCommand.Execute(null);
                }
            };

            UnderlineView.BackgroundColor = UnfocusedColor;
            ErrorLabel.TextColor = ErrorColor;
        }

        public event EventHandler<FocusEventArgs> EntryFocused;

        public event EventHandler<FocusEventArgs> EntryUnfocused;

        public ReturnType ReturnType
        {
            get
            {
                return _returnType;
            }

            set
            {
                _returnType = value;
                TextEntry.ReturnType = _returnType;
            }
        }

        public string IconResource
        {
            get
            {
                return _iconResource;
            }

            set
            {
                _iconResource = value;
                // Shown at once, whatever the focus or validity state; the focus handler and
                // IsValid replace it later.
                IconImageView.Source = _iconResource;
            }
        }

        public string IconActiveResource { get; set; }

        public string IconErrorResource { get; set; }

        public bool IsPassword
        {
            get
            {
                return _isPassword;
            }

            set
            {
                _isPassword = value;
                TextEntry.IsPassword = _isPassword;
            }
        }

        public Keyboard Keyboard
        {
            get
            {
                return _keyboard;
            }

            set
            {
                _keyboard = value;
                TextEntry.Keyboard = _keyboard;
            }
        }

        private void EntryViewOnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Routes typing through the Text setter, so the bindable value and the clear icon stay
            // in step with the Entry.
            Text = e.NewTextValue;
        }

        private void EntryViewOnfocusChanged(object sender, FocusEventArgs e)
        {
            if (e.IsFocused)
            {
                EntryFocused?.Invoke(this, e);
            }
            else
            {
                EntryUnfocused?.Invoke(this, e);
            }

            // Reads the stored IsValid, so an invalid field keeps its error look even when it
            // gains focus.
            if (IsValid)
            {
                UnderlineView.BackgroundColor = e.IsFocused ? PrimaryColor : UnfocusedColor;
                IconImageView.Source = e.IsFocused ? IconActiveResource : IconResource;
            }
            else
            {
                UnderlineView.BackgroundColor = ErrorColor;
                IconImageView.Source = IconErrorResource;
            }
        }

        /// <summary>
        /// Pushes a new bound value into the Entry; when typing is the source, the Entry already
        /// holds that text.
        /// </summary>
        private static void TextPropertyChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((LoginEntry)bindable).TextEntry.Text = newvalue?.ToString();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set
            {
                SetValue(TextProperty, value);

                // Only runs when Text is set through this property, such as after typing. For
                // example, non-empty text in a password field shows the clear icon, while empty
                // text or a non-password field hides it.
                if (string.IsNullOrEmpty(Text))
                {
                    IconImageClear.IsVisible = false;
                }
                else
                {
                    IconImageClear.IsVisible = IsPassword;
                }
            }
        }

        private static void PlaceholderPropertyChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((LoginEntry)bindable).TextEntry.Placeholder = newvalue?.ToString();
        }

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        private static void ErrorTextPropertyChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((LoginEntry)bindable).ErrorLabel.Text = newvalue?.ToString();
        }

        public string ErrorText
        {
            get { return (string)GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        private static void IsValidPropertyChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            var self = (LoginEntry)bindable;

            // Runs before the value is stored, so it uses newvalue rather than IsValid. The
            // discard drops the unused first tuple item, and the other two items set the underline
            // colour and icon in one step.
            if (newvalue is bool isValid)
            {
                (_, self.UnderlineView.BackgroundColor, self.IconImageView.Source) = isValid ?
                    (true, self.TextEntry.IsFocused ? PrimaryColor : UnfocusedColor, self.TextEntry.IsFocused ? self.IconActiveResource : self.IconResource) :
                    (false, ErrorColor, self.IconErrorResource);
            }
        }

        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

        public ICommand DoneCommand
        {
            get { return (ICommand)GetValue(DoneCommandProperty); }
            set { SetValue(DoneCommandProperty, value); }
        }

        /// <summary>
        /// Clearing the Entry raises TextChanged, which sets Text to empty and so hides the clear
        /// icon.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            TextEntry.Text = string.Empty;
        }
    }
}
