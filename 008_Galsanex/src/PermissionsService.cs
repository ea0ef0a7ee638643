/*
 * Checks and requests location permission through Xamarin.Essentials, and leaves Bluetooth
 * requests to platform subclasses. RequestLocationPermission(required, token) first reads the
 * current state with GetCurrentLocationPermission. It returns early when that state is Denied or
 * already sufficient. Otherwise it prompts directly, or first shows a rationale notification whose
 * OK action starts the platform prompt. After the prompt it reads the state again and uses
 * HasRequiredLocationPermission to choose between the granted level and Denied. The static helpers
 * run Essentials calls on the main thread and map PermissionStatus values onto
 * GeoLocatorPermission.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorroMex; using GARRINIX.Android;
using Mvvm.Core.Notification;
using Galsanex.Properties;
using Xamarin.Essentials;

namespace Galsanex
{
    /// <summary>
    /// Base implementation for checking and requesting permissions on mobile platforms.
    /// </summary>
    public abstract class PermissionsService : IPermissionsService
    {
        /// <summary>
        /// Requests Bluetooth permission from the user.
        /// </summary>
        /// <param name="cancellationToken">Optional <see cref="CancellationToken"/>.</param>
        /// <returns>A <see cref="BluetoothPermission"/> specifying if permission is given to use Bluetooth.</returns>
        public abstract Task<BluetoothPermission> RequestBluetoothPermission(CancellationToken? cancellationToken = default);

        /// <summary>
        /// Requests location permission from the user, showing a rationale or a hint
        /// to enable location services in settings where needed.
        /// </summary>
        /// <param name="requiredPermission">
        /// The <see cref="GeoLocatorPermission"/> required by the caller.  Cannot be
        /// <see cref="GeoLocatorPermission.Denied"/>.  Defaults to
        /// <see cref="GeoLocatorPermission.WhileUsingApp"/>.
        /// </param>
        /// <param name="cancellationToken">
        /// Task cancellation token.
        /// </param>
        /// <returns>
        /// A <see cref="GeoLocatorPermission"/> indicating the granted permission or
        /// <see cref="GeoLocatorPermission.Denied"/> if the required permission was denied.
        /// </returns>
        public async Task<GeoLocatorPermission> RequestLocationPermission(
            GeoLocatorPermission? requiredPermission = GeoLocatorPermission.WhileUsingApp,
            CancellationToken? cancellationToken = default)
        {
            // A null argument falls back to WhileUsingApp, so passing null explicitly behaves the
            // same as leaving the parameter out.
            var innerRequiredPermission =
                    requiredPermission ?? GeoLocatorPermission.WhileUsingApp;

            if (innerRequiredPermission == GeoLocatorPermission.Denied)
            {
                throw new ArgumentException("The required permission cannot be denied");
            }

            var innerCancellationToken = cancellationToken ?? CancellationToken.None;

            var currentPermission = await GetCurrentLocationPermission()
                                          .ConfigureAwait(false);

            // A Denied state returns at once without prompting again; on iOS the user is first
            // told to turn location on in Settings, and that notification is awaited before
            // returning.
            if (currentPermission == GeoLocatorPermission.Denied)
            {
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    await UserNotification.Show(
                                                  StringResources.EnableLocationServicesInSettingsMessage,
                                                  StringResources.LocationPermission,
                                                  NotificationSeverity.Information,
                                                  NotificationPriority.Normal
                                                 );
                }

                return GeoLocatorPermission.Denied;
            }

            if (HasRequiredLocationPermission(innerRequiredPermission, currentPermission))
            {
                // currentPermission is non-null here, because HasRequiredLocationPermission
                // returns false for null, so the caller gets the actual level, for example Always
                // when only WhileUsingApp was required.
                return currentPermission ?? innerRequiredPermission;
            }

            // Cancellation is only checked from here on, so the early returns above still complete
            // when the token is already cancelled.
            innerCancellationToken.ThrowIfCancellationRequested();

            if (ShouldShowLocationRationale(innerRequiredPermission))
            {
                // Completed by whichever happens first: the OK action's prompt result or
                // exception, the Cancel action with Denied, or cancellation of the token; the
                // TrySet calls turn every later attempt into a no-op.
                var userNotificationCompletion = new TaskCompletionSource<GeoLocatorPermission>();
                UserNotification notification = null;

                // Runs the platform prompt for the OK action and moves any exception into the
                // completion source, so it surfaces from the await below rather than inside the
                // notification action.
                async Task RequestPermission()
                {
                    try
                    {
                        var permission =
                                await RequestLocationPermission(innerRequiredPermission)
                                     .ConfigureAwait(false);

                        userNotificationCompletion.TrySetResult(permission);
                    }
                    catch (Exception e)
                    {
                        userNotificationCompletion.TrySetException(e);
                    }
                }

                void UserDeniedRequest()
                {
                    userNotificationCompletion.TrySetResult(GeoLocatorPermission.Denied);
                }

                // Registered on the token: it cancels the pending wait with that token, so the
                // await below throws OperationCanceledException, and it dismisses the
                // notification.
                void Cancel()
                {
                    userNotificationCompletion.TrySetCanceled(innerCancellationToken);
                    notification.Dismiss();
                }

                var ok =
                        NotificationAction.ForAction(
                                                     RequestPermission,
                                                     StringResources.OK
                                                    );

                var cancel =
                        NotificationAction.ForAction(UserDeniedRequest, StringResources.Cancel);

                notification = await UserNotification.Show(
                                                                 StringResources.LocationServicesPermissionRationaleMessage,
                                                                 StringResources.LocationPermission,
                                                                 NotificationSeverity.Information,
                                                                 NotificationPriority.Normal,
                                                                 actions: new[] { ok, cancel }
                                                                );

                // Disposed when the method returns, so later cancellation of the token no longer
                // reaches Cancel; a token that is already cancelled runs Cancel at once.
                using var registration = innerCancellationToken.Register(Cancel);

                // Only completion matters here, not the value: the outcome is decided by
                // re-reading the system state below.
                await userNotificationCompletion.Task
                                                .ConfigureAwait(false);
            }
            else
            {
                // The returned level is not used; the re-read below decides the result.
                await RequestLocationPermission(innerRequiredPermission)
                     .ConfigureAwait(false);
            }

            innerCancellationToken.ThrowIfCancellationRequested();

            // Reads the state again after the prompt, since the user may have granted a different
            // level than the one requested.
            var updatedCurrentPermission =
                    await GetCurrentLocationPermission()
                         .ConfigureAwait(false);

            if (HasRequiredLocationPermission(innerRequiredPermission, updatedCurrentPermission))
            {
                return updatedCurrentPermission ?? innerRequiredPermission;
            }

            return GeoLocatorPermission.Denied;
        }

        /// <summary>
        /// Checks LocationAlways first and returns Always if it is granted; otherwise the
        /// LocationWhenInUse status decides. A PermissionException from either check is swallowed,
        /// and whatever status was last read, or null, is used instead.
        /// </summary>
        internal static async Task<GeoLocatorPermission?> GetCurrentLocationPermission()
        {
            PermissionStatus? status = null;

            try
            {
                var whileUsingPermission =
                        await MainThread.InvokeOnMainThreadAsync(
                                                                 Permissions
                                                                    .CheckStatusAsync<Permissions
                                                                           .LocationAlways>
                                                                )
                                        .ConfigureAwait(false);

                status = whileUsingPermission;

                if (whileUsingPermission == PermissionStatus.Granted)
                {
                    return GeoLocatorPermission.Always;
                }
            }
            catch (PermissionException) { }

            try
            {
                var locationPermission =
                        await MainThread.InvokeOnMainThreadAsync(
                                            Permissions
                                               .CheckStatusAsync<Permissions
                                                      .LocationWhenInUse>
                                           )
                                        .ConfigureAwait(false);

                status = locationPermission;
            }
            catch (PermissionException)
            {
            }

            // Example: LocationAlways denied and LocationWhenInUse granted gives WhileUsingApp; if
            // the second check throws, the first status, for example Denied, is kept. Any other
            // status such as Unknown, or both checks throwing, yields null, meaning the state is
            // not known.
            return status switch
            {
                    { } s when s == PermissionStatus.Granted => GeoLocatorPermission
                            .WhileUsingApp,
                    { } s when s == PermissionStatus.Denied  => GeoLocatorPermission.Denied,
                    _                                        => null
            };
        }

        /// <summary>
        /// Always satisfies both requirements, WhileUsingApp satisfies only WhileUsingApp; null or
        /// Denied never satisfies anything, and any other required value returns false.
        /// </summary>
        internal static bool HasRequiredLocationPermission(
                GeoLocatorPermission        r,
                GeoLocatorPermission? actual)
        {
            if (actual == GeoLocatorPermission.Denied || actual is null)
            {
                return false;
            }

            switch (r)
            {
                case GeoLocatorPermission.WhileUsingApp:
                    return actual is GeoLocatorPermission.Always
                                  or GeoLocatorPermission.WhileUsingApp;
                case GeoLocatorPermission.Always:
                    return actual == GeoLocatorPermission.Always;
            }

            return false;
        }

        /// <summary>
        /// Prompts for exactly the requested level and maps every status other than Granted to
        /// Denied; Denied as input throws, matching the public overload.
        /// </summary>
        internal static async Task<GeoLocatorPermission> RequestLocationPermission(
                GeoLocatorPermission permission)
        {
            switch (permission)
            {
                case GeoLocatorPermission.Denied:
                    throw new ArgumentException("The required permission cannot be denied");
                case GeoLocatorPermission.Always:

                    var alwaysStatus = await MainThread.InvokeOnMainThreadAsync(
                                                  Permissions
                                                     .RequestAsync<Permissions
                                                            .LocationAlways>
                                                 )
                                            .ConfigureAwait(false);

                    return alwaysStatus switch
                    {
                            PermissionStatus.Granted => GeoLocatorPermission.Always,
                            _                        => GeoLocatorPermission.Denied
                    };
                case GeoLocatorPermission.WhileUsingApp:

                    var whenInUseStatus = await MainThread.InvokeOnMainThreadAsync(
                                                  Permissions
                                                     .RequestAsync<Permissions
                                                            .LocationWhenInUse>
                                                 )
                                            .ConfigureAwait(false);

                    return whenInUseStatus switch
                    {
                            PermissionStatus.Granted => GeoLocatorPermission.WhileUsingApp,
                            _                        => GeoLocatorPermission.Denied
                    };
                default: throw new ArgumentOutOfRangeException(nameof(permission), permission, null);
            }
        }

        /// <summary>
        /// Asks Essentials whether a rationale should be shown for the Essentials permission that
        /// matches the required level; Denied and unknown values throw, the same validation as the
        /// other helpers.
        /// </summary>
        internal static bool ShouldShowLocationRationale(GeoLocatorPermission r) =>
                r switch
                {
                        GeoLocatorPermission.Denied =>
                                throw new ArgumentException(
                                       "The required permission cannot be denied"),
                        GeoLocatorPermission.WhileUsingApp =>
                                Permissions.ShouldShowRationale<Permissions.LocationWhenInUse>(),
                        GeoLocatorPermission.Always =>
                                Permissions.ShouldShowRationale<Permissions.LocationAlways>(),
                        _ => throw new ArgumentOutOfRangeException(nameof(r), r, null)
                };
    }
}
