/*
 * Declares a TabbedPage with two TwoWay boolean flags, both false by default. The page adds no
 * logic, so what the flags do depends on whoever reads them.
 */
using Xamarin.Forms;

namespace AlvoVex.Controls
{
    public class ExtendedTabbedPage : TabbedPage
    {
        public static readonly BindableProperty IsNeedToDisableReadingNowPageProperty =
            BindableProperty.Create("IsNeedToDisableReadingNowPage", typeof(bool), typeof(ExtendedTabbedPage), false, BindingMode.TwoWay);
        public bool IsNeedToDisableReadingNowPage
        {
            get => (bool)GetValue(IsNeedToDisableReadingNowPageProperty);
            set => SetValue(IsNeedToDisableReadingNowPageProperty, value);
        }

        /// <summary>
        /// Writing the value the property already holds raises no change notification, so a change
        /// is signalled only by flipping it.
        /// </summary>
        public static readonly BindableProperty TriggerProperty =
            BindableProperty.Create("Trigger", typeof(bool), typeof(ExtendedTabbedPage), false, BindingMode.TwoWay);
        public bool Trigger
        {
            get => (bool)GetValue(TriggerProperty);
            set => SetValue(TriggerProperty, value);
        }
    }
}
