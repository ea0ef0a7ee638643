using Galsanex.Subscription;
using Mvvm.Core.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using System;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.Auth;

/// <summary>
/// Shows a notification to the user that they need to sign in or upgrade their license.
/// </summary>
public static class LicenseRequiredNotification
{
    /// <summary>
    /// Shows a notification to the user that they need to sign in or upgrade for their license.
    /// </summary>
    /// <param name="accountManager">used to authenticate the user</param>
    /// <param name="notificationMessage">default is "To access this feature,<br>upgrade your license or sign in to your corporate license."</param>
    /// <param name="notificationType">default is User</param>
    /// <param name="requiredScope">if not null, uses it to determine whether <tt>accountManager</tt> needs to be shown</param>
    /// <returns>the notification</returns>
    public static async Task<Notification> DetermineAndShow(
        IAccountManager accountManager,
        string notificationMessage = null,
        NotificationType notificationType = NotificationType.UserAction,
        LicenseScope? requiredScope = default(LicenseScope)
    )
    {
        // A null account manager always counts as unlicensed. When a scope is given and the user
        // lacks it, EnsureScopes still runs as a fallback, so either check can confirm the
        // license.
        bool licenseConfirmed = accountManager is not null
            && ((requiredScope.HasValue && await accountManager.HasScopeAsync(requiredScope.Value))
                || await accountManager.EnsureScopes());

        // Returning null means no notification was shown and the caller may proceed.
        if ( licenseConfirmed )
            return null;

        // The caption only appears in user-action dialogs; toasts and banners ignore it.
        var caption = StringResources.License_NoAccessAvailable;

        // Show a toast to let user know
        return await Show(notificationMessage ?? StringResources.License_NoAccessMessage, caption, notificationType, accountManager);
    }


    /// <summary>
    /// Shows a notification letting the user know about the correct notification style
    /// </summary>
    /// <param name="msg">the notification's message</param>
    /// <param name="caption">the notification's caption</param>
    /// <param name="type">the notification's type</param>
    /// <returns>the notification</returns>
    public static async Task<Notification> Show(string msg, string caption, NotificationType type)
    {
        // Passes no account manager and no action, so no sign-in button is offered.
        return await Show(msg, caption, type, null, null);
    }


    /// <summary>
    /// Shows a notification letting the user know about the correct notification style
    /// </summary>
    /// <param name="msg">the notification's message</param>
    /// <param name="caption">the notification's caption</param>
    /// <param name="type">the notification's type</param>
    /// <param name="accountManager">account manager enabling quick authentication. can be <tt>null</tt></param>
    /// <returns>the notification</returns>
    internal static async Task<Notification> Show(string msg, string caption, NotificationType type, IAccountManager accountManager)
    {
        // Passes a null action so the account-manager branch decides whether a sign-in button
        // appears.
        return await Show(msg, caption, type, accountManager, null, null);
    }


    /// <summary>
    /// Shows a notification letting the user know about the correct notification style
    /// </summary>
    /// <param name="msg">the notification's message</param>
    /// <param name="caption">the notification's caption</param>
    /// <param name="type">the notification's type</param>
    /// <param name="actionMsg">the action message</param>
    /// <param name="action">optional callback</param>
    internal static async Task<Notification> Show(string msg, string caption, NotificationType type, string actionMsg, Func<Task> action = null)
    {
        // A supplied action takes priority over any account manager, so none is passed here.
        return await Show(msg, caption, type, null, actionMsg, action);
    }


    /// <summary>
    /// Shows a notification letting the user know about the correct notification style
    /// </summary>
    /// <param name="msg">the notification's message</param>
    /// <param name="caption">the notification's caption</param>
    /// <param name="type">the notification's type</param>
    /// <param name="accountManager">account manager enabling quick authentication. can be <tt>null</tt></param>
    /// <param name="actionMsg">the action message</param>
    /// <param name="action">optional callback</param>
    private static async Task<Notification> Show(string msg, string caption, NotificationType type, IAccountManager accountManager, string actionMsg, Func<Task> action) {
        // A custom action replaces the sign-in button for every type, and unlike the sign-in path
        // the banner here also gets action and dismiss buttons.
        if ( action is not null ) {
            switch ( type ) {
                case NotificationType.System:
                case NotificationType.Toast:
                    // Toasts get no caption, only the message and one action.
                    return await ToastNotification.ShowWarning( msg, null,
                        NotificationAction.ForAction( action, actionMsg, true ) );
                case NotificationType.UserAction:
                case NotificationType.User:
                case NotificationType.Ask:
                    return await UserNotification.ShowWarning( msg, caption,
                        NotificationAction.ForAction( action, actionMsg, true ),
                        NotificationAction.NoOp( StringResources.Cancel ) );
                case NotificationType.Banner:
                    return await BannerNotification.ShowWarning( msg, NotificationAction.ForAction( action, actionMsg, true ),
                        NotificationAction.NoOp( StringResources.Dismiss ) );

                default:
                    // Rejects enum values outside the handled types, including any added later.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        switch ( type )
        {
            case NotificationType.System:
            case NotificationType.Toast:
                if ( accountManager is not null ) {
                    // The sign-in action awaits authentication; its result is not inspected here.
                    return await ToastNotification.ShowWarning(msg, null,
                        NotificationAction.ForAction(async () => { await accountManager.AuthenticateUserAsync(); }, StringResources.SignIn,
                            true));
                }

                // Without an account manager there is nothing to sign in with, so the toast
                // carries no action.
                return await ToastNotification.ShowWarning(msg, null, null);

            case NotificationType.UserAction:
            case NotificationType.User:
            case NotificationType.Ask:
                if ( accountManager is not null ) {
                    return await UserNotification.ShowWarning(msg, caption,
                        NotificationAction.ForAction(async () => { await accountManager.AuthenticateUserAsync(); }, StringResources.SignIn,
                            true),
                        NotificationAction.NoOp( StringResources.Cancel ) );
                }

                return await UserNotification.ShowWarning(msg, caption);

            case NotificationType.Banner:
                // The banner branch never offers sign-in, even when an account manager is present,
                // and shows as an error rather than a warning.
                var banner = new BannerNotification(msg, NotificationSeverity.Error, null, null);
                await banner.Show();
                return banner;

            default:
                // Same guard as above for types this method does not handle.
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }
}
