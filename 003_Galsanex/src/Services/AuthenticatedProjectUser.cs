/*
 * Wraps a licensing account as a project user with a role fixed at construction; the id, email and
 * name are read from the wrapped account on each access.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Licensing.Model;
using Galsanex.Model;

namespace Galsanex.Services
{
    /// <summary>
    /// A project user who is also a licensed user.
    /// </summary>
    public class AuthenticatedProjectUser : IProjectUser, IGalsanexData
    {
        public UserAccount UserAccount { get; }

        public AuthenticatedProjectUser(UserAccount userAccount, Role role)
        {
            UserAccount = userAccount;
            Role = role;
        }

        /// <summary>
        /// Two instances wrapping the same account report the same Id, whatever their roles.
        /// </summary>
        public string Id => UserAccount.UserAccountId;

        public GalsanexDataType EntityType => GalsanexDataType.ProjectUser;

        public string Email => UserAccount.Email;

        public string Name => UserAccount.FullName;

        public Role Role { get; }
    }
}
