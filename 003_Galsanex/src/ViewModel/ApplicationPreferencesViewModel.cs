/*
 * Runs a preferences screen as a stack of configuration pages, where the page on top is the one
 * shown. When the screen appears, the root page is pushed, and pages push and pop further pages
 * through IConfigurationsPageNavigator. Unsaved changes are tracked across every page in the
 * stack, so closing, cancelling or going back while changes exist opens a save / don't save /
 * cancel prompt instead of leaving. Saving runs the save of each changed page at the same time and
 * reports warnings and errors through toasts. The screen closes only after a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Devices.Configurations;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Configuration;

namespace Galsanex.ViewModel
{
    public class ApplicationPreferencesViewModel : ScreenViewModel<ApplicationPreferencesMessage>, IConfigurationsPageNavigator
    {
        /// <summary>
        /// The bottom entry is the root page, and a count above one means a sub-page is showing.
        /// HasChanges checks every entry here, not only the top one.
        /// </summary>
        private readonly Stack<ConfigurationsPageViewModel> _configurationGroupsStack = new();
        /// <summary>
        /// Created on the first OnAppeared and kept afterwards, so later appearances reuse the same
        /// root page.
        /// </summary>
        private ApplicationPreferencesConfigurationsPage? _rootConfigurations;

        public ApplicationPreferencesViewModel(
            ILogger logger,
            IApplication application,
            IAppSettings appSettings,
            IAnalytics analytics,
            ILocations locations)
            : base(logger)
        {
            Analytics = analytics;
            // Only application and appSettings are null-checked; analytics and locations are
            // stored as given.
            Application = application ?? throw new ArgumentNullException(nameof(application));
            AppSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            Locations = locations;
        }

        private AsyncRelayCommand? _cancelCommand;

        /// <summary>
        /// Closes, unless there are unsaved changes
        /// </summary>
        public AsyncRelayCommand CancelCommand => _cancelCommand ??= new AsyncRelayCommand(Close);

        /// <summary>
        /// Explicit implementations that give pages this screen's Message and Logger, so they can
        /// drive navigation and log through it.
        /// </summary>
        IScreenChangeMessage IConfigurationsPageNavigator.Message => Message;

        ILogger IConfigurationsPageNavigator.Logger => Logger;

        /// <summary>
        /// Same decision as CloseAsync: prompt when any stacked page has changes, otherwise hide
        /// the screen.
        /// </summary>
        private Task Close()
        {
            if (HasChanges)
            {
                return ShowDirtyNotification();
            }
            return Message.TryHide();
        }

        private AsyncRelayCommand? _goBackCommand;
        /// <summary>
        /// Enabled only while a sub-page is above the root page. PushConfigurationPage re-evaluates
        /// this after every push.
        /// </summary>
        public AsyncRelayCommand BackCommand => _goBackCommand ??= new AsyncRelayCommand(GoBack, CanGoBack);
        public bool IsBackVisible => _configurationGroupsStack.Count > 1;
        /// <summary>
        /// True if any page in the stack reports changes. For example, an unchanged root page under
        /// a changed sub-page still gives true.
        /// </summary>
        public bool HasChanges => _configurationGroupsStack.Any(item => item.HasChanges);
        public int StackCount => _configurationGroupsStack.Count;
        public ConfigurationsPageViewModel? CurrentConfigurationsPage => _configurationGroupsStack.Count > 0 ? _configurationGroupsStack.Peek() : null;

        /// <summary>
        /// Runs on the UI thread because it raises change notifications and command-state updates
        /// that the bound view reacts to.
        /// </summary>
        public async Task PushConfigurationPage(ConfigurationsPageViewModel configurationsPage)
        {
            await Application.InvokeOnUIAsync(() =>
            {
                _configurationGroupsStack.Push(configurationsPage);
                OnPropertyChanged(nameof(CurrentConfigurationsPage));
                OnPropertyChanged(nameof(IsBackVisible));
                BackCommand.InvalidateCanExecute();
            });
        }

        /// <summary>
        /// Pops without checking for changes and returns the removed page. The stack must not be
        /// empty, because Stack.Pop throws InvalidOperationException when it is.
        /// </summary>
        public async Task<ConfigurationsPageViewModel?> PopConfigurationPage()
        {
            return await ConfirmBack();
        }

        /// <summary>
        /// Pages call this when their edits change, so bindings to HasChanges and the Save button's
        /// enabled state refresh.
        /// </summary>
        public void InvalidateHasChanges()
        {
            OnPropertyChanged(nameof(HasChanges));
            SaveCommand.InvalidateCanExecute();
        }

        public IAnalytics Analytics { get; }
        public IApplication Application { get; }
        public IAppSettings AppSettings { get; }
        public ILocations Locations { get; }

        private AsyncRelayCommand? _okCommand;
        /// <summary>
        /// Save is enabled only while some stacked page has changes.
        /// </summary>
        public AsyncRelayCommand SaveCommand => _okCommand ??= new AsyncRelayCommand(SaveAndClose, () => HasChanges);

        /// <summary>
        /// After a successful save, CloseAsync checks HasChanges again, so the screen hides only if
        /// no page still reports changes. A failed save leaves the screen open.
        /// </summary>
        private async Task SaveAndClose()
        {
            var success = await SaveAsync();
            if (success)
            {
                await CloseAsync();
            }
        }

        public override async Task OnAppeared(ApplicationPreferencesMessage message)
        {
            await base.OnAppeared(message);

            // The progress indicator is hidden in the finally block, whether loading succeeds or
            // throws.
            ProgressMessage progressMessage = await ProgressMessage.ShowAsync();

            try
            {
                _rootConfigurations ??= new ApplicationPreferencesConfigurationsPage(this, AppSettings);
                // The root page is pushed only onto an empty stack, so appearing again while pages
                // are still stacked keeps the user's current position.
                if (_configurationGroupsStack.Count == 0)
                {
                    await PushConfigurationPage(_rootConfigurations);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, ex.Message);

                await ToastNotification.ShowError(string.Format(StringResources.Preferences_ErrorLoadingSettings, ex.Message));

                // The exception is rethrown after being logged and shown, so the caller still sees
                // the failure.
                throw;
            }
            finally
            {
                await progressMessage.Hide();
            }
        }

        public override async Task OnNavigateBack(BackNavigationArgs args)
        {
            // Unlike Close, this checks only the top page for changes. The null-forgiving operator
            // assumes the stack holds at least one page. On WinDesktop with no changes, args stays
            // unhandled and only the base handling applies. The base method is called in every
            // case, even after args has been marked handled.
            if (CurrentConfigurationsPage!.HasChanges)
            {
                args.Handled = true;
                await ShowDirtyNotification();
            }
            else if (Application.Platform != ApplicationPlatform.WinDesktop && IsBackVisible)
            {
                args.Handled = true;
                await GoBack();
            }
            else if (Application.Platform != ApplicationPlatform.WinDesktop && !IsBackVisible)
            {
                args.Handled = true;
                await CloseAsync()
                    .ConfigureAwait(false);
            }

            await base.OnNavigateBack(args);
        }

        /// <summary>
        /// The Save action saves every changed page and, only if that succeeds, goes back one page
        /// or hides the screen when the root page is showing. Don't Save reverts changes and then
        /// navigates the same way. Cancel does nothing.
        /// </summary>
        private async Task ShowDirtyNotification()
        {
            await UserNotification.ShowWarning(
                             StringResources.Preferences_SaveChangesPrompt,
                             StringResources.Preferences_UnsavedChanges,
                             NotificationAction.ForAction(
                                 async () =>
                                 {
                                     bool result = await SaveAsync()
                                         .ConfigureAwait(false);

                                     if (result)
                                     {
                                         if (IsBackVisible)
                                         {
                                             await GoBack();
                                         }
                                         else
                                         {
                                             await Message.TryHide();
                                         }
                                     }
                                 },
                                 StringResources.Save),
                             NotificationAction.ForAction(
                                 async () =>
                                 {
                                     // Reverts only the page on top of the stack; changes on pages
                                     // below it stay.
                                     await UndoAsync();

                                     if (IsBackVisible)
                                     {
                                         await GoBack();
                                     }
                                     else
                                     {
                                         await Message.TryHide()
                                             .ConfigureAwait(false);
                                     }
                                 },
                                 StringResources.DontSave),
                             NotificationAction.NoOp(StringResources.Cancel));

        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes each configuration on each stacked page and then the page itself. Pages
                // already popped are no longer in the stack, so they are not disposed here.
                foreach (ConfigurationsPageViewModel configurationsPage in _configurationGroupsStack)
                {
                    configurationsPage.Configurations.ForEach(x => x.Dispose());
                    configurationsPage.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private bool CanGoBack() => IsBackVisible;
        private async Task GoBack()
        {
            // When the top page has changes, the prompt's own actions perform the navigation back,
            // so ConfirmBack is not called here.
            if (CurrentConfigurationsPage!.HasChanges)
            {
                await ShowDirtyNotification();
            }
            else
            {
                await ConfirmBack();
            }
        }

        private async Task<ConfigurationsPageViewModel?> ConfirmBack()
        {
            // The page is popped and the change notifications are raised before any callbacks run,
            // so bindings already point at the new top page while the callbacks execute.
            var lastConfigurationGroupStackItem = _configurationGroupsStack.Pop();
            OnPropertyChanged(nameof(CurrentConfigurationsPage));
            OnPropertyChanged(nameof(IsBackVisible));

            // Only configurations of type ConfigurationViewModel get PopConfigurationCallback;
            // other configuration types are skipped.
            await lastConfigurationGroupStackItem.Configurations
                .OfType<ConfigurationViewModel>()
                .ForEachAsync(async x => await x.PopConfigurationCallback());

            return lastConfigurationGroupStackItem;
        }

        /// <summary>
        /// Checks changes across the whole stack, not only the top page, before hiding the screen.
        /// </summary>
        private async Task CloseAsync()
        {
            if (HasChanges)
            {
                await ShowDirtyNotification()
                    .ConfigureAwait(false);
            }
            else
            {
                await Message.TryHide();
            }
        }

        private async Task UndoAsync()
        {
            if (CurrentConfigurationsPage != null)
            {
                await CurrentConfigurationsPage.UndoAsync();
            }
        }

        /// <summary>
        /// Returns true only if every page save finishes without throwing. Every catch branch
        /// leaves result false, which keeps the screen open.
        /// </summary>
        private async Task<bool> SaveAsync()
        {
            ProgressMessage progressMessage = await ProgressMessage.ShowAsync();

            bool result = false;

            try
            {
                List<Task> saveTasks = new List<Task>();

                foreach (ConfigurationsPageViewModel configurationsPage in _configurationGroupsStack)
                {
                    if (configurationsPage.HasChanges)
                    {
                        // Each changed page's SaveAsync runs on the thread pool, so saves for
                        // different pages can run at the same time.
                        saveTasks.Add(Task.Run(configurationsPage.SaveAsync));
                    }
                }

                // Awaiting Task.WhenAll rethrows only the first fault, not an AggregateException.
                // A warning from one page therefore lands in the ConfigurationWarningException
                // catch below. The AggregateException catch is reached only when the first fault
                // is itself an AggregateException.
                await Task.WhenAll(saveTasks);

                result = true;
            }
            catch (AggregateException ex)
            {
                try
                {
                    // Inner warnings are logged and shown as toasts. Any other inner exception
                    // makes Handle throw a new AggregateException, which the next catch reports as
                    // a generic save error.
                    ex.Flatten().Handle(e =>
                    {
                        if (e is ConfigurationWarningException configurationWarningException)
                        {
                            Logger.LogWarning(ex, "A configuration warning was encountered while saving");

                            ToastNotification.ShowWarning(configurationWarningException.Message);
                            
                            return true;
                        }
                        
                        return false;
                    });
                }
                catch (Exception unhandledException)
                {
                    Logger.LogError(unhandledException, unhandledException.Message);

                    await ToastNotification.ShowError(StringResources.Preferences_ErrorSavingSettings);
                }
            }
            catch (ConfigurationWarningException ex)
            {
                // A warning counts as a failed save, so the caller does not navigate or close.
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
                // Runs on every path, including after errors have been shown.
                await progressMessage.Hide();
            }

            return result;
        }
    }
}
