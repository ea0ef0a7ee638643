/*
 * Maps a user row of the galsanex_user table and gives IProjectUser a typed Role enum, while the
 * stored Role stays a plain string.
 */
using Microsoft.Datasync.Client;

namespace Galsanex.Storage.Model.Entity;

[DataTable("galsanex_user")]
record class ProjectUserEntity : GalsanexEntityBase, IProjectUser
{
    /// <summary>
    /// Role defaults to null, which the enum conversion turns into Unassigned.
    /// </summary>
    public ProjectUserEntity(string Id, string Name, string Email, string Role = null)
       : base(GalsanexDataType.ProjectUser, Id)
    {
        this.Name = Name;
        this.Email = Email;
        this.Role = Role;
    }

    public string Name { get; init; }

    public string Email { get; init; }

    public string Role { get; init; }

    #region Private constructors and methods

    // The default constructor is used for deserialization.
    internal ProjectUserEntity() : this(string.Empty, string.Empty, string.Empty) { }

    Galsanex.Storage.Role IProjectUser.Role => ConvertToEnum(Role);

    /// <summary>
    /// Tries an exact enum parse first, then falls back to trimmed lowercase words. For example,
    /// "ADMIN" fails the parse, becomes "admin" and maps to Admin. Null or unknown text yields
    /// Unassigned.
    /// </summary>
    private static Role ConvertToEnum(string role)
    {
        if (role is not null && Enum.TryParse(role, out Role r))
        {
            return r;
        }

        return role?.ToLowerInvariant().Trim() switch
        {
            "admin" or "1" => Galsanex.Storage.Role.Admin,
            "owner" or "2" => Galsanex.Storage.Role.Owner,
            "editor" => Galsanex.Storage.Role.Editor,
            "viewer" => Galsanex.Storage.Role.Viewer,
            "writer" => Galsanex.Storage.Role.Writer,
            _ => Galsanex.Storage.Role.Unassigned
        };
    }
    #endregion
}
