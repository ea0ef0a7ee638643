/*
 * Central contract for accounts and licences: signing users in, choosing the active account,
 * fetching and selecting licence assignments, acquiring and refreshing licence tokens, starting
 * trials and deactivating devices. Several outcomes reach callers through events rather than
 * return values: account, selected-licence and assignment changes and successful sign-in carry
 * AsyncEventArgs, while acquiring a licence, starting a trial, hitting the device limit, going
 * offline and a failed token refresh each have their own event args. Most lookups take a user
 * account id, and both logout methods report a LogoutLevel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Model;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex.Subscription
{
    public interface IAccountManager
    {
        UserAccount ActiveAccount { get; }

        event EventHandler<AsyncEventArgs> ActiveAccountChanged;
        event EventHandler<AsyncEventArgs> SelectedLicenseChanged;
        event EventHandler<AsyncEventArgs> LicenseAssignmentsUpdated;
        event EventHandler<AsyncEventArgs> AuthenticationSucceeded;

        event EventHandler<DeviceLimitReachedEventArgs> DeviceLimitReached;
        event EventHandler<AcquireLicenseEventArgs> AcquireLicenseCompleted;
        event EventHandler<ActivateSubscriptionTrialEventArgs> ActivateSubscriptionTrialCompleted;
        event EventHandler<DeviceOfflineDetectedEventArgs> DeviceOfflineDetected;
        event EventHandler<TokenRefreshFailedEventArgs> TokenRefreshFailed;
        Task<bool> AuthenticateUserAsync();

        Task SetActiveUserAccountAsync(string userId);

        Task<UserAccount> RefreshActiveUserAccount();

        Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId);

        Task<IReadOnlyList<UserAccount>> GetUserAccountsAsync();

        /// <summary>
        /// The LogoutLevel result tells the caller whether logout failed, reached remote and local
        /// state, or only local state.
        /// </summary>
        Task<LogoutLevel> LogoutUserAsync(string userId);

        Task<LogoutLevel> LogoutActiveUserAsync();

        Task FetchLicenseAssignmentsAsync(string userAccountId);

        Task<IReadOnlyList<LicenseAssignment>> GetLicenseAssignmentsByUserIdAsync(string userAccountId);
        /// <summary>
        /// Returns IEnumerable rather than IReadOnlyList, so callers needing a count or index must
        /// materialise it themselves.
        /// </summary>
        Task<IEnumerable<LicenseAssignment>> GetValidLicenseAssignmentsByUserIdAsync(string userAccountId);

        // Needs to take both the userId and the assignmentId
        Task SetSelectedLicenseAssignmentAsync(string userId, string licenseAssignmentId);

        /// <summary>
        /// False when offline (reported through DeviceOfflineDetected); the trial is then not started.
        /// </summary>
        Task<bool> StartTrialSubscriptionAsync(string userAccountId);

        /// <summary>
        /// Subscription information is fetched per account, separately from the licence assignments
        /// the other lookups return.
        /// </summary>
        Task<IReadOnlyList<SubscriptionInformation>> GetSubscriptionsByUserAccountAsync(string userAccountId);

        Task AcquireLicenseTokenAsync(string userAccountId, string assignmentId);

        /// <summary>
        /// Both ids and the retry options default to null, so callers may pass none of them.
        /// </summary>
        Task<string> GetValidLicenseToken(string userAccountId = null, string licenseAssignmentId = null,
            PollyRetryPolicyOptions options = null);

        /// <summary>
        /// deviceId defaults to null, so a caller may deactivate without naming a device.
        /// </summary>
        Task DeactivateLicenseAsync(string userId, string licenseAssignmentId, string deviceId = null);
        /// <summary>
        /// The second parameter is a licence assignment id passed as a string.
        /// </summary>
        Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(string userAccountId, string licenseAssignment);

        /// <summary>
        /// Takes the Scopes enum, whereas HasScopeAsync takes a LicenseScope.
        /// </summary>
        Task<bool> ActiveUserHasAccessTo(Scopes scope);

        Task<bool> UserAccountExistsAsync();

        Task<bool> CurrentUserHasValidLicenseSelectedAsync();

        Task<bool> HasValidRefreshTokenAsync(string userAccountId, string licenseAssignmentId);

        Task<bool> IsOnline();

        /// <summary>
        /// One licence assignment manager per product.
        /// </summary>
        IReadOnlyDictionary<TargetProduct, ILicenseAssignmentManager> LicenseAssignmentManagers { get; }

        /// <summary>
        /// The licence assignment manager of the settings' primary product.
        /// </summary>
        ILicenseAssignmentManager PrimaryLicenseManager { get; }

        /// <summary>
        /// Whether the selected licence of the active user grants the scope.
        /// </summary>
        Task<bool> HasScopeAsync(LicenseScope scope);

        /// <summary>
        /// Whether the active user holds a valid selected licence.
        /// </summary>
        Task<bool> EnsureScopes();

        /// <summary>
        /// Takes the account object itself, unlike FetchLicenseAssignmentsAsync, which takes only
        /// an id.
        /// </summary>
        Task FetchAndMergeAllLicenseAssignmentsAsync(UserAccount account);
    }
}
