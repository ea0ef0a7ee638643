using DorneBex.Licensing;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Model.Interfaces;
using Galsanex.Model;
using Galsanex.Subscription;
using DorneBex.WebApi.Shared.Models.Enums;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;

namespace Galsanex.Subscription;

/// <summary>
/// This class provides an implementation of INotificationService that uses the DorneBex.Mvvm
/// notification system.
/// </summary>
public class NotificationService : INotificationService
{
    private readonly IAccountManager _accountManager;
    private readonly ILicensingSettings _licensingSettings;

    public NotificationService(IAccountManager accountManager, ILicensingSettings licensingSettings)
    {
        _accountManager = accountManager ?? throw new ArgumentNullException(nameof(accountManager));
        _licensingSettings = licensingSettings ?? throw new ArgumentNullException(nameof(licensingSettings));
    }

    /// <inheritdoc/>
    public async Task ShowSuccessToast(string message)
    {
        await ToastNotification.ShowSuccess(message);
    }

    /// <inheritdoc/>
    public async Task ShowWarningToast(string message)
    {
        await ToastNotification.ShowWarning(message);
    }

    /// <inheritdoc/>
    public async Task ShowErrorToast(string message)
    {
        await ToastNotification.ShowError(message);
    }

    /// <inheritdoc/>
    public async Task<bool> ShowDeviceList(LicenseAssignment licenseAssignment)
    {
        // A single assignment is wrapped in a one-item list so both overloads share one flow.
        return await ShowDeviceList(new List<LicenseAssignment>() { licenseAssignment });
    }

    /// <inheritdoc/>
    public async Task<bool> ShowDeviceList(IReadOnlyList<LicenseAssignment> licenseAssignments)
    {
        // Hidden is subscribed before Show so an immediate hide is not missed. Continuations run
        // asynchronously so awaiting code does not run inside the Hidden event handler.
        var msg = new SelectDeviceMessage(licenseAssignments);
       
        // Create a task completion source that waits until the message is hidden.
        var tcs = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Subscribe
        msg.Hidden += (_, _) => tcs.TrySetResult();

        // Show the view
        await msg.Show();

        // Wait until the user hides the view.
        await tcs.Task; 

        // Wait until any deactivate confirmation is complete
        await msg.PendingConfirmation; 

        // This is read only after PendingConfirmation so a deactivation still being confirmed is
        // included.
        return msg.DeactivatedDevice;
    }

    /// <inheritdoc/>
    public async Task ShowDeviceList(string userAccountId, string licenseAssignmentId, Func<Task>? cancelAction = null)
    {
        var licenseAssignments = await _accountManager.GetLicenseAssignmentsByUserIdAsync(userAccountId);
        var licenseAssignment = licenseAssignments?.FirstOrDefault(la => la.LicenseAssignmentId == licenseAssignmentId)
            ?? throw new InvalidOperationException($"License assignment {licenseAssignmentId} was not found for the user account");

        // Closing the list without freeing a device counts as backing out.
        if (!await ShowDeviceList(licenseAssignment) && cancelAction != null)
            await cancelAction();
    }

    /// <inheritdoc/>
    public async Task ShowLicenseList(string userAccountId, Func<Task>? cancelAction = null)
    {
        // The license screen lists the active account's licenses of the primary product.
        var msg = new SelectLicenseMessage(_licensingSettings.PrimaryProduct);
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        msg.Hidden += (_, _) => tcs.TrySetResult();
        await msg.Show();
        await tcs.Task;

        if (msg.SelectedLicense == null && cancelAction != null)
            await cancelAction();
    }

    /// <inheritdoc/>
    public Task ShowTrialActivation(string userAccountId)
    {
        // The trial screen redeems the trial for the active account, which is the one given here.
        return ShowTrialActivation(_licensingSettings.PrimaryProduct);
    }

    /// <inheritdoc/>
    public async Task<IProgressNotification> ShowProgress(string? progressStatus = null, bool isBlocking = true)
    {
        var msg = await ProgressMessage.ShowAsync(progressStatus, useProgressDialog: isBlocking);
        // Callers get only UpdateStatus and Hide, not the message itself.
        var notification = new ProgressNotification(msg);
        return notification;
    }

    /// <summary>
    /// Wraps the ProgressMessage instance so that the IProgressNotification interface can be
    /// used instead of the ProgressMessage type.
    /// </summary>
    private class ProgressNotification : IProgressNotification
    {
        private ProgressMessage ProgressMessage { get; }

        public ProgressNotification(ProgressMessage progressMessage)
        {
            ProgressMessage = progressMessage;
        }

        public void UpdateStatus(string? status)
        {
            ProgressMessage.UpdateStatus(status);
        }

        public Task Hide()
        {
            return ProgressMessage.Hide();
        }
    }

    /// <inheritdoc/>
    public async Task ShowWarningAlert(string caption, string message)
    {
        await UserNotification.ShowWarning(message, caption, [
            NotificationAction.NoOp(StringResources.Close),
        ]);
    }

    /// <inheritdoc/>
    public async Task ShowSuccessAlert(string caption, string message)
    {
        await UserNotification.ShowSuccess(message, caption, [
            NotificationAction.NoOp(StringResources.OK),
        ]);
    }

    /// <inheritdoc/>
    public Task ShowWarningAlert(string caption, string message, string actionLabel, string actionLabel2,
        Func<Task> action1, Func<Task>? action2 = null)
    {
        return ShowWarningAlert(caption, message, actionLabel, actionLabel2, action1, action2, null);
    }

    /// <summary>
    /// Shows a message to the user with two buttons and an optional third pure dismissal button.
    /// </summary>
    public async Task ShowWarningAlert(
        string caption, string message,
        string actionLabel1, string actionLabel2,
        Func<Task>? action1, Func<Task>? action2 = null,
        string? noOpLabel = null)
    {
        // action1 is always the first button. Without action2, the second button only dismisses
        // and uses noOpLabel if given, otherwise actionLabel2. With action2, a third dismiss
        // button appears only when noOpLabel is given.
        var ctlActions = new List<NotificationAction>()
        {
            NotificationAction.ForAction(action1, actionLabel1),
        };

        if (action2 == null)
        {
            ctlActions.Add(NotificationAction.NoOp(noOpLabel ?? actionLabel2));
        }
        else
        {
            ctlActions.Add(NotificationAction.ForAction(action2, actionLabel2));
            if (noOpLabel != null)
            {
                ctlActions.Add(NotificationAction.NoOp(noOpLabel));
            }
        }

        await UserNotification.ShowWarning(message, caption, ctlActions.ToArray());
    }

    /// <inheritdoc/>
    public async Task ShowTrialActivation(TargetProduct targetProduct)
    {
        var inputMessage = new TrialActivationMessage(targetProduct);
        await inputMessage.Show();
    }

    /// <summary>
    /// This holds the one account menu this service has open, or null once it is hidden.
    /// </summary>
    private UserAccountMenuMessage? _activeAccountMenuMessage;

    /// <inheritdoc/>
    public async Task ShowUserAccountMenu()
    {
        // Disable if already showing or pending show
        if (_activeAccountMenuMessage != null &&
            (_activeAccountMenuMessage.IsShowing ||
             _activeAccountMenuMessage.IsShowRequested))
        {
            // A call while the menu is showing or about to show does nothing, so no second menu is
            // stacked.
            return;
        }

        // Create new
        _activeAccountMenuMessage = new UserAccountMenuMessage();

        // Cleanup on hide
        EventHandler<AsyncEventArgs> cleanup = null!;
        // The handler is declared first so it can unsubscribe itself. Clearing the field on hide
        // lets the next call create a fresh menu.
        cleanup = (s, e) =>
        {
            _activeAccountMenuMessage.Hidden -= cleanup;
            _activeAccountMenuMessage = null;
        };
        _activeAccountMenuMessage.Hidden += cleanup;

        // Show it
        await _activeAccountMenuMessage.Show();
    }
}
