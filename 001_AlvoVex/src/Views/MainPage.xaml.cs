/*
 * Builds the three-tab main screen (shelf, reading now, profile), restores the last selected tab
 * from preferences and saves the tab again on every change. Tapping reading now opens the last
 * read book from the shelf page, and the selection goes back to the shelf, if that page can open
 * books. On each tab change every tab's page is unsubscribed, and only the newly current one is
 * resubscribed and told it appeared, so page handlers run for one tab at a time. MessagingCenter
 * messages trigger sign-out cleanup, a refresh of the reading-now button and a jump to the shelf.
 */
using System;
using Autofac;
using AlvoVex.Controls;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Resources;
using AlvoVex.Services.Interfaces;
using AlvoVex.ViewModels;
using Xamarin.Essentials.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlvoVex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ExtendedTabbedPage
    {
        private TabBarViewModel viewModel;

        public MainPage()
        {
            InitializeComponent();
            viewModel = new TabBarViewModel(Navigation);
            BindingContext = viewModel;

            ContentPage shelfPage;
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone:
                    shelfPage = new ShelfPage();
                    break;

                case TargetIdiom.Tablet:
                    shelfPage = new Views.TabletViews.TabletShelfPage();
                    break;

                default:
                    shelfPage = new ShelfPage();
                    break;
            }

            // Index saved by OnCurrentPageChanged in an earlier run, defaulting to 0 (shelf). It
            // is range-checked below, so for example a stored 5 with three tabs keeps the default
            // page.
            int selectedMainTab = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.SelectedMainTabKey, 0);

            // Tab order matters: index 0 is taken as the shelf by OpenBookIfReadingNowTap and the
            // SetShelfAsCurrentPage handler, and index 2 as the profile in OnCurrentPageChanged.
            // Only reading now is wrapped in a NavigationPage.
            TabbedPage.Children.Add(CreateContentPage(shelfPage, StringResources.MyShelfPageTitle, "ic_tab_shelf.png", "MyShelf"));
            TabbedPage.Children.Add(CreateNavigationPage(new ReadingNowPage(), StringResources.ReadingNowTitle, "ic_tab_reading_now.png", "ReadingNow"));
            TabbedPage.Children.Add(CreateContentPage(new ProfilePage(), StringResources.ProfileTitle, "ic_tab_profile.png", "Profile"));

            if (0 <= selectedMainTab && selectedMainTab < TabbedPage.Children.Count)
            {
                CurrentPage = TabbedPage.Children[selectedMainTab];
            }

            MessagingCenter.Subscribe<object>(
                this,
                "SignOutKey",
                (obj) =>
                {
                    OnSignOut();
                });

            MessagingCenter.Subscribe<object>(this, "UpdateReadingNowTabbarButtonKey", (obj) =>
            {
                viewModel.SetReadingNowState();
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // -1 is the default for "no book stored"; the view model is only refreshed when a real
            // id exists.
            long lastReadingBookId = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.LastReadingBookIdKey, -1L);

            if (lastReadingBookId != -1L)
            {
                viewModel.TriggerPropertyChanged();
            }

            // Subscribed on every appearance and removed in OnDisappearing, so the switch to the
            // shelf only happens while this page is shown.
            MessagingCenter.Subscribe<object>(this, "SetShelfAsCurrentPage", obj =>
            {
                CurrentPage = TabbedPage.Children[0];
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<object>(this, "SetShelfAsCurrentPage");
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            var tracingService = DependencyService.Resolve<ITracingService>();

            var currentPage = GetCurrentPageIfCasted(CurrentPage);

            var readingNowSelectedPage = OpenBookIfReadingNowTap(currentPage);

            // Assigning CurrentPage here re-enters this method with the shelf tab, and that call
            // does the subscriptions, tracing and saving. This pass returns early so the
            // reading-now tab is never stored as the selected tab.
            if(readingNowSelectedPage != null)
            {
                CurrentPage = readingNowSelectedPage;
                tracingService.AddEntry(TraceEntry.ReadingNow);
                return;
            }

            // Every tab is unsubscribed, the current one included, before the current one is
            // subscribed again, so a page is not left subscribed twice.
            foreach (var page in TabbedPage.Children)
            {
                var basePage = GetCurrentPageIfCasted(page);

                if (basePage != null)
                {
                    basePage.Unsubscribe();
                }
            }

            if (currentPage != null)
            {
                currentPage.Subscribe();
                currentPage.OnPageAppearing();
            }

            var currentPageIndex = Children.IndexOf(CurrentPage);

            // Index 2 is the profile tab. Any other index, including -1 when CurrentPage is not
            // among Children, is traced as the shelf and passed to the pre-review helper.
            if (currentPageIndex == 2)
            {
                tracingService.AddEntry(TraceEntry.Profile);
            }
            else
            {
                tracingService.AddEntry(TraceEntry.MyShelf);
                ReviewServiceHelper.ShowPreReviewScreen(Navigation);
            }

            DependencyService.Resolve<IPreferences>().Set(PreferencesConstants.SelectedMainTabKey, currentPageIndex);
        }

        /// <summary>
        /// Removes only the two constructor subscriptions; SetShelfAsCurrentPage is removed
        /// separately in OnDisappearing.
        /// </summary>
        private void OnSignOut()
        {
            MessagingCenter.Unsubscribe<object>(this, "UpdateReadingNowTabbarButtonKey");
            MessagingCenter.Unsubscribe<object>(this, "SignOutKey");
        }

        /// <summary>
        /// Returns the shelf tab to select in place of reading now. Returns null when the page is
        /// not ReadingNowPage or the shelf tab does not unwrap to an IOpenBookPage. The id passed
        /// to OpenBook is -1 if none is stored.
        /// </summary>
        private Page OpenBookIfReadingNowTap(Page currentPage)
        {
            if (currentPage != null && currentPage is ReadingNowPage)
            {
                var shelfPage = TabbedPage.Children[0];
                var openBookPage = GetCurrentPageIfCasted(TabbedPage.Children[0]) as IOpenBookPage;

                if (openBookPage != null)
                {
                    long lastReadingBookId = DependencyService.Resolve<IPreferences>().Get(PreferencesConstants.LastReadingBookIdKey, -1L);

                    openBookPage.OpenBook(lastReadingBookId);

                    return shelfPage;
                }
            }

            return null;
        }

        /// <summary>
        /// Unwraps a tab to its BasePage: either the page itself or the page on top of a
        /// NavigationPage; any other page yields null.
        /// </summary>
        private BasePage GetCurrentPageIfCasted(Page page)
        {
            if (page is BasePage castedPage)
            {
                return castedPage;
            }

            if (page is NavigationPage navigationPage && navigationPage.CurrentPage is BasePage castedPageIn)
            {
                return castedPageIn;
            }

            return null;
        }

        private NavigationPage CreateNavigationPage(ContentPage page, string title, string iconSource, string automationId)
        {
            return new NavigationPage(page)
            {
                Title = title,
                IconImageSource = iconSource,
                AutomationId = automationId
            };
        }

        /// <summary>
        /// Unlike CreateNavigationPage, this changes the given page and returns that same instance
        /// without wrapping it.
        /// </summary>
        private ContentPage CreateContentPage(ContentPage page, string title, string iconSource, string automationId)
        {
            page.Title = title;
            page.IconImageSource = iconSource;
            page.AutomationId = automationId;

            return page;
        }
    }
}
