/*
 * Tracks the current user's access level and notifies listeners through a weak event when it
 * changes. The level is recomputed from the account manager at construction and whenever the
 * active account or the selected Slipnet3 license changes. No account means Free, an account with
 * a valid selected license means Premium, and otherwise the level is Lite. When a feature is
 * denied, ShowUserAccessNotification records analytics, starts a throttled background license
 * refresh and shows a warning toast. The constructor attaches two handlers, which Dispose
 * detaches.
 */
using AsyncAwaitBestPractices;
using DorneBex.Licensing.Subscription.EventArgs;
using Galsanex.Subscription;
using Mvvm.Core.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;

namespace Galsanex.Services;

public class UserAccessService : IUserAccessService, IDisposable
{
    /// <summary>
    /// Minimum gap between server refreshes; account and license change events also restart this
    /// timer.
    /// </summary>
    private static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(5);

    private readonly IAccountManager _accountManager;
    private readonly ILogger _logger;

    // Dedicated manager avoids AccountManager wrappers that require a selected project
    private readonly ILicenseAssignmentManager _licenseAssignmentManager;

    private readonly WeakEventManager _eventManager = new WeakEventManager();

    /// <summary>
    /// Starts at Premium and stays there until the first UpdateUserAccess completes.
    /// </summary>
    private UserAccessLevel _userAccess = UserAccessLevel.Premium;
    private DateTime? _lastLicenseCheck;
    /// <summary>
    /// Guards against overlapping refreshes; it is set before the awaited calls and cleared after
    /// them.
    /// </summary>
    private bool _isRefreshingLicense;

    #region IUserAccessService

    public event EventHandler UserAccessUpdated
    {
        add => _eventManager.AddEventHandler(value);
        remove => _eventManager.RemoveEventHandler(value);
    }

    public UserAccessLevel UserAccessLevel
    {
        get => _userAccess;
        set
        {
            // Assigning the same level raises nothing, so repeated recalculations notify only on
            // an actual change.
            if (!Equals(value, _userAccess))
            {
                _userAccess = value;
                // The name string must match the UserAccessUpdated event, because the weak event
                // manager looks up handlers by event name.
                _eventManager.RaiseEvent(this, EventArgs.Empty, "UserAccessUpdated");
            }
        }
    }

    // Refreshes license state first, as the user may have just purchased one.
    // The notification still logs the original access denial
    public Task ShowUserAccessNotification(UserAccessLevel currentUserAccess, UserAccessLevel requiredAccess, string featureName)
    {
        // Analytics are sent only when a feature name is given, and the email is added only when
        // the active account has one.
        if (!string.IsNullOrWhiteSpace(featureName))
        {
            var properties = new Dictionary<string, string>
            {
                ["FeatureName"] = featureName,
                ["CurrentAccessLevel"] = currentUserAccess.ToString(),
                ["RequiredAccessLevel"] = requiredAccess.ToString()
            };
            var email = _accountManager.ActiveAccount?.Email;
            if (!string.IsNullOrWhiteSpace(email))
            {
                properties["UserEmail"] = email;
            }
            AnalyticsWrapper.TrackEvent("PremiumFeatureAccessAttempt", properties);
        }

        // The refresh is not awaited, so the toast reflects the levels passed in. Any access
        // change it causes arrives later through the account and license events.
        TryRefreshLicenseAsync().SafeFireAndForget();

        // A Free user needing only Lite just has to sign in, so this gets the account-required
        // message. Every other pair gets the license-required message; for example, Lite needing
        // Premium shows the license message.
        if (currentUserAccess == UserAccessLevel.Free && requiredAccess == UserAccessLevel.Lite)
        {
            return ToastNotification.ShowWarning(StringResources.UserAccess_AccountRequiredMessage);
        }
        return ToastNotification.ShowWarning(StringResources.UserAccess_LicenseRequiredMessage);
    }

    #endregion IUserAccessService

    public UserAccessService(IAccountManager accountManager, ILogger logger)
    {
        _accountManager = accountManager;
        _logger = logger;

        // Not awaited, so the constructor returns while the first access check is still running.
        UpdateUserAccess().SafeFireAndForget();

        _accountManager.ActiveAccountChanged += OnActiveAccountChanged;
        // The same instance is kept so that Dispose detaches from the manager it subscribed to.
        _licenseAssignmentManager = _accountManager.LicenseAssignmentManagers[TargetProduct.Slipnet3];
        _licenseAssignmentManager.SelectedLicenseChanged += OnSelectedLicenseChanged;
    }

    public void Dispose()
    {
        _accountManager.ActiveAccountChanged -= OnActiveAccountChanged;
        _licenseAssignmentManager.SelectedLicenseChanged -= OnSelectedLicenseChanged;
    }

    // Pulls a fresh account from the server so a just-activated license is picked up
    // without sign-out/sign-in. Throttled and opportunistic: offline the call simply fails
    // while the cached account keeps its last confirmed state. Setting ActiveAccount replaces
    // the model and fires ActiveAccountChanged, which re-evaluates access
    private async Task TryRefreshLicenseAsync()
    {
        if (_isRefreshingLicense)
        {
            return;
        }
        if (_lastLicenseCheck.HasValue && DateTime.UtcNow - _lastLicenseCheck.Value < LicenseCheckInterval)
        {
            return;
        }

        if (_accountManager.ActiveAccount == null)
        {
            return;
        }

        // The timestamp is set before the call, so a failed refresh also starts the five-minute
        // wait. For example, after a failed refresh at 10:00, a denial at 10:03 skips the server,
        // while one at 10:06 tries again.
        _lastLicenseCheck = DateTime.UtcNow;
        _isRefreshingLicense = true;
        try
        {
            var account = await _accountManager.RefreshActiveUserAccount();
            // A null refreshed account skips the license merge.
            if (account != null)
            {
                await _accountManager.FetchAndMergeAllLicenseAssignmentsAsync(account);
            }
        }
        catch (Exception ex)
        {
            // Offline or cert failure: keep the last known license state
            _logger.LogWarning(ex, "Failed to refresh license to determine user access");
        }
        finally
        {
            // Cleared in finally, so a thrown refresh does not block later attempts.
            _isRefreshingLicense = false;
        }
    }

    private async Task UpdateUserAccess()
    {
        // Without an account the level becomes Free at once; only the signed-in path awaits the
        // license check.
        if (_accountManager.ActiveAccount == null)
        {
            UserAccessLevel = UserAccessLevel.Free;
        }
        else
        {
            var hasLicense = await _accountManager.CurrentUserHasValidLicenseSelectedAsync();
            // The check re-reads the account: signed out meanwhile (a logout, a deleted account), it is Free.
            UserAccessLevel = _accountManager.ActiveAccount == null ? UserAccessLevel.Free : hasLicense ? UserAccessLevel.Premium : UserAccessLevel.Lite;
        }
    }

    private void OnActiveAccountChanged(object sender, AsyncEventArgs e)
    {
        // A change of account counts as a fresh check and postpones the next server refresh by the
        // full interval.
        _lastLicenseCheck = DateTime.UtcNow;
        UpdateUserAccess().SafeFireAndForget();
    }

    private void OnSelectedLicenseChanged(object sender, SelectedLicenseChangedEventArgs e)
    {
        // A change of the selected license resets the throttle and recomputes the level in the
        // same way.
        _lastLicenseCheck = DateTime.UtcNow;
        UpdateUserAccess().SafeFireAndForget();
    }
}
