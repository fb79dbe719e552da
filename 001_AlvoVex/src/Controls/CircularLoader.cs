/*
 * Declares a ProgressBar subtype that only adds four bindable properties: progress color, base
 * color, ring thickness and a book state. The class has no drawing code, so these values take
 * effect only where something reads them. All four bind one way, from source to control.
 */
using AlvoVex.Models.RealmModels;
using Xamarin.Forms;

namespace AlvoVex.Controls
{
    public class CircularLoader : ProgressBar
    {
        /// <summary>
        /// The default is read from Application.Current.Resources when the static fields first run,
        /// so the application and its "OceanGreen" resource must already exist by then.
        /// </summary>
        public static readonly BindableProperty CircularProgressColorProperty =
            BindableProperty.Create("CircularProgressColor", typeof(Color), typeof(CircularLoader),
                    (Color)Application.Current.Resources["OceanGreen"], BindingMode.OneWay);
        public Color CircularProgressColor
        {
            get => (Color)GetValue(CircularProgressColorProperty);
            set => SetValue(CircularProgressColorProperty, value);
        }

        public static readonly BindableProperty CircularBaseColorProperty =
            BindableProperty.Create("CircularBaseColor", typeof(Color), typeof(CircularLoader),
                Color.White, BindingMode.OneWay);
        public Color CircularBaseColor
        {
            get => (Color)GetValue(CircularBaseColorProperty);
            set => SetValue(CircularBaseColorProperty, value);
        }

        /// <summary>
        /// The default is written as 5d because Create checks that the default matches the double
        /// return type, and a plain int 5 would fail that check.
        /// </summary>
        public static readonly BindableProperty RingThicknessProperty =
            BindableProperty.Create("RingThickness", typeof(double), typeof(CircularLoader),
                5d, BindingMode.OneWay);
        public double RingThickness
        {
            get => (double)GetValue(RingThicknessProperty);
            set => SetValue(RingThicknessProperty, value);
        }

        /// <summary>
        /// Until a binding sets it, the state is Downloading.
        /// </summary>
        public static readonly BindableProperty IconStateProperty =
            BindableProperty.Create("IconState", typeof(BookState), typeof(CircularLoader),
                BookState.Downloading, BindingMode.OneWay);
        public BookState IconState
        {
            get => (BookState)GetValue(IconStateProperty);
            set => SetValue(IconStateProperty, value);
        }
    }
}
