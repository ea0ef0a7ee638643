/*
 * Manages signed-in user accounts and their license assignments. It authenticates users, fetches
 * remote assignments and merges them into the local account repository, acquires, refreshes and
 * deactivates license tokens, and reports each outcome through async events. The repository is the
 * store of record: ActiveAccount is only a snapshot, re-read by RefreshActiveUserAccount, which
 * raises ActiveAccountChanged when the loaded value differs. A license counts as locally valid
 * when its token's RSA PKCS#1 SHA-256 signature verifies against cached public keys, and a success
 * is remembered for 15 minutes per assignment. Token refreshes are serialized through a
 * single-slot semaphore and allow for device clock skew by using the token's nbf claim and
 * recorded local time.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Exceptions;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Utils;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.WebApi.Shared.Models.Enums;

namespace Galsanex.Subscription
{
    /// <summary>
    /// Owns one license assignment manager per product and a semaphore, so it is disposable.
    /// </summary>
    public class AccountManager : IAccountManager, IDisposable
    {
        /// <summary>
        /// Acts as a mutex around GetTokenWithAutoRefreshWindow. EvaluateIfRefreshNeedsTriggering
        /// also reads CurrentCount == 1 so that callers inside the refresh window do not queue
        /// another refresh while one is already running.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
        private readonly IAuthenticationService _authenticationService;
        private readonly ILicenseTokenManager _tokenManager;
        private readonly IAccountRepository _accountRepository;
        private readonly ILogger _logger;
        private readonly IMachineIdProvider _machineIdProvider;
        private readonly IApplication _app;
        private readonly IAppSettings _settings;

        public event EventHandler<AsyncEventArgs> ActiveAccountChanged;
        public event EventHandler<AsyncEventArgs> LicenseAssignmentsUpdated;
        public event EventHandler<AsyncEventArgs> SelectedLicenseChanged;
        public event EventHandler<AsyncEventArgs> AuthenticationSucceeded;
        public event EventHandler<DeviceLimitReachedEventArgs> DeviceLimitReached;
        public event EventHandler<AcquireLicenseEventArgs> AcquireLicenseCompleted;
        public event EventHandler<ActivateSubscriptionTrialEventArgs> ActivateSubscriptionTrialCompleted;
        public event EventHandler<DeviceOfflineDetectedEventArgs> DeviceOfflineDetected;
        public event EventHandler<TokenRefreshFailedEventArgs> TokenRefreshFailed;

        /// <summary>
        /// Maps a license assignment id to the local time of its last successful validation in
        /// IsLocalLicenseValid. Entries younger than 15 minutes let that check return true without
        /// touching the repository. MarkLicenseTokenAsStale removes an entry, and so does nothing
        /// else.
        /// </summary>
        private Dictionary<string, DateTime> _licenceValidationCache = new Dictionary<string, DateTime>();

        public AccountManager(IAuthenticationService authenticationService,
            ILicenseTokenManager tokenManager,
            IAccountRepository accountRepository,
            ILogger logger,
            IMachineIdProvider machineIdProvider,
            IApplication app,
            IAppSettings settings)
        {
            _authenticationService = authenticationService;
            _tokenManager = tokenManager;
            _accountRepository = accountRepository;
            _logger = logger;
            _machineIdProvider = machineIdProvider;
            _app = app;
            _settings = settings;
            // Builds one LicenseAssignmentManager for every defined TargetProduct value and hands
            // each one this manager. PrimaryLicenseManager can therefore index the dictionary for
            // any defined enum value held in settings.
            LicenseAssignmentManagers = Enum.GetValues(typeof(TargetProduct)).Cast<TargetProduct>()
                .ToDictionary(p => p, p => (ILicenseAssignmentManager)new LicenseAssignmentManager(this, p));
        }

        public IReadOnlyDictionary<TargetProduct, ILicenseAssignmentManager> LicenseAssignmentManagers { get; }

        public ILicenseAssignmentManager PrimaryLicenseManager => LicenseAssignmentManagers[_settings.PrimaryProduct];

        /// <summary>
        /// Reloads the active account and reads the space-separated "scp" claim from the selected
        /// assignment's access token. It returns true when any entry equals the scope's enum name,
        /// ignoring case, so "read Write" satisfies scope Write. It returns false when there is no
        /// account, no selected assignment, no token or an empty claim.
        /// </summary>
        public async Task<bool> HasScopeAsync(LicenseScope scope)
        {
            var account = await RefreshActiveUserAccount();
            var activeAssignment = account?.LicenseAssignments.FirstOrDefault(x => x.IsSelected);
            if (activeAssignment?.LicenseToken == null)
            {
                return false;
            }

            var scopes = TokenClaimsParser.GetClaim(activeAssignment.LicenseToken.AccessToken, "scp");
            return !string.IsNullOrEmpty(scopes)
                && scopes.Split(" ").Any(s => string.Equals(s, scope.ToString(), StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Despite its name, this only reports whether the active user's selected license passes
        /// the local validity check, which may be served from the 15-minute cache; it looks at no
        /// scopes.
        /// </summary>
        public Task<bool> EnsureScopes() => CurrentUserHasValidLicenseSelectedAsync();

        /// <summary>
        /// Only the account's UserAccountId is used; the passed account object itself is not
        /// updated.
        /// </summary>
        public Task FetchAndMergeAllLicenseAssignmentsAsync(UserAccount account) => FetchLicenseAssignmentsAsync(account.UserAccountId);

        /// <summary>
        /// The next check of this assignment validates the licence token again instead of trusting
        /// the last validation.
        /// </summary>
        internal void MarkLicenseTokenAsStale(string licenseAssignmentId)
        {
            // A null id is ignored, and removing an id that is not cached is a no-op, so the next
            // validation of an unknown id simply proceeds normally.
            if (licenseAssignmentId != null)
            {
                _licenceValidationCache.Remove(licenseAssignmentId);
            }
        }

        /// <summary>
        /// Delegates to the token manager's connectivity check; many network operations below call
        /// it first and raise DeviceOfflineDetected instead of proceeding.
        /// </summary>
        public async Task<bool> IsOnline()
        {
            var result = await _tokenManager.IsOnline();
            return result;
        }


        /// <summary>
        /// Adds a new account interactively. Assignments are fetched with the fresh bearer token
        /// and attached before the account is stored, so the repository receives the account
        /// already populated. On any failure after interactive sign-in, the authentication session
        /// for that account is logged out before the exception is rethrown.
        /// </summary>
        public async Task<bool> AuthenticateUserAsync()
        {
            var isOnline = await IsOnline();

            if (!isOnline)
            {
                await RaiseDeviceOfflineDetected("Cannot add new account when device is offline");
                return false;
            }

            UserAccount account = null;

            try
            {
                // The interactive call returns an account without assignments together with the
                // bearer token used to fetch them.
                var (emptyAccount, bearerToken) = await _authenticationService.AuthenticateInteractiveAsync();

                account = emptyAccount;
                var assignments = await _tokenManager.FetchLicenseAssignmentsAsync(bearerToken);
                account.LicenseAssignments = assignments;

                await _accountRepository.AddUserAccountAsync(account);
                await RefreshActiveUserAccount();
                await RaiseAuthenticationSucceeded();

                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to authenticate user", e);

                // account stays null if the interactive call itself threw, so a logout is only
                // attempted once sign-in has produced an account id.
                if (account?.UserAccountId != null)
                {
                    await _authenticationService.LogoutUserAsync(account.UserAccountId);
                }

                throw;
            }
        }

        /// <summary>
        /// forceValidation true bypasses the 15-minute cache. A license that still validates
        /// locally is just selected, with no network call. Otherwise a new token is requested for
        /// this device and stored, and the public keys are refreshed before that. A
        /// DeviceLimitReachedException is logged and turned into a DeviceLimitReached event without
        /// rethrowing and without AcquireLicenseCompleted. Any other failure raises
        /// AcquireLicenseCompleted(false) and is rethrown.
        /// </summary>
        public async Task AcquireLicenseTokenAsync(string userAccountId, string assignmentId)
        {
            _logger.Debug("Acquiring license token");
            var isLocalLicenseValid = await IsLocalLicenseValid(userAccountId, assignmentId, true);

            if (isLocalLicenseValid)
            {
                await SetSelectedLicenseAssignmentAsync(userAccountId, assignmentId);
                return;
            }

            try
            {
                var request = CreateRequest(assignmentId);
                var bearerToken = await _authenticationService.GetTokenSilentAsync(userAccountId, false).ConfigureAwait(false);
                var newLocalLicenceToken = await _tokenManager.AcquireLicenseTokenAsync(bearerToken, request).ConfigureAwait(false);
                await UpdateJwks();
                await _accountRepository.AddLicenseTokenAsync(userAccountId, newLocalLicenceToken).ConfigureAwait(false);
                // Selection goes straight to the repository rather than through
                // SetSelectedLicenseAssignmentAsync, so SelectedLicenseChanged is raised once,
                // below, after both writes.
                await _accountRepository.SetSelectedLicenseAssignmentAsync(userAccountId, assignmentId).ConfigureAwait(false);

                await RaiseSelectedLicenseChanged();
                await RaiseAcquireLicenseCompleted(true);
            }
            catch (DeviceLimitReachedException dlEx)
            {
                _logger.Error(dlEx);
                // Unlike the other events, this one is raised with a plain synchronous Invoke
                // rather than awaited through InvokeAsync.
                DeviceLimitReached?.Invoke(this, new DeviceLimitReachedEventArgs(userAccountId, assignmentId));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                await RaiseAcquireLicenseCompleted(false);
                throw;
            }
        }

        /// <summary>
        /// Activation must finish before SelectTrialLicense, which polls for the new assignment.
        /// ActivateTrialSubscriptionAsync raises its own completion event, and errors are logged
        /// here and rethrown.
        /// </summary>
        public async Task<bool> StartTrialSubscriptionAsync(string userAccountId)
        {
            var isOnline = await IsOnline();

            if (!isOnline)
            {
                await RaiseDeviceOfflineDetected("Cannot activate trial subscription when offline");
                return false;
            }

            try
            {
                await ActivateTrialSubscriptionAsync(userAccountId);
                await SelectTrialLicense(userAccountId);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Locally valid assignments come first, sorted so the selected one (true sorts before
        /// false under OrderByDescending) leads. Remote subscriptions are appended only when their
        /// SubscriptionId is not already present. Any exception returns whatever was gathered so
        /// far. If the remote fetch fails, the local entries are still returned. If two local
        /// assignments share a SubscriptionId, ToDictionary throws and the list comes back empty.
        /// </summary>
        public async Task<IReadOnlyList<SubscriptionInformation>> GetSubscriptionsByUserAccountAsync(string userAccountId)
        {
            var subscriptions = new List<SubscriptionInformation>();

            try
            {
                var assignments = await GetValidLicenseAssignmentsByUserIdAsync(userAccountId);
                var assignedSubscriptions =
                    assignments.OrderByDescending(x => x.IsSelected)
                        .Select(x =>
                        new SubscriptionInformation(x.SubscriptionId, x.PlanName, x.OwnerEmail, x.OwnerDisplayName, x.ExpirationDate))
                        .ToDictionary(k => k.SubscriptionId);

                subscriptions.AddRange(assignedSubscriptions.Values);

                var token = await _authenticationService.GetTokenSilentAsync(userAccountId, true);
                var remoteSubscriptions = await _tokenManager.FetchSubscriptionsByUserAccountAsync(token);

                foreach (var remoteSubscription in remoteSubscriptions)
                {
                    if (!assignedSubscriptions.ContainsKey(remoteSubscription.SubscriptionId))
                    {
                        subscriptions.Add(remoteSubscription);
                    }
                }

                return subscriptions;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return subscriptions;
            }
        }

        /// <summary>
        /// When offline it raises DeviceOfflineDetected and leaves the repository untouched.
        /// Otherwise the remote list decides which assignments exist, and the merge carries over
        /// local tokens and selection before the result is written and LicenseAssignmentsUpdated is
        /// raised.
        /// </summary>
        public async Task FetchLicenseAssignmentsAsync(string userAccountId)
        {
            var isOnline = await IsOnline();

            if (!isOnline)
            {
                await RaiseDeviceOfflineDetected("Device is currently offline and cannot retrieve latest licenses");
                return;
            }

            var token = await _authenticationService.GetTokenSilentAsync(userAccountId, true);
            var remoteAssignments = await _tokenManager.FetchLicenseAssignmentsAsync(token);
            var localAssignments = await _accountRepository.GetLicenseAssignmentsByUserIdAsync(userAccountId);
            var assignments = await MergeLocalAndRemoteLicenseAssignmentsAsync(localAssignments, remoteAssignments);

            await _accountRepository.AddOrUpdateLicenseAssignmentsAsync(userAccountId, assignments);
            await RaiseLicenseAssignmentsUpdated();
        }

        /// <summary>
        /// Makes no connectivity check, so network failures from the token manager propagate to the
        /// caller. The returned devices can supply the deviceId argument of DeactivateLicenseAsync.
        /// </summary>
        public async Task<IEnumerable<DeviceDetails>> FetchDevicesAsync(string userAccountId, string licenseAssignmentId)
        {
            var bearerToken = await _authenticationService.GetTokenSilentAsync(userAccountId, false);
            var devices = await _tokenManager.FetchDevicesAsync(bearerToken, licenseAssignmentId);

            return devices;
        }

        /// <summary>
        /// Compares the old and new snapshots with the != operator, so whether reloading the same
        /// account raises ActiveAccountChanged depends on UserAccount's equality.
        /// </summary>
        public async Task<UserAccount> RefreshActiveUserAccount()
        {
            var previousAccount = ActiveAccount;
            ActiveAccount = await _accountRepository.GetActiveUserAccountAsync();

            if (previousAccount != ActiveAccount)
            {
                await RaiseActiveAccountChanged();
            }

            return ActiveAccount;
        }

        public async Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId)
        {
            var account = await _accountRepository.GetUserAccountByUserAccountIdAsync(userAccountId);

            return account;
        }

        public async Task<IReadOnlyList<UserAccount>> GetUserAccountsAsync()
        {
            var result = await _accountRepository.GetUserAccountsAsync();
            // A null result from the repository stays null; otherwise the accounts are copied into
            // an array.
            return result?.ToArray();
        }

        /// <summary>
        /// Returns Failed when there is no active account. The finally block raises
        /// SelectedLicenseChanged and reloads ActiveAccount even on Failed or on an exception, so
        /// listeners see the state after removal.
        /// </summary>
        public async Task<LogoutLevel> LogoutActiveUserAsync()
        {
            try
            {
                var activeAccount = await RefreshActiveUserAccount();
                var userAccountId = activeAccount?.UserAccountId;

                if (userAccountId == null)
                {
                    return LogoutLevel.Failed;
                }

                return await LogoutUserAsync(userAccountId);
            }
            finally
            {
                await RaiseSelectedLicenseChanged();
                await RefreshActiveUserAccount();
            }
        }

        /// <summary>
        /// First tries to deactivate this machine's license tokens remotely. A missing account
        /// token or a network error downgrades the result to LocalOnly, while any other exception
        /// propagates and skips the local cleanup. In both handled cases the authentication session
        /// ends and the account is removed from the repository.
        /// </summary>
        public async Task<LogoutLevel> LogoutUserAsync(string userId)
        {
            LogoutLevel logoutLevelAchieved;

            try
            {
                var token = await _authenticationService.GetTokenSilentAsync(userId, false);

                string deviceId = _machineIdProvider.GetMachineId();
                // No assignment id is passed here, whereas DeactivateLicenseAsync names the
                // specific assignment.
                var deactivateRequest = new DeactivateLicenseRequest(deviceId, null);
                await _tokenManager.DeactivateUserLicenseTokensAsync(token, deactivateRequest);

                logoutLevelAchieved = LogoutLevel.RemoteAndLocal;
            }
            catch (Exception e) when (
                e is AccountTokenNotAvailableException
                or HttpRequestException
                or WebException)
            {
                _logger.Warn($"Failed to log out of account remotely: {e.Message}", e);
                logoutLevelAchieved = LogoutLevel.LocalOnly;
            }

            await _authenticationService.LogoutUserAsync(userId);
            await _accountRepository.RemoveUserAccountAsync(userId);

            return logoutLevelAchieved;
        }

        /// <summary>
        /// deviceId defaults to this machine, but another device's id can be given to free its
        /// seat. The local token is removed only when the target is this machine, and
        /// SelectedLicenseChanged follows any successful remote call.
        /// </summary>
        public async Task DeactivateLicenseAsync(string userId, string licenseAssignmentId, string deviceId = null)
        {
            var isOnline = await IsOnline();

            if (!isOnline)
            {
                await RaiseDeviceOfflineDetected("Cannot deactivate license when device is offline");
                return;
            }

            deviceId ??= _machineIdProvider.GetMachineId();

            var token = await _authenticationService.GetTokenSilentAsync(userId, false);
            var deactivateRequest = new DeactivateLicenseRequest(deviceId, licenseAssignmentId);

            await _tokenManager.DeactivateUserLicenseTokensAsync(token, deactivateRequest);

            if (deviceId == _machineIdProvider.GetMachineId())
            {
                // Remove the local license since it is this device
                await _accountRepository.RemoveLicenseTokenAsync(userId, licenseAssignmentId);
            }

            await RaiseSelectedLicenseChanged();
        }

        public async Task SetSelectedLicenseAssignmentAsync(string userAccountId, string licenseAssignmentId)
        {
            await _accountRepository.SetSelectedLicenseAssignmentAsync(userAccountId, licenseAssignmentId);
            await RaiseSelectedLicenseChanged();
        }

        /// <summary>
        /// The reload raises ActiveAccountChanged when the stored active account actually changed.
        /// </summary>
        public async Task SetActiveUserAccountAsync(string userId)
        {
            await _accountRepository.SetActiveAccountAsync(userId);
            await RefreshActiveUserAccount();
        }

        /// <summary>
        /// Has the side effect of refreshing ActiveAccount and possibly raising
        /// ActiveAccountChanged.
        /// </summary>
        public async Task<bool> UserAccountExistsAsync()
        {
            var activeAccount = await RefreshActiveUserAccount();
            return activeAccount != null;
        }

        public async Task<IReadOnlyList<LicenseAssignment>> GetLicenseAssignmentsByUserIdAsync(string userAccountId)
        {
            var assignments = await _accountRepository.GetLicenseAssignmentsByUserIdAsync(userAccountId);
            return assignments;
        }

        /// <summary>
        /// Filters the already loaded list to Status Valid; Where is deferred, so the filter runs
        /// when the caller enumerates.
        /// </summary>
        public async Task<IEnumerable<LicenseAssignment>> GetValidLicenseAssignmentsByUserIdAsync(string userAccountId)
        {
            var localAssignments = await _accountRepository.GetLicenseAssignmentsByUserIdAsync(userAccountId);

            return localAssignments.Where(a => a.Status == LicenseAssignmentStatus.Valid);
        }

        /// <summary>
        /// Rules are checked in order. No account gives false. With no selected assignment only
        /// Scopes.Unlicensed is granted. With one selected, Scopes.All is always granted. Any other
        /// scope, including Unlicensed, must appear in the token's "scp" claim.
        /// </summary>
        public async Task<bool> ActiveUserHasAccessTo(Scopes scope)
        {
            var account = await RefreshActiveUserAccount();

            if (account == null)
            {
                return false;
            }

            var activeAssignment = account.LicenseAssignments.FirstOrDefault(x => x.IsSelected);

            if (activeAssignment == null)
            {
                return scope == Scopes.Unlicensed;
            }

            if (scope == Scopes.All)
            {
                return true;
            }

            var scopes = TokenClaimsParser.GetClaim(activeAssignment.LicenseToken.AccessToken, "scp");

            if (string.IsNullOrEmpty(scopes))
            {
                return false;
            }

            //space separated scopes in the token's "scp" node
            return scopes.Split(" ").Any((string s) => String.Equals(s, scope.ToString(), StringComparison.InvariantCultureIgnoreCase));
        }


        /// <summary>
        /// Null account or no selected assignment passes a null id, which IsLocalLicenseValid
        /// answers with false. The cache is honoured, since validation is not forced.
        /// </summary>
        public async Task<bool> CurrentUserHasValidLicenseSelectedAsync()
        {
            var activeAccount = await RefreshActiveUserAccount();
            var result = await IsLocalLicenseValid(activeAccount?.UserAccountId, activeAccount?.LicenseAssignments?.FirstOrDefault(la => la.IsSelected)?.LicenseAssignmentId);

            return result;
        }

        /// <summary>
        /// A recent cache entry (under 15 minutes) returns true before the account id or repository
        /// are checked. Otherwise the assignment must be among the Valid ones, have a token and an
        /// unexpired subscription. Public keys are refreshed first when stale and online. A failed
        /// signature check removes the stored token, and only a full success refreshes the cache
        /// time.
        /// </summary>
        private async Task<bool> IsLocalLicenseValid(string userAccountId, string licenseAssignmentId, bool forceValidation = false)
        {
            if (licenseAssignmentId == null)
            {
                return false;
            }

            // Example: validated at 10:00, a call at 10:14 returns early, while a call at 10:15
            // validates again.
            bool WasRecentlyValidated() => _licenceValidationCache.TryGetValue(licenseAssignmentId, out var value) && (DateTime.Now - value).TotalMinutes < 15;

            if (WasRecentlyValidated() && !forceValidation)
            {
                return true;
            }

            if (userAccountId == null)
            {
                return false;
            }

            var validLicenseAssignments = await GetValidLicenseAssignmentsByUserIdAsync(userAccountId);
            var assignment = validLicenseAssignments.SingleOrDefault(a => a.LicenseAssignmentId == licenseAssignmentId);

            if (assignment == null || assignment.LicenseToken == null)
            {
                _logger.Warn($"No license assignment found for user {userAccountId} matching license ID {licenseAssignmentId}");
                return false;
            }

            if (assignment.SubscriptionIsExpired)
            {
                _logger.Warn("The license subscription has expired");
                return false;
            }

            // If no keys are cached, the lifted comparison with a null timestamp is false, so the
            // negation asks for an update. Keys fetched 59 minutes ago are kept, and keys fetched
            // 61 minutes ago are refetched.
            bool NeedsToUpdateJwks() => !(DateTime.Now - _tokenManager.CachedPublicKeys?.FetchTimestamp < TimeSpan.FromHours(1));

            if (NeedsToUpdateJwks() && await IsOnline())
            {
                await UpdateJwks();
            }

            var tokenSignatureValidationResult = await HasValidSignatureAsync(assignment.LicenseToken.AccessToken);

            if (!tokenSignatureValidationResult)
            {
                _logger.Warn("Deactivating license token because it did not validate correctly");
                await _accountRepository.RemoveLicenseTokenAsync(assignment.UserAccountId, assignment.LicenseAssignmentId);
            }

            // Both the signature and the Valid status are required before the cache is updated.
            var result = tokenSignatureValidationResult && assignment.Status == LicenseAssignmentStatus.Valid;

            if (result)
            {
                // Cache successful validity
                _licenceValidationCache[licenseAssignmentId] = DateTime.Now;
            }

            return result;
        }

        /// <summary>
        /// Picks the active account or, when an id is given, the matching one among all accounts.
        /// Returns null when no account or access token is found. A token outside its refresh
        /// window is returned as is. When the token or subscription has expired, the refresh is
        /// awaited. Inside the window the refresh task is started but not awaited, so the caller
        /// gets the still-usable local token at once while RefreshToken stores the new one.
        /// </summary>
        public async Task<string> GetValidLicenseToken(string userAccountId = null, string licenseAssignmentId = null, PollyRetryPolicyOptions options = null)
        {
            var account = userAccountId == null
                ? await RefreshActiveUserAccount()
                : (await GetUserAccountsAsync()).SingleOrDefault(a => a.UserAccountId == userAccountId);

            if (account == null)
            {
                _logger.Warn("Failed to get license token. No active user/license found.");
                return null;
            }

            // ?? binds tighter than ?:. An explicit id therefore has no fallback, while without
            // one the selected assignment is preferred, then the first Valid, Active assignment
            // holding a token.
            var localLicenseAssignment = licenseAssignmentId != null
                ? account.LicenseAssignments.SingleOrDefault(la => la.LicenseAssignmentId == licenseAssignmentId)
                : account.LicenseAssignments.SingleOrDefault(x => x.IsSelected)
                ?? account.LicenseAssignments.FirstOrDefault(l => l.Status == LicenseAssignmentStatus.Valid && l.SubscriptionState == SubscriptionState.Active && l.HasLicenseToken);
            var localLicenseToken = localLicenseAssignment?.LicenseToken;

            if (string.IsNullOrWhiteSpace(localLicenseToken?.AccessToken))
            {
                _logger.Warn($"Active license token not found for user account {account.UserAccountId}");
                return null;
            }

            bool needsRefreshing = EvaluateIfRefreshNeedsTriggering(localLicenseAssignment);

            if (!needsRefreshing)
            {
                return localLicenseToken.AccessToken;
            }

            _logger.Debug("Local access token is expired or within the refresh window");
            // The task begins running right away and is only awaited in the expired branch below.
            var getTokenTask = GetTokenWithAutoRefreshWindow(localLicenseAssignment.LicenseToken, account.UserAccountId, options);

            if (localLicenseAssignment.SubscriptionIsExpired || TokenIsExpired(localLicenseToken))
            {
                _logger.Info("Local license token has expired, fetching updated license");
                var updatedLicenseToken = await getTokenTask;

                // A null result means the refresh was refused or the token was revoked, so the
                // expired local token is deleted and null is returned.
                if (updatedLicenseToken == null)
                {
                    _logger.Warn("Removing local expired license token and a new one was not issued");
                    await _accountRepository.RemoveLicenseTokenAsync(account.UserAccountId, localLicenseAssignment.LicenseAssignmentId);
                }
                else if (TokenIsExpired(updatedLicenseToken))
                {
                    _logger.Warn("Newly received token appears to be already expired according to local clock");
                }

                return updatedLicenseToken?.AccessToken;
            }

            return localLicenseToken.AccessToken;
        }

        /// <summary>
        /// Returns true when any license token can be produced, so the check can itself start or
        /// await a token refresh through GetValidLicenseToken.
        /// </summary>
        public async Task<bool> HasValidRefreshTokenAsync(string userAccountId, string licenseAssignmentId)
        {
            string token = await GetValidLicenseToken(userAccountId, licenseAssignmentId, null);

            return token != null;
        }

        /// <summary>
        /// nbf and exp default to 0 when unparsable. The refresh window is the smaller of the
        /// configured maximum and two thirds of the lifetime. Example: nbf 0, exp 3600 and a
        /// 30-minute maximum give min(1800, 2400) = 1800, so refreshing starts 1800 s before exp.
        /// An expired token or subscription always triggers; otherwise the threshold must have
        /// passed and the semaphore must be free.
        /// </summary>
        private bool EvaluateIfRefreshNeedsTriggering(LicenseAssignment licenseAssignment)
        {
            var accessToken = licenseAssignment.LicenseToken.AccessToken;
            long.TryParse(TokenClaimsParser.GetClaim(accessToken, "nbf"), out var notBefore);
            long.TryParse(TokenClaimsParser.GetClaim(accessToken, "exp"), out var expiration);
            TimeSpan maxRefreshWindow = TimeSpan.FromMinutes(_settings.TokenAutoRefreshWindowMaxInMinutes);

            // Two thirds of the access token's lifespan
            long refreshWindowSeconds = (long)Math.Min(maxRefreshWindow.TotalSeconds, (expiration - notBefore) * 2f / 3f);
            var expiry = DateTimeOffset.FromUnixTimeSeconds(expiration - refreshWindowSeconds);

            if (licenseAssignment.SubscriptionIsExpired || TokenIsExpired(licenseAssignment.LicenseToken, out var adjustedLocalTime))
            {
                return true;
            }

            // adjustedLocalTime is only set when the raw expiry check fell back to the
            // clock-offset calculation; otherwise the device's current time is used.
            return expiry < (adjustedLocalTime ?? DateTimeOffset.Now) && _semaphoreSlim.CurrentCount == 1;
        }

        /// <summary>
        /// Waits for the semaphore and then re-reads the stored assignment, because a caller that
        /// held the semaphore may already have refreshed it. A missing token yields null. A
        /// different, unexpired stored token is returned without a network call. Otherwise the
        /// token is refreshed. Network-type failures, including those NetworkUtils classes as Java
        /// network exceptions, return the old token, and the semaphore is released in every case.
        /// </summary>
        private async Task<LicenseToken> GetTokenWithAutoRefreshWindow(LicenseToken licenseToken, string userAccountId, PollyRetryPolicyOptions options)
        {
            await _semaphoreSlim.WaitAsync();

            try
            {
                var account = await GetUserAccountByUserAccountIdAsync(userAccountId);
                var licenseAssignment = account.LicenseAssignments.SingleOrDefault(la => la.LicenseAssignmentId == licenseToken.LicenseAssignmentId);

                if (string.IsNullOrEmpty(licenseAssignment?.LicenseToken?.AccessToken))
                {
                    _logger.Warn("License access token appears to have been revoked");
                    return null;
                }
                else if (licenseAssignment.LicenseToken.AccessToken != licenseToken.AccessToken && !TokenIsExpired(licenseAssignment.LicenseToken))
                {
                    _logger.Info("returning updated license token after old token was after cutoff");
                    return licenseAssignment.LicenseToken;
                }

                return await RefreshToken(userAccountId, licenseToken, options);
            }
            catch (Exception ex) when (ex is WebException or
                  OperationCanceledException or
                  HttpRequestException ||
              NetworkUtils.IsJavaNetworkException(ex))
            {
                // For android where internet cannot be verified as being connected or disconnected
                _logger.Warn("Internet connection not available to refresh license token");
                return licenseToken;
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// A non-null refreshed token is persisted before being returned. A rejected subscription
        /// or refresh token raises TokenRefreshFailed and yields null, which GetValidLicenseToken
        /// treats as no token issued. Other exceptions propagate to GetTokenWithAutoRefreshWindow.
        /// </summary>
        private async Task<LicenseToken> RefreshToken(string userAccountId, LicenseToken localLicenseToken, PollyRetryPolicyOptions options)
        {
            try
            {
                var updatedLicenseToken = await _tokenManager.RefreshLicenseTokenAsync(userAccountId, localLicenseToken, options);

                if (updatedLicenseToken != null)
                {
                    await _accountRepository.UpdateLicenseTokenAsync(userAccountId, updatedLicenseToken);
                    _logger.Debug($"Refreshed token for user: {userAccountId}");
                }

                return updatedLicenseToken;
            }
            catch (InvalidOperationException ex) when (ex is InvalidSubscriptionException or InvalidRefreshTokenException)
            {
                await RaiseTokenRefreshFailed(ex.Message, ex);
                return null;
            }
        }

        private bool TokenIsExpired(LicenseToken token)
        {
            return TokenIsExpired(token, out _);
        }

        /// <summary>
        /// A missing exp claim counts as expired, and a non-numeric one makes long.Parse throw. Now
        /// plus 30 s is compared with exp, so a token within 30 s of expiry already counts as
        /// expired. When that fails and the token carries LocalUtcTime, the device clock is
        /// corrected by offset = nbf - LocalUtcTime. Example: exp 2000, nbf 1000, LocalUtcTime
        /// 1600, now 2500 gives offset -600 and adjusted time 1900, below 1970 and above 1000, so
        /// the token is not expired.
        /// </summary>
        private bool TokenIsExpired(LicenseToken token, out DateTimeOffset? adjustedLocalTime)
        {
            adjustedLocalTime = null;

            string expirationClaim = TokenClaimsParser.GetClaim(token.AccessToken, "exp");

            if (string.IsNullOrWhiteSpace(expirationClaim))
            {
                _logger.Warn("Failed to parse expiration claim from token: " + token);
                return true;
            }

            var expiration = long.Parse(expirationClaim);

            // Attempt at workaround for clocks that are skewed on some devices
            // with a bit of buffer to cover fuzzier clock lean. 
            long local = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 30;

            if (expiration < local && token.LocalUtcTime != null)
            {
                // An unparsable nbf leaves notBefore at 0, which skews the offset by the full
                // LocalUtcTime.
                _ = long.TryParse(TokenClaimsParser.GetClaim(token.AccessToken, "nbf"), out var notBefore);
                long offset = notBefore - token.LocalUtcTime.Value;
                long adjustedLocal = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + offset;
                adjustedLocalTime = DateTimeOffset.FromUnixTimeSeconds(adjustedLocal);

                // The adjusted time must lie between nbf and 30 s before exp; an offset that puts
                // it before issue is not trusted.
                if (adjustedLocal < expiration - 30 && adjustedLocal > notBefore)
                {
                    string missingTimeStatus = $"Local: {local} Expiration: {expiration} Offset: {offset} Adjusted: {adjustedLocal} ({adjustedLocalTime.Value:G})";
                    _logger.Warn($"Accounting for clock offsets, the token is not expired. {missingTimeStatus}");

                    return false;
                }
                else
                {
                    _logger.Debug($"Adjusted local time {adjustedLocalTime:G} (offset: {offset}s) still considers the token expired");
                }
            }

            return expiration < local;
        }


        /// <summary>
        /// Expects the three-part compact JWT form. It hashes "header.payload" with SHA-256 and
        /// base64url-decodes the signature, then returns true as soon as any public key verifies
        /// it. Keys lacking a modulus or exponent are skipped, and per-key exceptions are logged
        /// before the next key is tried. Failures outside the loop, such as a malformed signature,
        /// end in false.
        /// </summary>
        private async Task<bool> HasValidSignatureAsync(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            try
            {
                string[] tokenParts = token.Split('.');
                if (tokenParts.Length != 3)
                {
                    return false;
                }

                // The token manager's in-memory keys take precedence, and the repository copy is
                // used only when none are cached.
                var keys = _tokenManager.CachedPublicKeys ?? await _accountRepository.GetPublicKeysAsync();
                using var sha256 = SHA256.Create();
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes($"{tokenParts[0]}.{tokenParts[1]}"));
                byte[] signature = FromBase64Url(tokenParts[2]);

                foreach (var publicKey in keys.Keys)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(publicKey.N) || string.IsNullOrEmpty(publicKey.E))
                        {
                            _logger.Error("Public key is missing data required to validate signature");
                            continue;
                        }

                        using RSA rsa = RSA.Create();
                        rsa.ImportParameters(new RSAParameters
                        {
                            Modulus = FromBase64Url(publicKey.N),
                            Exponent = FromBase64Url(publicKey.E)
                        });

                        var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                        deformatter.SetHashAlgorithm("SHA256");

                        if (deformatter.VerifySignature(hash, signature))
                        {
                            return true;
                        }
                    }
                    catch (Exception innerEx)
                    {
                        _logger.Error("Failed to validate public key signature", innerEx);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Signature could not be validated on token");
                _logger.Error($"Failed to validate license token signature", ex);
            }

            return false;
        }

        /// <summary>
        /// The result holds only assignments the remote reported. For each one that also exists
        /// locally, the local token is carried over when a token can still be obtained for it or it
        /// is selected, and a local selection is kept. Each match awaits HasValidRefreshTokenAsync,
        /// so merging may trigger token refreshes.
        /// </summary>
        private async Task<IReadOnlyList<LicenseAssignment>> MergeLocalAndRemoteLicenseAssignmentsAsync(
            IReadOnlyList<LicenseAssignment> local,
            IEnumerable<LicenseAssignment> remote)
        {
            var assignments = new List<LicenseAssignment>();

            foreach (var newAssignment in remote)
            {
                var oldAssignment = local.FirstOrDefault(al => al.LicenseAssignmentId == newAssignment.LicenseAssignmentId);

                if (oldAssignment != null)
                {
                    var hasValidRefreshToken = await HasValidRefreshTokenAsync(oldAssignment.UserAccountId, oldAssignment.LicenseAssignmentId);

                    if (hasValidRefreshToken || oldAssignment.IsSelected)
                    {
                        // Use the local token if it is valid or is the current user's selected license assignment
                        newAssignment.LicenseToken = oldAssignment.LicenseToken;
                    }

                    if (oldAssignment.IsSelected)
                    {
                        newAssignment.SelectLicenseAssignment();
                    }
                }

                assignments.Add(newAssignment);
            }

            return assignments;
        }

        /// <summary>
        /// Raises ActivateSubscriptionTrialCompleted with the outcome either way, and rethrows
        /// failures so StartTrialSubscriptionAsync stops before polling.
        /// </summary>
        private async Task ActivateTrialSubscriptionAsync(string userAccountId)
        {
            try
            {
                var token = await _authenticationService.GetTokenSilentAsync(userAccountId, false);
                await _tokenManager.ActivateTrialSubscriptionAsync(token);

                await RaiseActivateTrialSubscriptionCompleted(true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                await RaiseActivateTrialSubscriptionCompleted(false);
                throw;
            }
        }

        /// <summary>
        /// Polls up to five times, waiting 0, 1, 2, 3 and 4 seconds before the successive retries,
        /// about 10 s in total. The first assignment found, whichever it is, is passed to
        /// AcquireLicenseTokenAsync. If none appears it throws InvalidOperationException, and an
        /// offline fetch just returns without updating the list.
        /// </summary>
        private async Task SelectTrialLicense(string userAccountId)
        {
            var tries = 0;
            IReadOnlyList<LicenseAssignment> assignments;
            do
            {
                await FetchLicenseAssignmentsAsync(userAccountId);
                assignments = await GetLicenseAssignmentsByUserIdAsync(userAccountId);
                if (assignments.Any())
                {
                    var assignmentId = assignments.First().LicenseAssignmentId;
                    await AcquireLicenseTokenAsync(userAccountId, assignmentId);
                    return;
                }
                // this span could possibly be bigger, but the priority is to get to the trial as speedily as possible
                await Task.Delay(1000 * tries);
                tries++;
            } while (!assignments.Any() && tries < 5);
            throw new InvalidOperationException("Could not select trial license");
        }

        /// <summary>
        /// Restores base64 padding and the standard alphabet. A length of 22 gives 22 % 4 = 2, so
        /// "==" is appended to reach 24. A length with remainder 1 gets "===", which
        /// Convert.FromBase64String rejects with a FormatException.
        /// </summary>
        private static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0
                ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/").Replace("-", "+");

            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Identifies this device by machine id, device name and platform string, and these values
        /// are also how LogoutUserAsync and DeactivateLicenseAsync recognise the current machine.
        /// </summary>
        private CreateLicenseTokenRequest CreateRequest(string assignmentId)
        {
            string machineId = _machineIdProvider.GetMachineId();
            string platform = _app.Platform.ToString();
            string friendlyName = _machineIdProvider.GetDeviceName();

            // Leave blank on purpose so the backend decides for itself
            string accessedBy = "";

            return new CreateLicenseTokenRequest(assignmentId, friendlyName, machineId, platform, accessedBy);
        }

        /// <summary>
        /// Fetches the current public keys and persists them in the repository. Failures are only
        /// logged, so callers carry on with whatever keys were cached before.
        /// </summary>
        private async Task UpdateJwks()
        {
            try
            {
                var keys = await _tokenManager.FetchLicenseTokenPublicKeys().ConfigureAwait(false);
                await _accountRepository.UpdateLicenseTokenPublicKeys(keys).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Each raise helper calls InvokeAsync only when a handler is attached and awaits it, so a
        /// caller resumes only after the returned task completes.
        /// </summary>
        private async Task RaiseActiveAccountChanged()
        {
            if (ActiveAccountChanged != null)
            {
                await ActiveAccountChanged.InvokeAsync(this, new AsyncEventArgs());
            }
        }

        /// <summary>
        /// Set only by RefreshActiveUserAccount; it can lag behind the repository until that method
        /// runs again.
        /// </summary>
        public UserAccount ActiveAccount { get; private set; }

        private async Task RaiseSelectedLicenseChanged()
        {
            if (SelectedLicenseChanged != null)
            {
                await SelectedLicenseChanged.InvokeAsync(this, new AsyncEventArgs());
            }
        }

        private async Task RaiseLicenseAssignmentsUpdated()
        {
            if (LicenseAssignmentsUpdated != null)
            {
                await LicenseAssignmentsUpdated.InvokeAsync(this, new AsyncEventArgs());
            }
        }

        private async Task RaiseAuthenticationSucceeded()
        {
            if (AuthenticationSucceeded != null)
            {
                await AuthenticationSucceeded.InvokeAsync(this, new AsyncEventArgs());
            }
        }

        private async Task RaiseAcquireLicenseCompleted(bool succeeded)
        {
            if (AcquireLicenseCompleted != null)
            {
                await AcquireLicenseCompleted.InvokeAsync(this, new AcquireLicenseEventArgs(succeeded));
            }
        }

        private async Task RaiseActivateTrialSubscriptionCompleted(bool succeeded)
        {
            if (ActivateSubscriptionTrialCompleted != null)
            {
                await ActivateSubscriptionTrialCompleted.InvokeAsync(this, new ActivateSubscriptionTrialEventArgs(succeeded));
            }
        }

        private async Task RaiseDeviceOfflineDetected(string message)
        {
            if (DeviceOfflineDetected != null)
            {
                await DeviceOfflineDetected.InvokeAsync(this, new DeviceOfflineDetectedEventArgs(message));
            }
        }

        private async Task RaiseTokenRefreshFailed(string message, InvalidOperationException ex)
        {
            if (TokenRefreshFailed != null)
            {
                await TokenRefreshFailed.InvokeAsync(this, new TokenRefreshFailedEventArgs(message, ex));
            }
        }

        /// <summary>
        /// Releases only the refresh semaphore, so no refresh can run after disposal.
        /// </summary>
        public void Dispose()
        {
            _semaphoreSlim.Dispose();
        }
    }
}
