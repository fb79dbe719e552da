// Stand-in for Rg.Plugins.Popup PopupNavigation: the stack of open popups, pushed and removed on the caller's (UI) thread.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public sealed class PopupNavigation
    {
        private readonly List<PopupPage> _popupStack = new List<PopupPage>();
        private readonly Dictionary<PopupPage, Task> _removals = new Dictionary<PopupPage, Task>();

        private PopupNavigation()
        {
            PopupStack = new ReadOnlyCollection<PopupPage>(_popupStack);
        }

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        /// <summary>
        /// Open popups, the top one last. A popup stays here until its removal has finished.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack { get; }

        /// <summary>
        /// Raised when a popup is on the stack with the main page as its parent, before its
        /// Appearing and its in-animation: the host shows it here.
        /// </summary>
        public event EventHandler<PopupNavigationEventArgs> Pushed;

        /// <summary>
        /// Raised when a popup has left the stack, after its Disappearing.
        /// </summary>
        public event EventHandler<PopupNavigationEventArgs> Popped;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            if (_popupStack.Contains(page))
                throw new InvalidOperationException("The popup page is already on the popup stack.");

            _popupStack.Add(page);
            page.Parent = Application.Current?.MainPage;

            bool animated = animate && page.Animation != null;
            if (animated)
                page.Animation.Preparing(page.Content, page);

            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animated));
            page.SendAppearing();

            if (animated)
                await page.Animation.Appearing(page.Content, page);
        }

        /// <summary>
        /// Removes a popup; a second call while its removal runs waits for that same removal, unless
        /// it is without animation (the app's end): that one removes the popup at once.
        /// </summary>
        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            if (_removals.TryGetValue(page, out Task pending) && animate)
                return pending;
            if (!_popupStack.Contains(page))
                throw new InvalidOperationException("The popup page is not on the popup stack.");

            Task removal = RemoveAsync(page, animate);
            if (!removal.IsCompleted)
                _removals[page] = removal;
            return removal;
        }

        /// <summary>
        /// A back press: with popups open, the top one gets it through OnBackButtonPressed and is
        /// closed unless that returns true. Returns whether a popup took the press.
        /// </summary>
        public bool SendBackPressed()
        {
            if (_popupStack.Count == 0)
                return false;

            PopupPage top = _popupStack[_popupStack.Count - 1];
            if (!_removals.ContainsKey(top) && !top.SendBackButtonPressed())
                RemovePageAsync(top);
            return true;
        }

        private async Task RemoveAsync(PopupPage page, bool animate)
        {
            try
            {
                bool animated = animate && page.Animation != null;
                if (animated)
                    await page.Animation.Disappearing(page.Content, page);
                if (!_popupStack.Contains(page))
                    return;

                page.SendDisappearing();
                _popupStack.Remove(page);
                page.Animation?.Disposing(page.Content, page);
                page.Parent = null;
                Popped?.Invoke(this, new PopupNavigationEventArgs(page, animated));
            }
            finally
            {
                _removals.Remove(page);
            }
        }
    }
}
