/*
 * Trial activation screen: it shows the signed-in account's name and email, lets the user start a
 * trial once the terms are accepted, and closes its own screen through the message. Redeeming runs
 * through the account manager. Only a successful start closes the screen; a missing account, a
 * false result or an exception leaves it open.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Licensing.Subscription;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi.Shared.Models.Enums;
using Galsanex.Properties;
using Microsoft.Extensions.Logging;
using Mvvm.Core.Notification;

namespace Galsanex.ViewModel;

public partial class TrialActivationViewModel : ScreenViewModel<TrialActivationMessage>
{
    public TrialActivationViewModel(
        ITrialManager trialManager,
        IAccountManager accountManager)
    {
        _trialManager = trialManager;
        _accountManager = accountManager;
    }

    private readonly ITrialManager _trialManager;
    private readonly IAccountManager _accountManager;

    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand? _redeemTrial;

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(CloseAsync);
    /// <summary>
    /// Stays disabled until AcceptedTerms is true.
    /// </summary>
    public AsyncRelayCommand RedeemTrial => _redeemTrial ??= new AsyncRelayCommand(TryRedeemTrialAsync, () => AcceptedTerms);

    private bool _acceptedTerms;

    public bool AcceptedTerms
    {
        get => _acceptedTerms;
        set
        {
            if (SetProperty(ref _acceptedTerms, value))
            {
                // Only a real change re-evaluates the redeem command, so its enabled state follows
                // the terms checkbox.
                RedeemTrial.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Empty rather than null when no account is signed in or the name is missing.
    /// </summary>
    public string UserDisplayName =>
        _accountManager.ActiveAccount?.FullName ?? string.Empty;

    public string UserEmail =>
        _accountManager.ActiveAccount?.Email ?? string.Empty;

    private async Task CloseAsync()
    {
        await Message.TryHide();
    }

    /// <summary>
    /// Starts the trial of the signed-in account through the account manager, which activates and
    /// selects the trial licence. On failure the reason is shown and the screen stays open.
    /// </summary>
    private async Task TryRedeemTrialAsync()
    {
        var account = _accountManager.ActiveAccount;
        // With no signed-in account nothing happens and no message is shown.
        if (account == null)
            return;

        try
        {
            // False when offline: the account manager has shown why, and the screen stays open.
            if (!await _accountManager.StartTrialSubscriptionAsync(account.UserAccountId))
                return;
        }
        catch (Exception ex)
        {
            // Any exception is logged and its message shown in an error toast; the screen stays
            // open for another try.
            Logger.LogError(ex, "Failed to activate the trial");
            await ToastNotification.ShowError(string.Format(StringResources.Trial_ActivationFailedFormat, ex.Message));
            return;
        }

        // Reached only after the trial started.
        await Message.TryHide();
    }
}
