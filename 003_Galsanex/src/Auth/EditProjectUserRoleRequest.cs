using Galsanex.Storage;

namespace Galsanex.Auth
{
    /// <summary>
    /// Gives a project member another role.
    /// </summary>
    public record EditProjectUserRoleRequest(string ProjectId, string UserId, Role Role);
}
