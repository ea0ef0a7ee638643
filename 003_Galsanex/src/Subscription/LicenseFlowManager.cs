/*
 * Turns account and license events from the account manager into alerts, toasts and selection
 * dialogs, and runs a one-time startup check of sign-in and license state. The constructor
 * subscribes handlers to seven account manager events and Dispose removes the same seven, so an
 * instance keeps reacting until it is disposed. RunStartupFlowAsync either prompts for sign-in or
 * validates the selected license. A startup flag, true from construction until that method
 * finishes, makes several paths pick a different notification. Most license paths end by checking
 * the user's valid licenses for ones that will expire soon.
 */
using Galsanex.Exceptions;
using Galsanex.Ioc;
using Galsanex.Model;
using LorroMex.Logging;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace Galsanex.Subscription
{
    public class LicenseFlowManager : ILicenseFlowManager, IDisposable
    {
        private readonly IAccountManager _accountManager;
        private readonly INotificationService _notificationService;
        private readonly ILogger _logger;
        private readonly IAnalytics _analytics;
        /// <summary>
        /// True from construction until RunStartupFlowAsync completes. While true, license
        /// validation shows full dialogs for missing, expired or deactivated selections; once
        /// false, those checks stay quiet or use toasts, and token refresh failures reload the
        /// account before choosing an alert.
        /// </summary>
        private bool _isApplicationStartup;

        public LicenseFlowManager(IAccountManager accountManger, INotificationService notificationService, ILogger logger, IAnalytics analytics)
        {
            _accountManager = accountManger;
            _notificationService = notificationService;
            _logger = logger;
            _analytics = analytics;

            _isApplicationStartup = true;

            // Handlers are registered here and removed in Dispose with the same seven pairs; any
            // event added here needs a matching removal there, or the manager keeps a reference to
            // this instance.
            _accountManager.AuthenticationSucceeded += OnAuthenticationSucceeded;
            _accountManager.LicenseAssignmentsUpdated += OnLicenseAssignmentsUpdated;
            _accountManager.DeviceLimitReached += OnDeviceLimitReached;
            _accountManager.AcquireLicenseCompleted += OnAcquireLicenseCompleted;
            _accountManager.ActivateSubscriptionTrialCompleted += OnActivateSubscriptionTrialCompleted;
            _accountManager.DeviceOfflineDetected += OnDeviceOfflineDetected;
            _accountManager.TokenRefreshFailed += OnTokenRefreshFailed;
        }

        public async Task RunStartupFlowAsync()
        {
            try
            {
                _logger.Debug($"Running startup flow");

                // A null account and an account with a null id both leave userAccountId null, and
                // both are treated as signed out.
                string userAccountId = (await _accountManager.RefreshActiveUserAccount())?.UserAccountId;

                if (userAccountId == null)
                {
                    _logger.Debug($"User not signed in");

                    var isOnline = await _accountManager.IsOnline();

                    // Only the online alert offers a Log In action, which runs
                    // AuthenticateUserAsync; the offline alert is informational and has no
                    // follow-up.
                    if (isOnline)
                    {
                        await _notificationService.ShowWarningAlert(
                            "User account not found",
                            "You are not logged in",
                            "Log In",
                            "Skip",
                            AuthenticateUserAsync
                        );
                    }
                    else
                    {
                        await _notificationService.ShowWarningAlert(
                            "User account not found",
                            "No user account was found and device is currently offline"
                        );
                    }

                    // Returns without any license check; the finally block still clears the
                    // startup flag.
                    return;
                }

                // Reached only when an account id exists, so ShowLicenseValidationNotifications
                // will not hit its own null-id throw unless the account changes between the two
                // refreshes.
                await ShowLicenseValidationNotifications();
            }
            catch (AccountTokenNotAvailableException e)
            {
                // A missing token sends the user straight into sign-in rather than showing a
                // license alert; every other exception below is logged and not rethrown.
                _logger.Warn($"User needs to re-sign in", e);

                await AuthenticateUserAsync();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                // Cleared on success, early return and exception alike, so every later
                // event-driven check takes the non-startup branches.
                _isApplicationStartup = false;
            }
        }

        private async Task AuthenticateUserAsync()
        {
            _logger.Debug($"Running authentication flow");

            // The progress indicator is created before the try so the finally block can always
            // hide it, even when authentication throws; such failures are logged and not rethrown.
            var progress = await _notificationService.ShowProgress("Authenticating user", false);

            try
            {
                await _accountManager.AuthenticateUserAsync();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                await progress.Hide();
            }
        }

        /// <summary>
        /// After sign-in, picks a license from the account's Valid assignments: none leads to a
        /// trial offer, exactly one is acquired automatically, and several open the license list.
        /// For example, three assignments with one Valid acquire that one without asking. The
        /// expiring-license check runs afterward in every case.
        /// </summary>
        private async Task ShowSuccessfulAuthenticationNotifications()
        {
            var userAccount = await _accountManager.RefreshActiveUserAccount();
            var userAccountId = userAccount?.UserAccountId;

            if (userAccountId == null)
            {
                // Thrown to the caller, which here is args.HandleAsync in
                // OnAuthenticationSucceeded.
                throw new InvalidOperationException();
            }

            var selectedLicense = userAccount?
                .LicenseAssignments?
                .Where(la => la.Status == LicenseAssignmentStatus.Valid)
                .ToList();

            // This is a nullable bool: null when the account has no assignment list, which
            // GetValueOrDefault(false) treats the same as having no valid licenses.
            var validLicenseAssignments = selectedLicense?.Any();

            if (!validLicenseAssignments.GetValueOrDefault(false))
            {
                await _notificationService.ShowWarningAlert(
                    "No licenses found",
                    "We could not find any licenses associated with this account",
                    "Start Trial",
                    "Dismiss",
                    () => _notificationService.ShowTrialActivation(userAccountId)
                );
            }
            else if (selectedLicense.Count == 1)
            {
                _logger.Debug($"Automatically selecting the only available license assignment for this user");
                var licenseAssignmentId = selectedLicense[0].LicenseAssignmentId;
                await _accountManager.AcquireLicenseTokenAsync(userAccountId, licenseAssignmentId);
            }
            else
            {
                await _notificationService.ShowLicenseList(userAccountId, null);
            }

            await ShowExpiringLicensesNotificationsAsync(userAccountId);
        }

        private async Task ShowAcquireLicenseSucceededNotification()
        {
            await _notificationService.ShowSuccessToast("License was successfully activated");
        }

        private async Task ShowDeviceLimitReachedNotification(string userAccountId, string licenseAssignmentId)
        {
            // The analytics event is recorded before the alert, so it is logged whether or not the
            // user goes on to deactivate a device.
            _analytics.TrackEvent("device-limit-reached", new Dictionary<string, string>()
            {
                { "user", userAccountId },
                { "license", licenseAssignmentId }
            });

            // Confirming starts the device removal flow for this license; cancelling shows the
            // same toast as a failed acquisition.
            await _notificationService.ShowWarningAlert(
                "Device limit reached",
                "You have reached the limit of active devices for this license. Would you like to deactivate a license from another device, and request one for this device?",
                "Deactivate Device",
                "Cancel",
                () => RunDeviceRemovalFlowAsync(userAccountId, licenseAssignmentId),
                () => _notificationService.ShowWarningToast("Could not activate selected license")
            );
        }

        private async Task ShowAcquireLicenseFailedNotification()
        {
            await _notificationService.ShowWarningToast("Could not activate selected license");
        }

        /// <summary>
        /// Checks the selected license and picks a notification. With no selection, it offers
        /// selection or a trial, but only at startup. An expired selection is deactivated and
        /// reported. A selection whose refresh token is no longer valid is deactivated, then
        /// reported by alert at startup or by toast afterward. A healthy selection only triggers
        /// the expiring-license check, and only at startup.
        /// </summary>
        private async Task ShowLicenseValidationNotifications()
        {
            _logger.Debug($"Checking license state");

            var userAccountId = (await _accountManager.RefreshActiveUserAccount())?.UserAccountId;

            if (userAccountId == null)
            {
                throw new InvalidOperationException();
            }

            // Assignments are fetched from the account manager here, unlike
            // ShowSuccessfulAuthenticationNotifications, which reads them from the refreshed
            // account object.
            var licenseAssignments = await _accountManager.GetLicenseAssignmentsByUserIdAsync(userAccountId);


            // If more than one assignment is flagged as selected, the first one in the list wins.
            var selectedLicense = licenseAssignments.FirstOrDefault(la => la.IsSelected);

            if (selectedLicense == null)
            {
                var availableLicenseAssignments = licenseAssignments
                    .Where(la => la.Status == LicenseAssignmentStatus.Valid);

                var validLicenseAssignments = availableLicenseAssignments.Any();

                // When no license is selected and startup has finished, neither branch matches and
                // nothing is shown.
                if (validLicenseAssignments && _isApplicationStartup)
                {
                    // The count comes from the Valid filter, e.g. two valid assignments give "(2
                    // found)"; the offline check then replaces the whole caption.
                    var caption = $"Please select an existing license ({availableLicenseAssignments.Count()} found) to enable all features";

                    if (! await _accountManager.IsOnline())
                    {
                        caption = "You have not selected a license, and the device currently offline. Would you like to select a previously activated license?";
                    }

                    await _notificationService.ShowWarningAlert(
                        "No license has been selected",
                        caption,
                        "Select license",
                        "Continue without license",
                        async () =>
                        {
                            // After the user picks from the list, the expiring check runs without
                            // the select-license view so the user is not sent back to the list.
                            await _notificationService.ShowLicenseList(userAccountId, null);
                            await ShowExpiringLicensesNotificationsAsync(userAccountId);
                        },
                        async () =>
                        {
                            // Declining selection passes showSelectLicenseView: true, so expiring
                            // licenses come with a Show Licenses action.
                            await ShowExpiringLicensesNotificationsAsync(userAccountId, showSelectLicenseView: true);
                        }
                    );
                }
                else if (!validLicenseAssignments && _isApplicationStartup)
                {
                    await _notificationService.ShowWarningAlert(
                        "No Licenses Found",
                        "We could not find any licenses associated with this account",
                        "Start Trial",
                        "Dismiss",
                        () => _notificationService.ShowTrialActivation(userAccountId)
                    );
                }
            }
            else if (selectedLicense.SubscriptionIsExpired)
            {
                // The expired license is deactivated before any alert and regardless of the
                // startup flag.
                await _accountManager.DeactivateLicenseAsync(userAccountId, selectedLicense.LicenseAssignmentId);

                // The choice dialog needs both a Valid assignment and startup; otherwise the plain
                // alert below is shown, including after startup.
                if (licenseAssignments.Any(la => la.Status == LicenseAssignmentStatus.Valid) && _isApplicationStartup)
                {
                    await _notificationService.ShowWarningAlert(
                        "Your license has expired",
                        "Your selected license has expired. Would you like to select a different one?",
                        "Select license",
                        "Dismiss",
                        async () =>
                        {
                            await _notificationService.ShowLicenseList(userAccountId, null);
                            await ShowExpiringLicensesNotificationsAsync(userAccountId);
                        },
                        async () =>
                        {
                            await ShowExpiringLicensesNotificationsAsync(userAccountId, showSelectLicenseView: true);
                        }
                    );
                }
                else
                {
                    await _notificationService.ShowWarningAlert(
                        "Your license has expired",
                        "Your selected license has expired."
                    );
                }  
            }
            else
            {
                // A selected, unexpired license is still checked for a usable refresh token for
                // this user and assignment.
                var hasValidToken = await _accountManager.HasValidRefreshTokenAsync(userAccountId, selectedLicense.LicenseAssignmentId);

                if (!hasValidToken)
                {
                    await _accountManager.DeactivateLicenseAsync(userAccountId, selectedLicense.LicenseAssignmentId);

                    if (_isApplicationStartup)
                    {
                        await _notificationService.ShowWarningAlert(
                            "Deactivated license found",
                            "Your selected license was remotely deactivated. Please reselect it or select another license.",
                            "Select license",
                            "Dismiss",
                            async () =>
                            {
                                await _notificationService.ShowLicenseList(userAccountId, null);
                                await ShowExpiringLicensesNotificationsAsync(userAccountId);
                            },
                            async () =>
                            {
                                await ShowExpiringLicensesNotificationsAsync(userAccountId, showSelectLicenseView: true);
                            }
                        );
                    }
                    else
                    {
                        await _notificationService.ShowWarningToast("Your selected license was remotely deactivated.");
                    }
                }
                else
                {
                    // A valid token after startup ends the check with no notification.
                    if (_isApplicationStartup)
                    {

                        await ShowExpiringLicensesNotificationsAsync(userAccountId, showSelectLicenseView: true);
                    }
                }
            }
        }

        private async Task RunDeviceRemovalFlowAsync(string userAccountId, string licenseAssignmentId)
        {
            try
            {
                // The device list is shown only if this fetch succeeds; a failure in either call
                // is logged and reported as a toast instead of being rethrown.
                var deviceList = await _accountManager.FetchDevicesAsync(userAccountId, licenseAssignmentId);

                await _notificationService.ShowDeviceList(userAccountId, licenseAssignmentId);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                await _notificationService.ShowWarningToast("Could not retrieved list of devices");
            }
        }

        /// <summary>
        /// Looks at the user's valid assignments flagged as expiring and does nothing when there
        /// are none. With showSelectLicenseView, one expiring license gets a caption with its name
        /// and short date, and several get a count, e.g. two give "A total of 2 licenses will
        /// expire soon", plus a Show Licenses action. Without it, only a plain count alert is
        /// shown.
        /// </summary>
        private async Task ShowExpiringLicensesNotificationsAsync(string userAccountId, bool showSelectLicenseView = false)
        {
            var availableLicenseAssignments = (await _accountManager.GetValidLicenseAssignmentsByUserIdAsync(userAccountId));
            var expiringLicenseAssignments = availableLicenseAssignments.Where(la => la.SubscriptionIsExpiring).ToList();

            if (expiringLicenseAssignments.Any())
            {
                if (showSelectLicenseView)
                {
                    string caption = expiringLicenseAssignments.Count() == 1
                        ? $"Your {expiringLicenseAssignments.First().LicenseName} will expire on {expiringLicenseAssignments.First().ExpirationDate.ToShortDateString()}"
                        : $"A total of {expiringLicenseAssignments.Count()} licenses will expire soon";

                    await _notificationService.ShowWarningAlert(
                        "Expiring Licenses",
                        caption,
                        "Show Licenses",
                        "Dismiss",
                        () => _notificationService.ShowLicenseList(userAccountId, null)
                    );
                }
                else
                {
                    await _notificationService.ShowWarningAlert(
                        "Expiring Licenses",
                        $"A total of {expiringLicenseAssignments.Count()} license(s) will expire soon"
                    );
                }
            }
        }

        /// <summary>
        /// Routes the trial result flag from the event args to a success toast or a failure alert.
        /// </summary>
        private async Task ShowActivateSubscriptionTrialCompletedNotifications(bool succeeded)
        {
            if (succeeded)
            {
                await SuccessfulSubscriptionTrialActivation();
            }
            else
            {
                await FailedSubscriptionTrialActivation();
            }
        }

        private async Task SuccessfulSubscriptionTrialActivation()
        {
            await _notificationService.ShowSuccessToast("Trial was successfully activated");
        }

        private async Task FailedSubscriptionTrialActivation()
        {
            await _notificationService.ShowWarningAlert(
                "Trial Activation Failed",
                "Could not activate trial subscription. This could be because this account already activated a trial before. For further questions, please contact customer support +1 (555) 010-0100"
            );
        }

        /// <summary>
        /// After startup, the account is reloaded first; if it has no id, the whole startup flow
        /// reruns instead of a token alert. That rerun does not set the startup flag back to true,
        /// so its license checks take the non-startup branches. At startup, userAccountId stays
        /// null and only the plain alerts below are used.
        /// </summary>
        private async Task ShowTokenRefreshFailedNotification(string message, Exception ex)
        {
            string userAccountId = null;

            if (!_isApplicationStartup)
            {
                userAccountId = (await _accountManager.RefreshActiveUserAccount())?.UserAccountId;
                if (userAccountId == null)
                {
                    await RunStartupFlowAsync();
                    return;
                }
            }

            // Only these two exception types produce an alert; any other exception type ends the
            // method silently.
            switch (ex)
            {
                case InvalidRefreshTokenException _:
                {
                    // At startup the alert has no license-list action, since userAccountId was not
                    // loaded.
                    if (_isApplicationStartup)
                    {
                        await _notificationService.ShowWarningAlert(
                            "Failed to validate license",
                            "Your license has been remotely deactivated.");
                    }
                    else
                    {
                        // The Select license action opens the list for the account id reloaded
                        // above.
                        await _notificationService.ShowWarningAlert(
                            "Failed to validate license",
                            "Your license has been remotely deactivated. Please re-activate it, or select another license.",
                            "Select license",
                            "Continue without license",
                            () => _notificationService.ShowLicenseList(userAccountId, null)
                        );
                    }

                    break;
                }
                case InvalidSubscriptionException _:
                {
                    // Same startup split as the refresh-token case, but the message points at the
                    // subscription rather than the token.
                    if (_isApplicationStartup)
                    {
                        await _notificationService.ShowWarningAlert(
                            "Failed to validate license",
                            "Your license could not be validated because its subscription is no longer valid.");
                    }
                    else
                    {
                        await _notificationService.ShowWarningAlert(
                            "Failed to validate license",
                            "Your license could not be validated because its subscription is no longer valid. Please select another license.",
                            "Select license",
                            "Continue without license",
                            () => _notificationService.ShowLicenseList(userAccountId, null));
                    }

                    break;
                }
            }
        }

        private async Task ShowDeviceOfflineToast(string message)
        {
            await _notificationService.ShowWarningToast(message);
        }

        /// <summary>
        /// Handlers are async void, as event handlers must be to await; each hands its work to
        /// args.HandleAsync rather than awaiting it directly.
        /// </summary>
        private async void OnAuthenticationSucceeded(object sender, AsyncEventArgs args)
        {
            await args.HandleAsync(ShowSuccessfulAuthenticationNotifications);
        }

        private async void OnLicenseAssignmentsUpdated(object sender, AsyncEventArgs args)
        {
            await args.HandleAsync(ShowLicenseValidationNotifications);
        }

        /// <summary>
        /// Unlike the other handlers, this one awaits the notification itself without going through
        /// args.HandleAsync.
        /// </summary>
        private async void OnDeviceLimitReached(object sender, DeviceLimitReachedEventArgs args)
        {
            await ShowDeviceLimitReachedNotification(args.UserAccountId, args.LicenseAssignmentId);
        }

        private async void OnAcquireLicenseCompleted(object sender, AcquireLicenseEventArgs args)
        {
            // The Succeeded flag chooses which notification method is handed to args.HandleAsync.
            if (args.Succeeded)
            {
                await args.HandleAsync(ShowAcquireLicenseSucceededNotification);
            }
            else
            {
                await args.HandleAsync(ShowAcquireLicenseFailedNotification);
            }
        }

        private async void OnActivateSubscriptionTrialCompleted(object sender, ActivateSubscriptionTrialEventArgs args)
        {
            // The lambda reads args.Successful when it runs, so the trial result travels with the
            // same args object that HandleAsync receives.
            await args.HandleAsync(() => ShowActivateSubscriptionTrialCompletedNotifications(args.Successful));
        }

        private async void OnDeviceOfflineDetected(object sender, DeviceOfflineDetectedEventArgs args)
        {
            await args.HandleAsync(() => ShowDeviceOfflineToast(args.Message));
        }

        private async void OnTokenRefreshFailed(object sender, TokenRefreshFailedEventArgs args)
        {
            // Both the message and the exception are passed on; the exception type decides which
            // alert ShowTokenRefreshFailedNotification shows.
            await args.HandleAsync(() => ShowTokenRefreshFailedNotification(args.Message, args.Exception));
        }

        /// <summary>
        /// Removes the seven handlers added in the constructor; after this the instance reacts to
        /// no account manager events, though RunStartupFlowAsync can still be called directly.
        /// </summary>
        public void Dispose()
        {
            _accountManager.AuthenticationSucceeded -= OnAuthenticationSucceeded;
            _accountManager.LicenseAssignmentsUpdated -= OnLicenseAssignmentsUpdated;
            _accountManager.DeviceLimitReached -= OnDeviceLimitReached;
            _accountManager.AcquireLicenseCompleted -= OnAcquireLicenseCompleted;
            _accountManager.ActivateSubscriptionTrialCompleted -= OnActivateSubscriptionTrialCompleted;
            _accountManager.DeviceOfflineDetected -= OnDeviceOfflineDetected;
            _accountManager.TokenRefreshFailed -= OnTokenRefreshFailed;
        }
    }
}
