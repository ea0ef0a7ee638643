/*
 * Drives a screen that lists the active account's license assignments for one target product, lets
 * the user pick one that has not expired, and activates it. When the screen appears, it sets the
 * title and runs RefreshLicenseAssignmentsAsync. That method first shows the account's cached
 * assignments, then fetches and merges fresh ones through the product's license assignment
 * manager, and finally rebuilds the option list with SetLicenseAssignments. Choosing an option
 * updates SelectedLicense and the options' IsSelected flags, and these decide whether
 * ConfirmCommand is enabled and whether the trial button shows. Confirming, showing details and
 * starting a trial all hide this message; the last two then show another message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using DorneBex.Licensing.Model; using Galsanex.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

public class SelectLicenseViewModel(IAccountManager accountManager, ILogger<SelectLicenseViewModel> logger) :
    ScreenViewModel<SelectLicenseMessage>
{
    private readonly IAccountManager accountManager = accountManager;
    private readonly ILogger<SelectLicenseViewModel> logger = logger;
    /// <summary>
    /// The assignment already active when the list was last built: selected, not expired and
    /// holding a license token. ConfirmCommand stays disabled while the user's choice has the same
    /// id.
    /// </summary>
    private LicenseAssignment? _currentlySelectedLicense;
    /// <summary>
    /// Set only after the first refresh in OnAppeared has finished, so the trial button cannot
    /// appear while the first load is still running and the list is empty.
    /// </summary>
    private bool _licenseRefreshAttempted;
    private LicenseAssignment? selectedLicense;
    private ObservableCollection<LicenseAssignmentOption>? availableLicenseAssignments;
    private AsyncRelayCommand? closeCommand;
    private AsyncRelayCommand? chooseCommand;
    private ICommand? selectCommand;
    private AsyncRelayCommand<LicenseAssignmentOption>? showMoreInformationCommand;
    private AsyncRelayCommand? refreshCommand;
    private AsyncRelayCommand? trialActivationCommand;
    private bool isSelectedLicenseVisible;
    private string? titleText;

    public LicenseAssignment? SelectedLicense
    {
        get => selectedLicense;
        set
        {
            // SetProperty returns true only on an actual change, and only then is ShowTrialButton
            // re-raised. The lines after this block run on every assignment, changed or not.
            if (SetProperty(ref selectedLicense, value))
            {
                OnPropertyChanged(nameof(ShowTrialButton));
            }
            // Makes the view re-query CanConfirmLicense, which compares the new choice with
            // _currentlySelectedLicense.
            ConfirmCommand.InvalidateCanExecute();
            IsSelectedLicenseVisible = value != null;
        }
    }

    public bool IsSelectedLicenseVisible
    {
        get => isSelectedLicenseVisible;
        set => SetProperty(ref isSelectedLicenseVisible, value);
    }

    public ObservableCollection<LicenseAssignmentOption>? AvailableLicenseAssignments
    {
        get => availableLicenseAssignments;
        set
        {
            if (SetProperty(ref availableLicenseAssignments, value))
            {
                OnPropertyChanged(nameof(HasAvailableLicenses));
                OnPropertyChanged(nameof(ShowTrialButton));
            }
        }
    }

    public string? TitleText
    {
        get => titleText;
        set => SetProperty(ref titleText, value);
    }

    public AsyncRelayCommand CloseCommand =>
        closeCommand ??= new AsyncRelayCommand(() => Message.TryHide());

    public AsyncRelayCommand ConfirmCommand => chooseCommand ??= new AsyncRelayCommand(ConfirmLicense, CanConfirmLicense);

    /// <summary>
    /// Null options and options whose subscription has expired fail CanSelectLicense, so the view
    /// cannot select them.
    /// </summary>
    public ICommand SelectCommand => selectCommand ??= new RelayCommand<LicenseAssignmentOption>(
        (x) => SelectLicense(x!),
        (x) => CanSelectLicense(x));
    
    public AsyncRelayCommand<LicenseAssignmentOption> ShowMoreInformationCommand => showMoreInformationCommand ??= new AsyncRelayCommand<LicenseAssignmentOption>(ShowMoreInformationAsync);

    public AsyncRelayCommand RefreshCommand => refreshCommand ??= new AsyncRelayCommand(RefreshLicenseAssignmentsAsync);

    public AsyncRelayCommand TrialActivationCommand => trialActivationCommand ??= new AsyncRelayCommand(ShowTrialActivationAsync);

    /// <summary>
    /// With a null collection, null &gt; 0 is false, so this reads false.
    /// </summary>
    public bool HasAvailableLicenses => AvailableLicenseAssignments?.Count > 0;

    /// <summary>
    /// The check != true treats a null list and an empty list alike. The button shows only after a
    /// refresh attempt that left nothing to choose and nothing selected.
    /// </summary>
    public bool ShowTrialButton => _licenseRefreshAttempted && AvailableLicenseAssignments?.Any() != true && SelectedLicense == null;

    public override async Task OnAppeared(SelectLicenseMessage message)
    {
        TitleText = $"Select a {Message.TargetProduct} License";
        await RefreshLicenseAssignmentsAsync();
        // The flag has no change notification of its own, so ShowTrialButton is raised by hand
        // once the base handler has run.
        _licenseRefreshAttempted = true;
        await base.OnAppeared(message);
        OnPropertyChanged(nameof(ShowTrialButton));
    }

    private void SelectLicense(LicenseAssignmentOption item)
    {
        // Finds the option for the previous selection by == on its assignment and clears its flag,
        // so at most one option is marked at a time.
        var selected = AvailableLicenseAssignments?.FirstOrDefault(x => x.LicenseAssignment == SelectedLicense);
        if (selected != null)
        {
            selected.IsSelected = false;
        }
        SelectedLicense = item.LicenseAssignment;
        item.IsSelected = true;
    }

    private bool CanSelectLicense(LicenseAssignmentOption? item)
    {
        return item != null && !item.LicenseAssignment.SubscriptionIsExpired;
    }

    private async Task RefreshLicenseAssignmentsAsync()
    {
        ProgressMessage? progress = null;
        // Captured before any await, so that after the fetch the code can tell whether a different
        // account became active in the meantime.
        var userAccount = accountManager.ActiveAccount;
        if (userAccount == null)
        {
            Logger.LogWarning("Cannot refresh license assignments without user account");
            return;
        }

        var licenseAssignmentManager = accountManager.LicenseAssignmentManagers[Message.TargetProduct];
        try
        {
            try
            {
                progress = await ProgressMessage.ShowAsync("Loading Licenses");
                // If there is, for whatever reason, no license assignments for the target product, still attempt to fetch and
                // update
                if (accountManager.ActiveAccount?.UserAccountId == userAccount.UserAccountId)
                {
                    // Shows the cached assignments at once, before the network fetch, so the list
                    // is not blank while loading.
                    if (accountManager.ActiveAccount?.LicenseAssignments != null)
                    {
                        SetLicenseAssignments(
                            accountManager.ActiveAccount.LicenseAssignments.Where(x => x.TargetProduct == Message.TargetProduct).ToList());
                    }
                }

                // Fetch and merge run alongside a 250 ms delay; WhenAll waits for both, and a
                // fault in the fetch surfaces here and goes to the catch below.
                var getLasTask =
                    licenseAssignmentManager.FetchAndMergeLicenseAssignmentsAsync(userAccount);
                // Ensure the progress message is shown for at least a short time
                // Avoids a situation where it flashes on screen meaninglessly for a split second
                await Task.WhenAll(getLasTask, Task.Delay(250));
                var activeAccount = accountManager.ActiveAccount;
                // A changed account id means another sign-in happened during the fetch; the user
                // is warned, and the finally block lists the new account's assignments.
                if (activeAccount?.UserAccountId != userAccount.UserAccountId)
                {
                    await ToastNotification.ShowWarning($"Alternate sign in detected. Switching active account to {activeAccount.Email}");
                }
            }
            catch (Exception e)
            {
                // The failure is reported and logged, not rethrown, so the finally block still
                // rebuilds the list from whatever the active account holds.
                await ToastNotification.ShowError("Failed to refresh licenses. Ensure you are connected to the internet and try again");
                logger.LogError(e, "Failed to refresh license assignments");
            }
        }
        finally
        {
            // Await this on the main thread
            SetLicenseAssignments(
                accountManager.ActiveAccount.LicenseAssignments
                    .Where(x => x.TargetProduct == Message.TargetProduct).ToList());
            await progress.TryHide();
        }
    }

    private async Task ConfirmLicense()
    {
        var progress = await ProgressMessage.ShowAsync("Activating license");
        var la = SelectedLicense;
        // Stored on the message before activation, so the caller sees the choice even if
        // activation fails.
        Message.SelectedLicense = la;
        try
        {
            var lam = accountManager.LicenseAssignmentManagers[la.TargetProduct];
            var licenseToken = await lam.AcquireAndActivateLicense(la);
            // A license that is still valid but expiring is activated and also raises a warning
            // with its expiration date.
            if (la.SubscriptionIsExpiring) 
                await ToastNotification.ShowWarning(SelectedLicense.LicenseName + " is expiring on " + la.ExpirationDate.ToShortDateString());
        }
        catch (DeviceLimitReachedException)
        {
            // A reached device limit is only logged; unlike other failures, it shows no toast.
            logger.LogWarning("Device limit reached");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to activate license");
            await ToastNotification.ShowWarning("Failed to activate license");
        }
        // Reached after success and after either handled failure, so the progress message always
        // closes and the screen always hides.
        await progress.Hide();
        await HideMessageAsync();
    }

    private bool CanConfirmLicense()
    {
        // Compares ids, not references. Example: current 5 and selected 5 gives false (disabled);
        // current 5 and selected 7 gives true; both null gives false.
        return _currentlySelectedLicense?.LicenseAssignmentId !=
               SelectedLicense?.LicenseAssignmentId;
    }

    private async Task ShowMoreInformationAsync(LicenseAssignmentOption item)
    {
        // The details message is built while this message is still available and is shown only
        // after this one is hidden.
        var msg = new LicenseAssignmentDetailsMessage(item.LicenseAssignment, Message.TargetProduct);
        await HideMessageAsync();
        await msg.Show();
    }

    private async Task ShowTrialActivationAsync()
    {
        // Read into a local before the message is hidden, then used to build the trial message.
        var targetProduct = Message.TargetProduct;
        await HideMessageAsync();
        var msg = new TrialActivationMessage(targetProduct);
        await msg.Show();
    }

    private async Task HideMessageAsync()
    {
        // ConfigureAwait(false) lets whatever follows this await in the callers resume off the
        // captured context.
        await Message.TryHide().ConfigureAwait(false);
    }

    private void SetLicenseAssignments(IReadOnlyList<LicenseAssignment> licenseAssignments)
    {
        // Picks the first assignment that is selected, not expired and holding a token. For
        // example, a selected but expired assignment is skipped, and if none qualify the result is
        // null.
        _currentlySelectedLicense = licenseAssignments.FirstOrDefault(
            la => la.IsSelected && !la.SubscriptionIsExpired && la.LicenseToken != null);

        // Resets the user's choice to the active license, which leaves ConfirmCommand disabled
        // until a different license is picked.
        SelectedLicense = _currentlySelectedLicense;
        
        // A new collection is built on each call, ordered by latest expiration first, with each
        // option's IsSelected copied from its assignment.
        AvailableLicenseAssignments =
            new ObservableCollection<LicenseAssignmentOption>(
                licenseAssignments.OrderByDescending(x => x.ExpirationDate)
                    .Select(x => new LicenseAssignmentOption(x)
                    {
                        IsSelected = x.IsSelected
                    }));
    }
}
