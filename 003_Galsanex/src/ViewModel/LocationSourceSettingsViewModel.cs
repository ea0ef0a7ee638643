using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Devices;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Timers;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;
using Timer = System.Timers.Timer;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// A ViewModel for the location source settings viewmodel.
    /// </summary>
    public class LocationSourceSettingsViewModel : ScreenViewModel<LocationSourceSettingsMessage>, IConfigurationsPageNavigator
    {
        #region Constructor

        public LocationSourceSettingsViewModel(
            ILogger logger,
            IApplication application,
            IAppSettings appSettings,
            IGeolocationManager locationManager,
            IAnalytics analytics,
            ILocations locations)
            : base(logger)
        {
            _locationManager = locationManager;
            _configurationGroupsStack = new();
            Analytics = analytics;
            Application = application ?? throw new ArgumentNullException(nameof(application));
            AppSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            Locations = locations;
        }

        #endregion

        #region Commands and Properties

        private IGeolocationManager _locationManager;
        private readonly Stack<ConfigurationsPageViewModel> _configurationGroupsStack;
        private ConfigurationsPageViewModel _rootConfigurations;
        private AsyncRelayCommand backCommand;
        private AsyncRelayCommand closeCommand;
        private AsyncRelayCommand saveCommand;

        /// <summary>
        /// A command that navigates to the previous page in the navigation stack.
        /// </summary>
        public AsyncRelayCommand BackCommand => backCommand ??= new(GoBack, CanGoBack);

        /// <summary>
        /// A command to close this viewmodel.
        /// </summary>
        public AsyncRelayCommand CloseCommand => closeCommand ??= new(CloseAsync);

        /// <summary>
        /// Whether the back arrow should be visible.
        /// </summary>
        public bool IsBackVisible => _configurationGroupsStack.Count > 1;

        /// <summary>
        /// The number of pages in the stack.
        /// </summary>
        public int StackCount => _configurationGroupsStack.Count;

        /// <inheritdoc />
        public bool HasChanges => _configurationGroupsStack.Any(item => item.HasChanges);

        /// <summary>
        /// The current configurations page.
        /// </summary>
        public ConfigurationsPageViewModel CurrentConfigurationsPage => _configurationGroupsStack.Count > 0 ? _configurationGroupsStack.Peek() : null;

        /// <summary>
        /// An analytics implementation.
        /// </summary>
        public IAnalytics Analytics { get; }

        /// <summary>
        /// A reference to the application.
        /// </summary>
        public IApplication Application { get; }

        /// <summary>
        /// The application's settings.
        /// </summary>
        public IAppSettings AppSettings { get; }

        /// <summary>
        /// A reference to the user's locations. This reference is NOT OWNED by this viewmodel
        /// and should NOT be disposed.
        /// </summary>
        public ILocations Locations { get; }

        IScreenChangeMessage IConfigurationsPageNavigator.Message => Message;

        /// <summary>
        /// A command that saves all pending changes.
        /// </summary>
        public AsyncRelayCommand SaveCommand => saveCommand ??= new(SaveAsync, () => HasChanges);

        ILogger IConfigurationsPageNavigator.Logger => Logger;

        /// <inheritdoc />
        public override bool CanNavigateBack() => true;

        public async Task PushConfigurationPage(ConfigurationsPageViewModel configurationsPage)
        {
           await Application.InvokeOnUIAsync(() =>
            {
                // The push and the property notifications run on the UI thread because bound views
                // observe CurrentConfigurationsPage and IsBackVisible.
                _configurationGroupsStack.Push(configurationsPage);

                OnPropertyChanged(nameof(CurrentConfigurationsPage));
                OnPropertyChanged(nameof(IsBackVisible));

                // The back command's CanExecute depends on the stack depth, so it must be
                // re-evaluated after every push.
                BackCommand.InvalidateCanExecute();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Popping here skips the dirty check in GoBack, so the caller is responsible for handling
        /// any unsaved changes on the popped page.
        /// </summary>
        public async Task<ConfigurationsPageViewModel> PopConfigurationPage()
        {
            return await ConfirmBack();
        }

        public void InvalidateHasChanges()
        {
            OnPropertyChanged(nameof(HasChanges));
            // Save can execute only while some page on the stack has changes, so pages must call
            // this method whenever their dirty state changes.
            SaveCommand.InvalidateCanExecute();
        }
        #endregion


        #region Overrides

        /// <summary>
        /// Called when the view is shown.
        /// </summary>
        /// <param name="message">The message that was passed to the application to show the view.</param>
        /// <returns>A <see cref="Task"/> that can be awaited.</returns>
        /// <exception cref="Exception">Rethrows any encountered exceptions from this method.</exception>
        /// <remarks>This method is invoked on the UI thread.</remarks>
        public override async Task OnAppeared(LocationSourceSettingsMessage message)
        {
            await base.OnAppeared(message);

            var progressMessage = await ProgressMessage.ShowAsync();

            try
            {
                // The root page is built only on the first appearance. Later appearances reuse the
                // stack as it is, so drilled-in pages and their unsaved edits survive being hidden
                // and shown again.
                if (_rootConfigurations == null)
                {
                    // Attempt to use a message if it was passed.
                    if (message.RootPageCreator != null)
                    {
                        _rootConfigurations = message.RootPageCreator(this);
                        // After ConfigureAwait(false), the push below may continue off the UI
                        // thread. PushConfigurationPage marshals back to the UI thread itself.
                        await _rootConfigurations.Initialize().ConfigureAwait(false);
                    }
                    else
                    {
                        // Otherwise, use the default source.
                        var rootPage = new RootLocationSourceConfigurationsPage(this);
                        await rootPage.Initialize(_locationManager.CurrentProvider);
                        _rootConfigurations = rootPage;
                    }

                    // Push the page onto the command stack.
                    await PushConfigurationPage(_rootConfigurations).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load location settings");
                await ToastNotification.ShowError(string.Format(StringResources.Preferences_ErrorLoadingLocationSettings, ex.Message));
                // The error is rethrown after the toast so the caller also sees the failure. The
                // finally block still hides the progress message.
                throw;
            }
            finally
            {
                await progressMessage.Hide();
            }
        }

        public override async Task OnNavigateBack(BackNavigationArgs? args = null)
        {
            // This dereferences the current page without a null check. It assumes OnAppeared has
            // already pushed the root page, so the stack is never empty while the screen can
            // receive back navigation.
            if (CurrentConfigurationsPage.HasChanges)
            {
                if (args != null) args.Handled = true;
                await ShowDirtyNotification();
            }
            else if (Application.Platform != ApplicationPlatform.iOS
                && IsBackVisible)
            {
                if (args != null) args.Handled = true;
                await GoBack();
            }
            else if (Application.Platform != ApplicationPlatform.iOS && !IsBackVisible)
            {
                if (args != null) args.Handled = true;
                await CloseAsync().ConfigureAwait(false);
            }

            // The base handler always runs, even when one of the branches above set Handled.
            await base.OnNavigateBack(args);
        }

        /// <summary>
        /// Shows the message indicating that there are some dirty changes that need
        /// to be saved. Handles discarding changes or saving (an possibly going back).
        /// </summary>
        private async Task ShowDirtyNotification()
        {
            await UserNotification.ShowWarning(StringResources.Preferences_SaveChangesPrompt,
                StringResources.Preferences_UnsavedChanges,
                NotificationAction.ForAction(async () =>
                {
                    // A failed save is caught and shown as a toast inside SaveAsync. Navigation
                    // therefore continues even if some changes were not written.
                    await SaveAsync().ConfigureAwait(false);
                    if (IsBackVisible)
                    {
                        await GoBack();
                    }
                    else
                    {
                        // Close.
                        await Message.TryHide();
                    }
                }, StringResources.Save),
                NotificationAction.ForAction(async () =>
                {
                    // Only the top page is undone, because the dirty prompt is reached from that
                    // page. Dirty pages lower in the stack keep their pending changes.
                    await UndoAsync();
                    if (IsBackVisible)
                    {
                        await GoBack();
                    }
                    else
                    {
                        // Close.
                        await Message.TryHide().ConfigureAwait(false);
                    }
                }, StringResources.DontSave),
                NotificationAction.NoOp(StringResources.Cancel));
        }

        [SuppressMessage("Major Code Smell", "S3956:Generic instances should not be captured in derived instances", Justification = "This collection holds the root config page.")]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose all configurations.
                foreach (var config in _configurationGroupsStack)
                {
                    // A page's configurations are disposed before the page itself. Popped pages
                    // are no longer on the stack and are not disposed here.
                    config.Configurations.ForEach(x => x.Dispose());
                    config.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Going back is allowed only when the stack holds at least two pages, so the root page is
        /// never popped by the back command.
        /// </summary>
        private bool CanGoBack() => IsBackVisible;

        /// <summary>
        /// Attempts to go back if the item at the top of the configurations stack
        /// has no dirty changes.
        /// </summary>
        private async Task GoBack()
        {
            if (CurrentConfigurationsPage.HasChanges)
            {
                await ShowDirtyNotification();
                return;
            }

            await ConfirmBack();
        }

        private async Task<ConfigurationsPageViewModel> ConfirmBack()
        {
            // Stack.Pop throws InvalidOperationException if the stack is empty. Callers reach this
            // only when IsBackVisible is true, which means at least two pages are on the stack, or
            // through PopConfigurationPage.
            var lastConfigurationGroupStackItem = _configurationGroupsStack.Pop();

            OnPropertyChanged(nameof(CurrentConfigurationsPage));
            OnPropertyChanged(nameof(IsBackVisible));

            // Clean up popped configuration items.
            await lastConfigurationGroupStackItem.Configurations.OfType<ConfigurationViewModel>().ForEachAsync(async x => await x.PopConfigurationCallback());
            return lastConfigurationGroupStackItem;
        }

        /// <summary>
        /// A command handler to close this view.
        /// </summary>
        /// <returns>A task that can be awaited.</returns>
        private async Task CloseAsync()
        {
            // HasChanges checks every page on the stack, not just the top one. Closing therefore
            // prompts if any drilled-in page is dirty.
            if (HasChanges)
            {
                await ShowDirtyNotification().ConfigureAwait(false);
            }
            else
            {
                await Message.TryHide();
            }
        }

        /// <summary>
        /// A command handler to undo the pending changes and dismiss the view.
        /// </summary>
        /// <returns>A <see cref="Task"/> that can be awaited.</returns>
        private async Task UndoAsync()
        {
            if (CurrentConfigurationsPage != null)
            {
                await CurrentConfigurationsPage.UndoAsync();
            }
        }

        /// <summary>
        /// A command handler to save the configurations for all configurations
        /// that are displayed.
        /// </summary>
        /// <returns>A <see cref="Task"/> that can be awaited.</returns>
        private async Task SaveAsync()
        {
            var progressMessage = await ProgressMessage.ShowAsync(StringResources.Preferences_Saving, null, true);

            try
            {
                var tasks = new List<Task>(_configurationGroupsStack.Count);
                foreach (var configPage in _configurationGroupsStack)
                {
                    // Unchanged pages are skipped, so saving a single dirty subpage does not
                    // rewrite the root or other pages on the stack.
                    if (configPage.HasChanges)
                    {
                        // Each changed page saves on the thread pool, and all pages save at the
                        // same time. Because pages are saved independently, one failed page does
                        // not stop the others from saving.
                        tasks.Add(Task.Run(configPage.SaveAsync));
                    }
                }

                // Task.WhenAll rethrows only the first inner exception, not an AggregateException.
                // So a single ConfigurationWarningException lands in the warning catch below, and
                // any other failure lands in the general catch. The AggregateException handler
                // runs only if a page's SaveAsync itself throws one.
                await Task.WhenAll(tasks);
            }
            catch (AggregateException ex)
            {
                try
                {
                    // Handle marks warnings as handled and rethrows the rest as a new
                    // AggregateException, which the inner catch turns into the error toast. If
                    // even one non-warning failure is present, the error toast shows as well as
                    // the warning toasts.
                    ex.Flatten().Handle(e =>
                    {
                        if (e is ConfigurationWarningException warnEx)
                        {
                            Logger.LogWarning(ex, "A configuration warning was encountered while saving");
                            _ = ToastNotification.ShowWarning(warnEx.Message);
                            return true;
                        }

                        return false;
                    });
                }
                catch (Exception innerEx)
                {
                    Logger.LogError(innerEx, innerEx.Message);
                    await ToastNotification.ShowError(StringResources.Preferences_ErrorSavingSettings);
                }
            }
            catch (ConfigurationWarningException ex)
            {
                Logger.LogWarning(ex, "A configuration warning was encountered while saving");
                await ToastNotification.ShowWarning(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);
                await ToastNotification.ShowError(StringResources.Preferences_ErrorSavingSettings);
            }
            finally
            {
                // Done saving.
                await progressMessage.Hide();
            }
        }

        #endregion
    }
}
