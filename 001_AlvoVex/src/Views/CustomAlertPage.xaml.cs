/*
 * Builds an alert popup from an AlertModel, copying its title, text, button command and close
 * options into the XAML controls, and can block the back button.
 */
using System;
using AlvoVex.Models.Infrastructure;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomAlertPage : PopupPage
    {
        public bool DisableBackButton { get; }
        public AlertModel.AlertyType Type { get; }

        public CustomAlertPage(AlertModel alertModel)
        {
            InitializeComponent();

            Type = alertModel.Type;

            Title.Text = alertModel.Title;

            // A non-null FormattedString wins and Text is ignored.
            if (alertModel.FormattedString != null)
                Text.FormattedText = alertModel.FormattedString;
            else
                Text.Text = alertModel.Text;

            // With no model command, the button removes this popup.
            Button.Command = alertModel.Command ?? new Command(() => Navigation.RemovePopupPageAsync(this));

            CloseWhenBackgroundIsClicked = alertModel.CloseWhenBackgroundIsClicked;
            DisableBackButton = alertModel.DisableBackButton;
        }

        /// <summary>
        /// Returning true marks the press as handled, so the popup stays open.
        /// </summary>
        protected override bool OnBackButtonPressed() => DisableBackButton || base.OnBackButtonPressed();
    }
}
