/*
 * Restyles the Android control behind every Xamarin.Forms Entry: a transparent background replaces
 * the default underline, suggestions are turned off and the keyboard action becomes Done.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views.InputMethods;
using AlvoVex.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(Entry), typeof(UnderlinelessEntryRender))]

namespace AlvoVex.Droid.Renderers
{
    public class UnderlinelessEntryRender : EntryRenderer
    {
        public UnderlinelessEntryRender(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                var gd = new GradientDrawable();
                gd.SetColor((int)Color.Transparent);
                Control.SetBackground(gd);
                // The InputType assignments below replace this flag for password and email
                // entries.
                Control.SetRawInputType(InputTypes.TextFlagNoSuggestions);
                Control.ImeOptions = ImeAction.Done;

                if (Element.IsPassword)
                {
                    Control.InputType = InputTypes.TextVariationPassword | InputTypes.ClassText;
                }

                // This check runs after the password check, so an entry that is both a password
                // and an email gets the email input type.
                if (Element.Keyboard == Keyboard.Email)
                {
                    Control.InputType = InputTypes.ClassText | InputTypes.TextVariationEmailAddress;
                }
            }
        }
    }
}
