/*
 * Shows an alert-style popup filled from an AlertModel: a title, a body text and two buttons whose
 * labels come from the model, with background-tap closing and back-button blocking also set from
 * it.
 */
using Rg.Plugins.Popup.Extensions;
using AlvoVex.Models.Infrastructure;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppPreReviewPage
    {
        public AppPreReviewPage(AlertModel alertModel, Action button1Action, Action button2Action = null)
        {
            InitializeComponent();

            Title.Text = alertModel.Title;
            Text.Text = alertModel.Text;

            Button.Text = alertModel.Button1Text;
            // A non-null alertModel.Command replaces the default handler on both buttons, so
            // neither button1Action nor button2Action runs.
            Button.Command = alertModel.Command ?? new Command(async () =>
            {
                // The popup is removed without animation and awaited before button1Action runs.
                await Navigation.RemovePopupPageAsync(this, false);
                button1Action();
            });

            Button2.Text = alertModel.Button2Text;
            Button2.Command = alertModel.Command ?? new Command(() =>
            {
                Navigation.RemovePopupPageAsync(this, true);
                button2Action?.Invoke();
            });

            CloseWhenBackgroundIsClicked = alertModel.CloseWhenBackgroundIsClicked;

            DisableBackButton = alertModel.DisableBackButton;
        }

        public bool DisableBackButton { get; }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press, so the popup stays open while
            // DisableBackButton is set.
            return DisableBackButton || base.OnBackButtonPressed();
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Navigation.RemovePopupPageAsync(this, true);
        }
    }
}
