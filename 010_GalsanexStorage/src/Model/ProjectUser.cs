/*
 * A project member held in the cached storage. It is built either from a stored ProjectUserEntity
 * or from plain values, and it is refreshed in place by OnUpdate. OnUpdate reports whether the
 * name, email or role changed.
 */
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model;

/// <summary>
///     A member of the project and the <see cref="Role"/> they hold.
/// </summary>
public record ProjectUser : GalsanexObject, IProjectUser
{
    /// <summary>
    ///     The user of projects kept only on this device.
    /// </summary>
    public static ProjectUser LocalUser { get; } = new ProjectUser("local", "Local user", string.Empty, Role.Owner);

    protected override Type EqualityContract => typeof(ProjectUser);

    internal ProjectUser(ProjectUserEntity entity) : base(GalsanexDataType.ProjectUser, entity.Id)
    {
        Update(entity);
    }

    public ProjectUser(string id, string name, string email, Role role = Role.Read) : base(GalsanexDataType.ProjectUser, id)
    {
        Name = name;
        Email = email;
        Role = role;
    }

    public string Name { get; private set; }

    public string Email { get; private set; }

    public Role Role { get; private set; }

    internal override bool AllExistingRelatedObjectsAreActive => true;

    internal override bool OnUpdate(GalsanexEntityBase entity, ICachedDataStorage storage) => Update((ProjectUserEntity)entity);

    private bool Update(ProjectUserEntity entity)
    {
        var role = ((IProjectUser)entity).Role;
        // When all three values match, nothing is changed and false is returned, so callers can
        // tell a real change from a repeated update.
        if (Name == entity.Name && Email == entity.Email && Role == role)
        {
            return false;
        }

        Name = entity.Name;
        Email = entity.Email;
        Role = role;
        return true;
    }

    /// <summary>
    /// Uses only the base hash, so Name, Email and Role are left out. The hash therefore stays the
    /// same when OnUpdate changes them.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();
}
