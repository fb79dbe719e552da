/*
 * Bindable state for a text field with a hint and optional max length, where ErrorText drives
 * IsValid: non-blank error text makes it invalid, blank text valid.
 */
using Xamarin.Forms;

namespace AlvoVex.Models.Infrastructure
{
    public class ValidTextInput : NotifyPropertyChangedModel
    {
        private string _text;
        private string _errorText;
        private bool _isValid;

        public ValidTextInput(string hint)
        {
            Hint = hint;
            // Starts valid, so a fresh field shows no error.
            IsValid = true;
        }

        public ValidTextInput(string hint, int? maxLength) : this(hint)
        {
            MaxLength = maxLength;
        }

        public string Text
        {
            get => _text;
            set
            {
                SetProperty(ref _text, value);
                // Every assignment clears the error, even one with unchanged text, which sets
                // IsValid back to true while the user edits.
                ErrorText = string.Empty;
            }
        }

        public string Hint { get; }

        public bool IsValid
        {
            get => _isValid;
            set
            {
                _isValid = value;
                // Raises PropertyChanged on every set, even when the value is unchanged.
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public string ErrorText
        {
            get => _errorText;
            set
            {
                SetProperty(ref _errorText, value);

                // Whitespace-only error text counts as no error.
                IsValid = string.IsNullOrWhiteSpace(_errorText);
            }
        }

        public int? MaxLength { get; }
    }
}
