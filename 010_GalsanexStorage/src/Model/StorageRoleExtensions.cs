using DorneBex.DataSync;

namespace Galsanex.Storage.Model;

/// <summary>
/// Extensions for storage to handle roles.
/// </summary>
public static class StorageRoleExtensions
{
    /// <summary>
    /// Returns true if the user has the requested permissions.
    /// </summary>
    /// <param name="permission">The permission to test.</param>
    /// <param name="user">The user to test. May be null</param>
    /// <returns>
    /// True if the user has permissions; false otherwise.
    /// </returns>
    public static bool HasPermission(this IProjectUser? user, Permissions permission)
    {
        // A null user has no permissions, so the method returns false instead of throwing.
        if (user == null)
        {
            return false;
        }

        // HasFlag needs every bit of permission set, so a combined value requires all its parts,
        // and a zero value is true for any user.
        return user.Role.GetPermissions().HasFlag(permission);
    }
}
