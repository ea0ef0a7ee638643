using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Mvvm.Core.Notification;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.Auth;

/// <summary>
/// Static definition for providing permission access validations
/// </summary>
public static class PermissionsAccessNotification
{
    /// <summary>
    /// Validates the access controls of a given permission against a user and notifies the user if access is restricted.
    /// </summary>
    /// <param name="user">The project user to check permissions for.</param>
    /// <param name="requiredPermissions">The permissions required to have access.</param>
    /// <param name="notificationMessage">The optional message shown to the user if the access is restricted.</param>
    /// <param name="notificationType">The type of notification used to show the message to the user.</param>
    /// <returns>
    /// <b>null</b> if the user has access, otherwise the notification that was shown.
    /// </returns>
    public static async Task<Notification> CheckPermissionsAndNotifyIfNecessary(this IProjectUser user, Permissions requiredPermissions, string notificationMessage = null, NotificationType notificationType = NotificationType.UserAction)
    {
        // Falls back to the default restricted-access message when none is supplied.
        string msg        = notificationMessage ?? StringResources.Permissions_NoAccessMessage;

        // HasFlag requires every requested flag, so combined permissions need all of them. A null
        // user is always treated as restricted. Passing no permissions always succeeds for a
        // non-null user.
        if ( user is not null && user.Role.GetPermissions().HasFlag(requiredPermissions) )
            return null;

        // No account manager is passed, so no sign-in action is offered; signing in does not
        // change a project role.
        return await LicenseRequiredNotification.Show(msg, StringResources.Permissions_AccessRestricted,
            notificationType);
    }
}
