/*
 * A content view with a float CornerRadius bindable property, defaulting to 2, that it copies onto
 * the FrameBox element whenever the property changes.
 */
namespace AlvoVex.Controls {
    using Xamarin.Forms;

    public partial class AppIsOfflineBar : global::Xamarin.Forms.ContentView {

        public AppIsOfflineBar() {
            this.InitializeComponent();
        }

        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create("CornerRadius", typeof(float), typeof(AppIsOfflineBar), 2f);
        public float CornerRadius {
            get { return (float)GetValue(AppIsOfflineBar.CornerRadiusProperty); }
            set { SetValue(AppIsOfflineBar.CornerRadiusProperty, value); }
        }

        protected override void OnPropertyChanged(string propertyName = null) {
            base.OnPropertyChanged(propertyName);
            // The 2f default raises no change, so FrameBox keeps the radius set in XAML until
            // CornerRadius is first set to a new value.
            if (propertyName == CornerRadiusProperty.PropertyName) {
                FrameBox.CornerRadius = CornerRadius;
            }
        }
    }
}
