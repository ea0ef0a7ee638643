/*
 * Backs the account menu screen. It lists the signed-in accounts and the active account's licence
 * assignments, and offers commands to add, switch, log out and delete accounts, pick or inspect a
 * licence, and start a trial. OnAppeared loads the accounts, checks trial eligibility and then
 * subscribes to account-manager events; OnDisappeared unsubscribes. SetUserAccounts rebuilds the
 * account list and calls UpdateLicenseAssignments, which splits the active account's licences into
 * AppLicenses and OtherLicenses by product and expiry. The flags ShowTrialInvitation,
 * ShowBasicFeaturesOnly and ShowLicenseList are computed on read, so every path that changes their
 * inputs raises their change notifications by hand.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using DorneBex.Licensing.Services.Interfaces;
using DorneBex.Licensing.Subscription;
using DorneBex.Licensing.Subscription.EventArgs;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Windows.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

/// <summary>
/// The generic argument is the message type that OnAppeared and OnDisappeared receive;
/// HideViewAsync hides the base class's Message.
/// </summary>
public class UserAccountMenuViewModel : ScreenViewModel<UserAccountMenuMessage>
{
    private readonly IProjectManager _projectManager;
    private readonly IAppSettings _appSettings;
    private readonly IViewNavigation _viewHost;
    private readonly IAccountManager _accountManager;
    private readonly ILicensingSettings _licensingSettings;
    private readonly ILogger _logger;
    /// <summary>
    /// Holds the last result of GetUserAccountsAsync and is replaced on each SetUserAccounts call.
    /// It decides LoginButtonText and feeds OtherAccounts.
    /// </summary>
    private IEnumerable<UserAccount> _userAccounts;
    /// <summary>
    /// Reads through to the account manager on every access and never raises PropertyChanged
    /// itself. Bindings only see a new active account when SetUserAccounts raises the notification
    /// for it.
    /// </summary>
    public UserAccount ActiveAccount => _accountManager.ActiveAccount;

    private LicenseAssignment _selectedLicense;
    private ObservableCollection<UserAccount> _otherAccounts;
    private bool _isOtherAccountsVisible;
    private string _loginButtonText;
    private AsyncRelayCommand _addAccountCommand;
    private AsyncRelayCommand _logoutActiveAccountCommand;
    private AsyncRelayCommand _closeCommand;
    private AsyncRelayCommand<UserAccount> _logoutAccountCommand;
    private AsyncRelayCommand<UserAccount> _setAsActiveCommand;
    private bool _showOtherAccounts;
    private AsyncRelayCommand _deleteAccountCommand;
    private ObservableCollection<LicenseAssignmentDisplayItem> _appLicenses;
    private AsyncRelayCommand _refreshLicensesCommand;
    private AsyncRelayCommand<LicenseAssignmentDisplayItem> _selectLicenseCommand;
    private AsyncRelayCommand<LicenseAssignmentDisplayItem> _showLicenseDetailsCommand;
    private bool _showExpiredLicenses;
    private bool _hasExpiredLicenses;
    private ICommand _showExpiredCommand;
    private ICommand _manageSubscriptionCommand;
    private AsyncRelayCommand _startTrialCommand;
    private readonly ITrialManager _trialManager;
    private readonly ILicenseManagerService _licenseManagerService;
    private readonly IAuthenticationService _authenticationService;
    private readonly IApplication _application;
    /// <summary>
    /// Same URL that ManageSubscriptionCommand opens.
    /// </summary>
    public string ManageSubscriptionUrl => _licensingSettings.LicensingApiUrl;

    public UserAccountMenuViewModel(IViewNavigation viewHost, 
        IAccountManager accountManager,
        ILicensingSettings licensingSettings,
        IProjectManager projectManager,
        IAppSettings appSettings,
        ITrialManager trialManager,
        ILicenseManagerService licenseManagerService,
        IAuthenticationService authenticationService,
        IApplication application,
        ILogger logger)
    {
        _accountManager = accountManager;
        _licensingSettings = licensingSettings;
        _projectManager = projectManager;
        _appSettings = appSettings;
        _viewHost = viewHost;
        _trialManager = trialManager;
        _licenseManagerService = licenseManagerService;
        _authenticationService = authenticationService;
        _application = application;
        _logger = logger;
        // Read once at construction, so later changes to the setting are not reflected here.
        ShowOtherAccounts = _appSettings.ShowExperimentalFeatures;
    }

    public LicenseAssignment SelectedLicense
    {
        get => _selectedLicense;
        set => SetProperty(ref _selectedLicense, value);
    }

    public bool IsOtherAccountsVisible
    {
        get => _isOtherAccountsVisible;
        set => SetProperty(ref _isOtherAccountsVisible, value);
    }

    public string LoginButtonText
    {
        get => _loginButtonText;
        set => SetProperty(ref _loginButtonText, value);
    }

    public ObservableCollection<UserAccount> OtherAccounts
    {
        get => _otherAccounts;
        set
        {
            // The value must not be null, because Any() is called on it before it is stored.
            // Visibility is updated first, so an empty collection hides the section.
            IsOtherAccountsVisible = value.Any();
            SetProperty(ref _otherAccounts, value);
        }
    }

    public bool ShowOtherAccounts
    {
        get => _showOtherAccounts;
        set => SetProperty(ref _showOtherAccounts, value);
    }
    
    public ObservableCollection<LicenseAssignmentDisplayItem> AppLicenses
    {
        get => _appLicenses;
        set
        {
            // Dependent notifications are raised only when the reference changes.
            // UpdateLicenseAssignments always passes a new collection, so each rebuild notifies
            // all five computed properties.
            if (SetProperty(ref _appLicenses, value))
            {
                OnPropertyChanged(nameof(HasAppLicenses));
                OnPropertyChanged(nameof(HasSelectedAppLicense));
                OnPropertyChanged(nameof(ShowTrialInvitation));
                OnPropertyChanged(nameof(ShowBasicFeaturesOnly));
                OnPropertyChanged(nameof(ShowLicenseList));
            }
        }
    }

    /// <summary>
    /// A null AppLicenses gives a null comparison, which reads as false.
    /// </summary>
    public bool HasAppLicenses => AppLicenses?.Count > 0;
    /// <summary>
    /// The == true turns a null result into false.
    /// </summary>
    public bool HasSelectedAppLicense => AppLicenses?.Any(la => la.IsSelected) == true;

    private bool IsNotIos => _application.Platform != ApplicationPlatform.Ios;

    /// <summary>
    /// True only off iOS, with an active account that is trial eligible and has no assignment for
    /// the primary product. A null LicenseAssignments counts as none because of the != true check.
    /// </summary>
    public bool ShowTrialInvitation =>
        IsNotIos && ActiveAccount != null && IsTrialEligible && ActiveAccount?.LicenseAssignments?.Any(la =>
            la.TargetProduct == _licensingSettings.PrimaryProduct) != true;

    /// <summary>
    /// Same conditions as ShowTrialInvitation but without eligibility. For an account without a
    /// primary licence: eligible gives the invitation, not eligible gives basic features.
    /// </summary>
    public bool ShowBasicFeaturesOnly =>  IsNotIos && ActiveAccount != null && ActiveAccount?.LicenseAssignments?.Any(la =>
        la.TargetProduct == _licensingSettings.PrimaryProduct) != true && !ShowTrialInvitation;

    /// <summary>
    /// The remaining case. On iOS, or when the account owns a primary licence, both flags above are
    /// false and the list is shown. With no active account the list is also shown.
    /// </summary>
    public bool ShowLicenseList => !ShowTrialInvitation && !ShowBasicFeaturesOnly;

    private bool _isTrialEligible;
    public bool IsTrialEligible
    {
        get => _isTrialEligible;
        // Only the view model sets this, through CheckTrialEligibilityAsync. A change also
        // re-notifies the three display flags that read it.
        private set
        {
            if (SetProperty(ref _isTrialEligible, value))
            {
                OnPropertyChanged(nameof(ShowTrialInvitation));
                OnPropertyChanged(nameof(ShowBasicFeaturesOnly));
                OnPropertyChanged(nameof(ShowLicenseList));
            }
        }
    }

    public bool HasExpiredLicenses
    {
        get => _hasExpiredLicenses;
        private set => SetProperty(ref _hasExpiredLicenses, value);
    }
    
    // For apps that have a primary application that the office or other apps can buy seats for
    // Shared Licensing model
    private ObservableCollection<LicenseAssignmentDisplayItem> _otherLicenses;
    /// <summary>
    /// A new reference also re-notifies HasOtherLicenses.
    /// </summary>
    public ObservableCollection<LicenseAssignmentDisplayItem> OtherLicenses
    {
        get => _otherLicenses;
        set
        {
            if (SetProperty(ref _otherLicenses, value))
            {
                OnPropertyChanged(nameof(HasOtherLicenses));
            }
        }
    }
    
    public bool HasOtherLicenses => OtherLicenses?.Count > 0;
    public bool ShowExpiredLicenses
    {
        get => _showExpiredLicenses;
        set
        {
            if (SetProperty(ref _showExpiredLicenses, value))
            {
                // Toggling rebuilds both licence lists at once, so expired assignments appear or
                // disappear without a refresh.
                UpdateLicenseAssignments();
            }
        }
    }

    /// <summary>
    /// Lazily created and reused, like the other commands; each call flips the expired-licence
    /// filter.
    /// </summary>
    public ICommand ShowExpiredCommand => _showExpiredCommand ??= new RelayCommand(() => ShowExpiredLicenses = !ShowExpiredLicenses);
    /// <summary>
    /// UseShellExecute is needed so a URL string is opened by the system's default handler rather
    /// than treated as an executable path.
    /// </summary>
    public ICommand ManageSubscriptionCommand =>
        _manageSubscriptionCommand ??=
            new RelayCommand(() => Process.Start(new ProcessStartInfo(_licensingSettings.LicensingApiUrl)
            { UseShellExecute = true }));
    public AsyncRelayCommand AddAccountCommand => _addAccountCommand ??= new AsyncRelayCommand(AddAccountAsync);
    public AsyncRelayCommand LogoutActiveAccountCommand => _logoutActiveAccountCommand ??= new AsyncRelayCommand(LogoutActiveAccountAsync);
    public AsyncRelayCommand DeleteAccountCommand => _deleteAccountCommand ??= new AsyncRelayCommand(DeleteActiveAccountAsync);
    public AsyncRelayCommand<UserAccount> LogoutAccountCommand => _logoutAccountCommand ??= new AsyncRelayCommand<UserAccount>(LogoutAccountAsync);
    public AsyncRelayCommand<UserAccount> SetAsActiveCommand => _setAsActiveCommand ??= new AsyncRelayCommand<UserAccount>(SetAsActive);
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(HideViewAsync);

    /// <summary>
    /// Enabled only while an active account exists, and overlapping runs are allowed. The
    /// CanExecute state is not re-evaluated by itself, hence the NotifyCanExecuteChanged calls on
    /// appearing and on account change.
    /// </summary>
    public AsyncRelayCommand RefreshLicensesCommand => _refreshLicensesCommand ??=
        new AsyncRelayCommand(RefreshLicensesAsync, () => ActiveAccount != null,
            AsyncRelayCommandOptions.AllowConcurrentExecutions);

    public AsyncRelayCommand StartTrialCommand => _startTrialCommand ??= new AsyncRelayCommand(StartTrialAsync);

    /// <summary>
    /// The licence list of the active account (the account card of the menu).
    /// </summary>
    public AsyncRelayCommand ShowLicenseAssignmentsCommand => field ??= new AsyncRelayCommand(
        () => _application.Ioc.Get<INotificationService>().ShowLicenseList(ActiveAccount?.UserAccountId), () => ActiveAccount != null);

    public AsyncRelayCommand<LicenseAssignmentDisplayItem> SelectLicenseCommand =>
        _selectLicenseCommand ??= new AsyncRelayCommand<LicenseAssignmentDisplayItem>(SelectLicenseAsync);

    public AsyncRelayCommand<LicenseAssignmentDisplayItem> ShowLicenseDetailsCommand =>
        _showLicenseDetailsCommand ??= new AsyncRelayCommand<LicenseAssignmentDisplayItem>(ShowLicenseDetailsAsync);

    #region ScreenViewModel Overrides

    /// <summary>
    /// Accounts load and eligibility is checked before the handlers are attached. Every OnAppeared
    /// must be matched by OnDisappeared, or the handlers would be attached twice and each event
    /// would reload twice.
    /// </summary>
    public override async Task OnAppeared(UserAccountMenuMessage message)
    {
        await SetUserAccounts();

        // Check trial eligibility when view appears
        await CheckTrialEligibilityAsync();

        await base.OnAppeared(message);

        _accountManager.ActiveAccountChanged += OnActiveAccountChanged;
        _accountManager.PrimaryLicenseManager.SelectedLicenseChanged += OnLicensesChanged;
        _accountManager.PrimaryLicenseManager.LicenseAssignmentsUpdated += OnLicensesChanged;

        // Can't refresh licenses until we are online
        // Not sure why, but this gets called before we return to online for registered user on the demo app.
        await _application.InvokeOnUIAsync(() => RefreshLicensesCommand.NotifyCanExecuteChanged());
    }

    /// <summary>
    /// Detaches exactly the three handlers attached in OnAppeared.
    /// </summary>
    public override Task OnDisappeared(UserAccountMenuMessage message)
    {
        _accountManager.ActiveAccountChanged -= OnActiveAccountChanged;
        _accountManager.PrimaryLicenseManager.SelectedLicenseChanged -= OnLicensesChanged;
        _accountManager.PrimaryLicenseManager.LicenseAssignmentsUpdated -= OnLicensesChanged;
        return base.OnDisappeared(message);
    }

    /// <summary>
    /// Serves both SelectedLicenseChanged and LicenseAssignmentsUpdated. As an async void handler,
    /// its exceptions cannot be awaited by the event raiser, so everything is caught and logged
    /// here.
    /// </summary>
    private async void OnLicensesChanged(object? sender, AsyncEventArgs e)
    {
        try
        {
            await e.HandleAsync(async () =>
            {
                await SetUserAccounts();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set user accounts after selected license changed");
        }
    }

    /// <summary>
    /// Unlike the licence handler, this one also re-checks trial eligibility for the new account.
    /// It then refreshes the refresh command's enabled state on the UI thread, after the wrapped
    /// work finishes.
    /// </summary>
    private async void OnActiveAccountChanged(object? sender, AsyncEventArgs e)
    {
        try
        {
            await e.HandleAsync(async () =>
            {
                await SetUserAccounts();
                await CheckTrialEligibilityAsync();
            });

            await _application.InvokeOnUIAsync(() => RefreshLicensesCommand.NotifyCanExecuteChanged());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set user accounts after active account changed");
        }
    }

    #endregion ScreenViewModel Overrides

    #region ICommands

    /// <summary>
    /// Catch order matters: a PlatformNotSupportedException is only logged, MSAL client exceptions
    /// count as a cancel and show a warning, and anything else shows an error toast.
    /// </summary>
    private async Task AddAccountAsync()
    {
        try
        {
            _logger.LogDebug("Adding bew user account");
            // Signing in another user adds that user's account.
            // False when offline: the account manager has already reported why.
            if (await _accountManager.AuthenticateUserAsync())
            {
                // Runs only when AuthenticateUserAsync reports success; a false result ends
                // silently.
                await ToastNotification.ShowSuccess(StringResources.UserAccount_AccountAddedMessage,
                    StringResources.AccountAddedTitle);
            }
        }
        catch (PlatformNotSupportedException)
        {
            // Should never get this exception since we hide the button on iOS
            _logger.LogError($"Browser based authentication not supported on {_application.Platform}");
        }
        catch (MsalClientException ex)
        {
            _logger.LogInformation(ex, "User canceled add account");
            await ToastNotification.ShowWarning(StringResources.UserAccount_AddAccountCanceled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, StringResources.UserAccount_AddAccountFailed);
            await ToastNotification.ShowError(StringResources.UserAccount_AddAccountFailed);
        }
    }
    
    /// <summary>
    /// Reads FullName and Email straight from ActiveAccount, so an active account must exist.
    /// Nothing is deleted until the user picks Continue; Cancel is a no-op.
    /// </summary>
    private async Task DeleteActiveAccountAsync()
    {
        var message =
            string.Format(StringResources.UserAccount_DeleteAccountMessage, ActiveAccount.FullName + " (" +
                                                                    ActiveAccount.Email + ")");
        await UserNotification.ShowWarning(
            message,
            StringResources.UserAccount_DeleteAccountTitle,
            NotificationAction.ForAction(async () =>
                {
                    // The progress message is hidden in finally, including when the project
                    // confirmation returns false early.
                    var msg = await ProgressMessage.ShowAsync();
                    try
                    {
                        if (!await ProjectClosureConfirmation().ConfigureAwait(false)) return;

                        _logger.LogInformation("Deleting current user account");
                        // Deletion uses the same call as logout; the returned logout level is not
                        // used on this path.
                        await _accountManager.LogoutActiveUserAsync();
                        await SetUserAccounts();
                    }
                    catch (MsalException ex)
                    {
                        // Any MSAL exception here is reported to the user as a cancelled deletion.
                        _logger.LogInformation(ex, "User canceled delete account");
                        await ToastNotification.ShowWarning(StringResources.UserAccount_DeleteAccountCanceled);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to delete account");
                        await ToastNotification.ShowError(StringResources.UserAccount_DeleteAccountFailed);
                    }
                    finally
                    {
                        await msg.Hide();
                    }
                }, StringResources.Continue,
                true), NotificationAction.NoOp(StringResources.Cancel));
    }

    /// <summary>
    /// The progress message is shown first and hidden in finally. A cancelled project confirmation
    /// therefore just ends the progress without logging out.
    /// </summary>
    private async Task LogoutActiveAccountAsync()
    {
        var msg = await ProgressMessage.ShowAsync();
        try
        {
            if (!await ProjectClosureConfirmation().ConfigureAwait(false)) return;

            _logger.LogInformation("Logging out of current user account");
            var level = await _accountManager.LogoutActiveUserAsync();
            await SetUserAccounts();
            // LocalOnly means the account was removed only on this device, and the user is told so
            // with a blocking notification.
            if (level is LogoutLevel.LocalOnly)
                await BlockingUserNotification.ShowSuccess(StringResources.UserAccount_AccountRemovedLocallyMessage,
                    StringResources.UserAccount_AccountRemovedLocallyTitle,
                    NotificationAction.NoOp(StringResources.Close));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to logout");
            await ToastNotification.ShowError(StringResources.UserAccount_LogoutFailed);
        }
        finally
        {
            await msg.Hide();
        }
    }

    /// <summary>
    /// Logs out the account passed from the view by its id, then reloads the lists. This path skips
    /// ProjectClosureConfirmation and the progress message.
    /// </summary>
    private async Task LogoutAccountAsync(UserAccount userAccount)
    {
        await _accountManager.LogoutUserAsync(userAccount.UserAccountId);
        await SetUserAccounts();
    }

    /// <summary>
    /// Confirmation comes before the progress message, so cancelling shows nothing.
    /// </summary>
    private async Task SetAsActive(UserAccount userAccount)
    {
        if (!await ProjectClosureConfirmation().ConfigureAwait(false)) return;

        var msg = await ProgressMessage.ShowAsync(StringResources.UserAccount_SwitchingAccounts);
        await _accountManager.SetActiveUserAccountAsync(userAccount.UserAccountId);
        await SetUserAccounts();

        // This reads from the passed userAccount, not from ActiveAccount after the switch. Only
        // Valid assignments that are close to expiring are counted.
        var soonToExpireLicenses = userAccount.LicenseAssignments.Where(la =>
                la.Status is LicenseAssignmentStatus.Valid)
            .Where(la => la.SubscriptionIsExpiring).ToList();
        // The progress message is hidden before any expiry warning appears.
        await msg.TryHide();

        // Example: one expiring licence picks the singular text; three pick the plural text,
        // formatted with 3.
        if (soonToExpireLicenses.Count > 0)
        {
            var message =
                soonToExpireLicenses.Count == 1
                    ? StringResources.UserAccount_LicensesExpiringSoon
                    : StringResources.UserAccount_LicensesExpiringSoonPlural;
            await ToastNotification.ShowWarning(
                string.Format(message, soonToExpireLicenses.Count));
        }
    }

    /// <summary>
    /// Returns false only when the user picks Cancel in the unsynced-changes dialog. With no open
    /// project it returns true at once. With an open project and nothing pending, it closes the
    /// project without asking.
    /// </summary>
    private async Task<bool> ProjectClosureConfirmation()
    {
        // Close project if open
        var storage = _projectManager.ActiveStorage;
        if (storage != null)
        {
            // Confirm if there are unsynced changes
            if (storage.SyncInProgress || storage.PendingPushOperations > 0)
            {
                var cancelled = false;
                // The call yields a task of a task; both are awaited so cancelled is read only
                // after the inner task completes. The close option is a no-op action, so choosing
                // it falls through to closing the project.
                await await BlockingUserNotification.ShowNormal(StringResources.UserAccount_OpenProjectMessage,
                    StringResources.UserAccount_OpenProjectTitle,
                    NotificationAction.NoOp(StringResources.UserAccount_CloseProject),
                    NotificationAction.ForAction(() => cancelled = true,
                        StringResources.Cancel, true));
                if (cancelled) return false;
            }

            // Navigates home first, then closes the project.
            await _viewHost.NavigateHome().ConfigureAwait(false);
            await _projectManager.CloseActiveProject(false).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Hides this screen's own message; nothing is saved or reloaded.
    /// </summary>
    private async Task HideViewAsync()
    {
        await this.Message.TryHide().ConfigureAwait(false);
    }

    #endregion ICommands

    /// <summary>
    /// Example: with no stored accounts the button reads Sign In, otherwise Add Account.
    /// OtherAccounts excludes the active account. The computed flags are re-notified by hand
    /// because they read from the account manager.
    /// </summary>
    private async Task SetUserAccounts()
    {
        _logger.LogDebug("Updating selectable user accounts");
        _userAccounts = await _accountManager.GetUserAccountsAsync();
        LoginButtonText = _userAccounts.Any()
                ? StringResources.UserAccount_AddAccount
                : StringResources.UserAccount_SignIn;
        OtherAccounts = new ObservableCollection<UserAccount>(_userAccounts.Where(ua => !ua.IsActive));
        OnPropertyChanged(nameof(ActiveAccount));
        OnPropertyChanged(nameof(ShowTrialInvitation));
        OnPropertyChanged(nameof(ShowBasicFeaturesOnly));
        OnPropertyChanged(nameof(ShowLicenseList));
        _logger.LogDebug($"Updated active account: {ActiveAccount?.UserAccountId}");
        UpdateLicenseAssignments();
    }
    
    /// <summary>
    /// HasExpiredLicenses scans every assignment of the primary and secondary products, whatever
    /// ShowExpiredLicenses says. This keeps the expired toggle meaningful while expired items are
    /// hidden.
    /// </summary>
    private void UpdateLicenseAssignments()
    {
        // Always use active subscriptions, only show expired when requested
        var allLicenses = ActiveAccount?.LicenseAssignments ?? [];

        // Check for expired licenses (ExpirationDate < Now)
        HasExpiredLicenses = allLicenses.Any(la =>
            (la.TargetProduct == _licensingSettings.PrimaryProduct ||
             _licensingSettings.SecondaryProducts.Contains(la.TargetProduct)) && la.SubscriptionIsExpired);

        // Deferred query, enumerated once per list below. App licences sort selected first and
        // then by latest expiration date.
        var filteredLicenses = ShowExpiredLicenses
            ? allLicenses
            : allLicenses.Where(la => !la.SubscriptionIsExpired);

        // App licenses: Primary product licenses
        AppLicenses = new ObservableCollection<LicenseAssignmentDisplayItem>(
            filteredLicenses
                .Where(la => la.TargetProduct == _licensingSettings.PrimaryProduct)
                .OrderByDescending(la => la.IsSelected)
                .ThenByDescending(la => la.ExpirationDate)
                .Select(la => new LicenseAssignmentDisplayItem(la)));

        // Secondary-product licences sort only by latest expiration date; selection does not
        // affect their order.
        OtherLicenses = new ObservableCollection<LicenseAssignmentDisplayItem>(
            filteredLicenses
                .Where(la => _licensingSettings.SecondaryProducts.Contains(la.TargetProduct))
                .OrderByDescending(la => la.ExpirationDate)
                .Select(la => new LicenseAssignmentDisplayItem(la)));
    }

    private async Task RefreshLicensesAsync()
    {
        // Guards the case where the account is gone by the time the command runs, since CanExecute
        // is only refreshed at certain points.
        if (ActiveAccount == null) return;

        var msg = await ProgressMessage.ShowAsync(StringResources.UserAccount_RefreshingLicenses);
        try
        {
            // Merges the fetched assignments into ActiveAccount, then rebuilds the lists from it.
            await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(ActiveAccount);
            UpdateLicenseAssignments();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh licenses");
            await ToastNotification.ShowError(StringResources.UserAccount_RefreshLicensesFailed);
        }
        finally
        {
            await msg.TryHide();
        }
    }

    /// <summary>
    /// A null item, or one whose subscription is expired, does nothing.
    /// </summary>
    private async Task SelectLicenseAsync(LicenseAssignmentDisplayItem? item)
    {
        var license = item?.LicenseAssignment;

        // Do not select an expired license
        if (license == null || license.SubscriptionIsExpired) return;

        await ActivateLicenseAsync(license);
    }

    /// <summary>
    /// Deselects every selected primary-product item before the new selection is stored. On an MSAL
    /// failure it offers Continue, which calls this method again with the same licence and its own
    /// progress message.
    /// </summary>
    private async Task ActivateLicenseAsync(LicenseAssignment license)
    {
        var msg = await ProgressMessage.ShowAsync();
        try
        {
            // Deselect all other licenses for this product
            AppLicenses.Where(la => la.IsSelected && la.TargetProduct == _licensingSettings.PrimaryProduct)
                .ForEach(la => la.LicenseAssignment.DeselectLicenseAssignment());

            // Set locally before the account manager records the selection.
            SelectedLicense = license;

            await _accountManager.SetSelectedLicenseAssignmentAsync(license.UserAccountId, license.LicenseAssignmentId);
        }
        catch (MsalException ex)
        {
            _logger.LogError(ex, "Failed to activate license");
            // Try again after authentication
            await UserNotification.ShowNormal(StringResources.UserAccount_RefreshLicensesFailed,
                StringResources.Error,
                NotificationAction.ForAction(async () => await ActivateLicenseAsync(license),
                    StringResources.Continue));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to activate license");
            await ToastNotification.ShowError(StringResources.UserAccount_RefreshLicensesFailed);
        }
        finally
        {
            await msg.TryHide();
        }
    }

    private async Task ShowLicenseDetailsAsync(LicenseAssignmentDisplayItem? item)
    {
        var license = item?.LicenseAssignment;
        if (license == null) return;

        // Passes the display item's TargetProduct along with the assignment.
        var message = new LicenseAssignmentDetailsMessage(license, item.TargetProduct);
        // Once the details message is hidden, the lists are rebuilt from ActiveAccount.
        message.AfterHidden(_ =>
        {
            // Refresh the license list after returning from details
            UpdateLicenseAssignments();
        });
        await message.Show();
    }

    /// <summary>
    /// Checks in this order: no active account or a primary licence already held means not
    /// eligible, with no network call. Otherwise it fetches licences, rechecks, gets a silent token
    /// and asks the server; a null coupon counts as not eligible. Any exception in that block sets
    /// eligible to true, which shows the invitation off iOS.
    /// </summary>
    private async Task CheckTrialEligibilityAsync()
    {
        if (ActiveAccount == null)
        {
            IsTrialEligible = false;
            return;
        }

        // Don't show trial invitation if user already has access to this product
        if (ActiveAccount.LicenseAssignments?.Any(la =>
                la.TargetProduct == _licensingSettings.PrimaryProduct) == true)
        {
            IsTrialEligible = false;
            return;
        }

        var msg = await ProgressMessage.ShowAsync();
        try
        {
            await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(ActiveAccount);
            UpdateLicenseAssignments();

            // Check license first
            if (ActiveAccount.LicenseAssignments?.Any(la =>
                    la.TargetProduct == _licensingSettings.PrimaryProduct) == true)
            {
                IsTrialEligible = false;
                return;
            }
            
            // Get auth token
            var authenticatedUser = await _authenticationService.GetTokenSilentAsync(ActiveAccount.UserAccountId);

            // Check server coupon
            var coupon =
                await _licenseManagerService.ValidateTrialEligibilityAsync(authenticatedUser.AccessToken,
                    _licensingSettings.PrimaryProduct);
            IsTrialEligible = coupon?.CouponValid ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check trial eligibility, defaulting to eligible");
            IsTrialEligible = true;
        }
        finally
        {
            await msg.Hide();
        }
    }

    /// <summary>
    /// Shows the trial activation message for the primary product; eligibility is not re-checked
    /// after it closes.
    /// </summary>
    private async Task StartTrialAsync()
    {
        var message = new TrialActivationMessage(_licensingSettings.PrimaryProduct);
        await message.Show();
    }
}
