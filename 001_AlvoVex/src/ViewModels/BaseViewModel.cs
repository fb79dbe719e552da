/*
 * Shared base for view models. It implements property-change notification through SetProperty,
 * which writes a backing field only when the value differs and then raises PropertyChanged. It
 * also drives a loading overlay from the IsLoading flag. Services are resolved from
 * DependencyService in each constructor through the virtual ResolveDependencies, so a derived
 * override runs before the derived constructor body and its fields are ready there. The
 * loading-page service is resolved lazily, on the first show.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using AlvoVex.Helpers;
using AlvoVex.Infrastructure;
using AlvoVex.Interfaces;
using AlvoVex.Models;
using AlvoVex.Models.Exceptions;
using AlvoVex.Models.Infrastructure;
using AlvoVex.Services.Implementations;
using AlvoVex.Services.Interfaces;

namespace AlvoVex.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public bool IsLoading
        {
            get => isLoading;
            // The show or hide call runs on every set, even when SetProperty found the value
            // unchanged, so setting true twice asks the loading service to show twice. The lock
            // makes concurrent setters on one instance take turns, and PropertyChanged handlers
            // also run inside it.
            set
            {
                lock (IsLoadingSyncRoot)
                {
                    SetProperty(ref isLoading, value);

                    if (value)
                    {
                        ShowLoadingIndicator();
                    }
                    else
                    {
                        HideLoadingIndicator();
                    }
                }
            }
        }

        public string PageTitle
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        private bool isLoading;
        private string title = string.Empty;
        /// <summary>
        /// Lock object per instance, so separate view models do not block each other.
        /// </summary>
        private object IsLoadingSyncRoot = new object();

        protected INavigation _navigation;
        protected IErrorTrackerService _errorTrackerService;
        protected IMessagingCenterService _messagingCenterService;
        private ILoadingPageService _loadingService;

        public BaseViewModel()
        {
            ResolveDependencies();
        }

        /// <summary>
        /// Navigation is kept only when passed here; the parameterless constructor leaves it null
        /// for a derived class to set.
        /// </summary>
        public BaseViewModel(INavigation navigation)
        {
            _navigation = navigation;
            ResolveDependencies();
        }

        public virtual Task Initialize()
        {
            // currently do nothing
            return Task.CompletedTask;
        }

        protected virtual void ResolveDependencies()
        {
            _errorTrackerService = DependencyService.Resolve<IErrorTrackerService>();
            _messagingCenterService = DependencyService.Resolve<IMessagingCenterService>();
        }

        protected void ShowLoadingIndicator()
        {
            // DependencyService.Get may return null when no implementation is registered, and the
            // null-conditional call then makes showing a no-op.
            _loadingService = _loadingService ?? DependencyService.Get<ILoadingPageService>();

            _loadingService?.ShowLoading();
        }

        protected void HideLoadingIndicator()
        {
            // If the indicator was never shown, the service is still null and hiding does nothing.
            _loadingService?.HideLoading();
        }

        protected void ShowYouAreOfflineMessage()
        {
            var alertModel = new AlertModel
            {
                Title = Resources.StringResources.YouAreOfflineTitle,
                Text = Resources.StringResources.YouNeedToGoOnlineFirstMessage,
                Mode = AlertModel.ModeType.Single,
                Type = AlertModel.AlertyType.Default
            };

            _messagingCenterService.ShowAlert(alertModel);
	    }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            // Equal values return false without raising PropertyChanged. The optional onChanged
            // callback runs after the field is written and before the event.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(backingStore, value))
            {
                return false;
            }

            backingStore = value;

            onChanged?.Invoke();

            OnPropertyChanged(propertyName);

            return true;
        }

        #endregion
    }
}
