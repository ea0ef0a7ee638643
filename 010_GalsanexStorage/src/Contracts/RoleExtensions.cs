using DorneBex.DataSync;

namespace Galsanex.Storage
{
    /// <summary>
    /// Maps a <see cref="Role"/> to the <see cref="Permissions"/> it grants.
    /// </summary>
    public static class RoleExtensions
    {
        public static Permissions GetPermissions(this Role role) => role switch
        {
            Role.Viewer or Role.Read => Permissions.Read,
            Role.Writer => Permissions.WriterRole,
            Role.Editor => Permissions.EditorRole,
            Role.ProjectManager or Role.ProjectAdmin or Role.Admin or Role.Owner or Role.SuperAdmin => Permissions.AdminRole,
            _ => Permissions.None
        };

        /// <summary>
        /// True when the role grants every part of <paramref name="permission"/>.
        /// </summary>
        public static bool HasPermission(this Role role, Permissions permission) => role.GetPermissions().HasFlag(permission);

        /// <summary>
        /// True when the role may change the project's template (the admin roles).
        /// </summary>
        public static bool CanEditTemplate(this Role role) => role.HasPermission(Permissions.ViewEditTemplate);
    }
}
