/*
 * Shows one license assignment that arrives through a screen message and lets the user activate or
 * deactivate it. OnAppeared stores the assignment. The property setter then refreshes the status
 * text and re-evaluates both commands' CanExecute. Activation and deactivation look up the
 * per-product manager by the message's target product and show a progress message. Failures are
 * logged and shown as a warning toast instead of being rethrown. Each path ends by hiding the view
 * and refreshing the active account, so OnAppeared must run before any command, because Message
 * and LicenseAssignment are dereferenced with `!`.
 */
using DorneBex.Licensing.Model; using Galsanex.Model;
using DorneBex.Licensing.Model.Interfaces;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class LicenseAssignmentDetailsViewModel : ScreenViewModel<LicenseAssignmentDetailsMessage>
{
    private readonly IAccountManager _accountManager;
    private readonly ILicensingSettings _licensingSettings;
    private LicenseAssignment? _licenseAssignment;
    private AsyncRelayCommand? _deactivateLicenseCommand;
    private AsyncRelayCommand? _activateLicenseCommand;
    private AsyncRelayCommand? _closeCommand;

    public LicenseAssignmentDetailsViewModel(IAccountManager accountManager, ILicensingSettings licensingSettings)
    {
        _accountManager = accountManager;
        _licensingSettings = licensingSettings;
    }

    /// <summary>
    /// This is computed from Message and raises no change of its own, so OnAppeared raises it
    /// explicitly after a new message arrives.
    /// </summary>
    public bool IsPrimaryProduct => Message?.TargetProduct == _licensingSettings.PrimaryProduct;

    public LicenseAssignment? LicenseAssignment
    {
        get => _licenseAssignment;
        set
        {
            // The change notification and command invalidation below run on every assignment, even
            // when SetProperty finds the value unchanged, so the buttons always track the current
            // assignment.
            SetProperty(ref _licenseAssignment, value);
            OnPropertyChanged(nameof(StatusText));
            DeactivateLicenseCommand.InvalidateCanExecute();
            ActivateLicenseCommand.InvalidateCanExecute();
        }
    }

    /// <summary>
    /// Null while no assignment is loaded; otherwise it uses the same formatting as list items, so
    /// both screens show identical text.
    /// </summary>
    public string? StatusText => LicenseAssignment is null ? null : LicenseAssignmentDisplayItem.FormatStatus(LicenseAssignment);

    /// <summary>
    /// The command is created lazily on first access and bound to CanDeactivateLicense; the
    /// LicenseAssignment setter invalidates it.
    /// </summary>
    public AsyncRelayCommand DeactivateLicenseCommand => _deactivateLicenseCommand ??= new AsyncRelayCommand(DeactivateLicenseAsync, CanDeactivateLicense);

    public AsyncRelayCommand ActivateLicenseCommand => _activateLicenseCommand ??= new AsyncRelayCommand(ActivateLicenseAsync, CanActivateLicense);

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(CloseViewAsync);

    public override async Task OnAppeared(LicenseAssignmentDetailsMessage message)
    {
        LicenseAssignment = message.LicenseAssignment;
        OnPropertyChanged(nameof(IsPrimaryProduct));
        await base.OnAppeared(message).ConfigureAwait(false);
    }

    private async Task DeactivateLicenseAsync()
    {
        var progressMessage = await ProgressMessage.ShowAsync(StringResources.LicenseAssignment_DeactivatingLicense);
        try
        {
            try
            {
                await progressMessage.Show();
                // The manager is chosen by the message's target product, not the assignment's own
                // product.
                await _accountManager.LicenseAssignmentManagers[Message!.TargetProduct].DeactivateLicenseAsync(LicenseAssignment!);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to deactivate license");
                await ToastNotification.ShowWarning(StringResources.LicenseAssignment_FailedToDeactivateLicense);
            }
        }
        finally
        {
            // Runs after success or failure, so the progress message is always removed and the
            // screen always closes.
            await progressMessage.Hide();
            await CloseViewAsync();
        }
    }

    /// <summary>
    /// Deactivation requires an issued token; an assignment without one cannot be deactivated.
    /// </summary>
    private bool CanDeactivateLicense() => LicenseAssignment?.LicenseToken is not null;

    private async Task ActivateLicenseAsync()
    {
        // The assignment and product are captured before any await, so the core call works on the
        // values present when the command started.
        var license = LicenseAssignment!;
        var targetProduct = Message!.TargetProduct;

        try
        {
            await ActivateLicenseCoreAsync(license, targetProduct);
        }
        finally
        {
            await CloseViewAsync();
        }
    }

    /// <summary>
    /// This is kept apart from closing, so the caller's finally closes the view whether activation
    /// succeeded, failed or threw.
    /// </summary>
    private async Task ActivateLicenseCoreAsync(LicenseAssignment license, TargetProduct targetProduct)
    {
        var progressMessage = await ProgressMessage.ShowAsync(StringResources.LicenseAssignment_ActivatingLicense);
        try
        {
            try
            {
                await progressMessage.Show();
                await _accountManager.LicenseAssignmentManagers[targetProduct]
                    .ActivateLicenseAsync(license);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to activate license");
                await ToastNotification.ShowWarning(StringResources.LicenseAssignment_FailedToActivateLicense);
            }
        }
        finally
        {
            await progressMessage.Hide();
        }
    }

    /// <summary>
    /// Activation is offered only for an assignment that is not already selected and whose
    /// subscription has not expired.
    /// </summary>
    private bool CanActivateLicense()
    {
        return LicenseAssignment is not null
            && !LicenseAssignment.IsSelected
            && !LicenseAssignment.SubscriptionIsExpired;
    }

    private async Task CloseViewAsync()
    {
        // The view is hidden before the account refresh, so the screen closes without waiting on
        // the network.
        await HideViewAsync();

        // The refresh runs only when an assignment was shown, so other screens pick up the changed
        // license state; its result is discarded.
        if (LicenseAssignment is not null)
        {
            _ = await _accountManager.RefreshActiveUserAccount();
        }
    }

    private async Task HideViewAsync() => await Message!.TryHide().ConfigureAwait(false);
}
