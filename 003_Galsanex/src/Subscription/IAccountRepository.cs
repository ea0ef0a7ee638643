/*
 * Storage contract for user accounts and the data tied to them, keyed by user id: licence tokens,
 * licence assignments, the selected assignment and the active account. It also holds the
 * licence-token public keys.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.Subscription
{
    public interface IAccountRepository
    {
        Task AddUserAccountAsync(UserAccount account);

        Task AddLicenseTokenAsync(string userId, LicenseToken licenseToken);

        Task UpdateLicenseTokenAsync(string userId, LicenseToken licenseToken);

        /// <summary>
        /// Writes all of a user's assignments in one batch.
        /// </summary>
        Task AddOrUpdateLicenseAssignmentsAsync(string userId, IReadOnlyList<LicenseAssignment> assignments);

        Task<IEnumerable<UserAccount>> GetUserAccountsAsync();

        Task<UserAccount> GetActiveUserAccountAsync();

        Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId);

        Task<IReadOnlyList<LicenseAssignment>> GetLicenseAssignmentsByUserIdAsync(string userId);

        Task SetSelectedLicenseAssignmentAsync(string userId, string assignmentId);

        Task SetActiveAccountAsync(string userId);

        Task RemoveUserAccountAsync(string userId);

        Task RemoveAllUserAccountsAsync();

        Task RemoveLicenseTokenAsync(string userAccountId, string licenseAssignmentId);

        /// <summary>
        /// Public keys take no user id, so one set serves all accounts, unlike tokens and
        /// assignments.
        /// </summary>
        Task UpdateLicenseTokenPublicKeys(PublicKeys keys);

        Task<PublicKeys> GetPublicKeysAsync();
    }
}
