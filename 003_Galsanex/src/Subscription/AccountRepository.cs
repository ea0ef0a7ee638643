/*
 * Stores user accounts and a public-keys object as indented JSON files in a ".licenses" folder
 * under the local app-data root, keeping each in memory after the first read. The constructor
 * creates both files if they are missing. Every method that changes accounts follows the same
 * path: it loads the list through the cache-or-file helper, changes an account in place, then
 * passes the whole list to UpdateAccounts, which replaces the cache and rewrites the file. Public
 * keys use a separate cache with the same read-once pattern. Adding or switching accounts
 * deactivates the current active one first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Newtonsoft.Json;
using Galsanex.Model;

namespace Galsanex.Subscription
{
    public class AccountRepository : IAccountRepository
    {
        private readonly ILogger _logger;
        private readonly string _userAccountsFile;
        private readonly string _publicKeysFile;
        /// <summary>
        /// Holds the cached accounts list; it is null until the first read, then shared by every
        /// method and replaced by UpdateAccounts.
        /// </summary>
        private List<UserAccount> _userAccounts;
        /// <summary>
        /// Holds the cached public keys; it stays null when the file content deserializes to
        /// nothing, so each later call reads the file again.
        /// </summary>
        private PublicKeys _publicKeys;

        public AccountRepository(ILocations locations, ILogger logger)
        {
            _logger = logger;
            // Both paths are fixed here and empty files are created, so later reads can open the
            // files without an existence check.
            _userAccountsFile = SetupFile(locations.LocalUserAppDataRoot, "accounts");
            _publicKeysFile = SetupFile(locations.LocalUserAppDataRoot, "publickeys");
        }

        public string UserAccountsFilePath => _userAccountsFile;

        public async Task AddUserAccountAsync(UserAccount userAccount)
        {
            _logger.Debug($"Adding user account {userAccount.Email}");
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            // If a user is already there exit early.
            if (userAccounts.Any(a => a.UserAccountId == userAccount.UserAccountId))
                return;

            // Deactivate the current active account
            userAccounts.SingleOrDefault(a => a.IsActive)?.DeactivateAccount();

            // Set the new one to active
            userAccount.ActivateAccount();
            // The new account is appended after activation, so the saved file lists it as the
            // active account.
            userAccounts.Add(userAccount);

            // Write the changes to disk
            await UpdateAccounts(userAccounts);
        }

        public async Task AddLicenseTokenAsync(string userId, LicenseToken licenseToken)
        {
            // Single below throws when userId matches no account or several, and then nothing is
            // written.
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            // Find the account the license token is to be assigned to
            userAccounts.Single(a => a.UserAccountId == userId).AddLicenseToken(licenseToken, true);

            await UpdateAccounts(userAccounts);
        }

        public async Task UpdateLicenseTokenAsync(string userId, LicenseToken licenseToken)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            // Same path as AddLicenseTokenAsync, except that AddLicenseToken gets false as its
            // second argument.
            userAccounts.Single(a => a.UserAccountId == userId).AddLicenseToken(licenseToken, false);

            await UpdateAccounts(userAccounts);
        }

        public async Task<IEnumerable<UserAccount>> GetUserAccountsAsync()
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            return userAccounts;
        }

        public async Task<UserAccount> GetActiveUserAccountAsync()
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();
            // Returns null when no account is active, for example when the file is empty.
            return userAccounts.FirstOrDefault(a => a.IsActive);
        }

        public async Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();
            return userAccounts.FirstOrDefault(a => a.UserAccountId == userAccountId);
        }

        public async Task AddOrUpdateLicenseAssignmentsAsync(string userId, IReadOnlyList<LicenseAssignment> licenseAssignments) 
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            // The given list replaces the account's assignments as a whole; it is not merged with
            // the old ones.
            userAccounts.Single(a => a.UserAccountId == userId).LicenseAssignments = licenseAssignments;

            await UpdateAccounts(userAccounts);
        }

        public async Task RemoveAllUserAccountsAsync()
        {
            // An empty file reads back as an empty list, because deserializing empty text gives
            // null and the reader falls back to a new list.
            await File.WriteAllTextAsync(_userAccountsFile, string.Empty);
        }

        public async Task RemoveLicenseTokenAsync(string userAccountId, string licenseAssignmentId)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            userAccounts.Single(a => a.UserAccountId == userAccountId).RemoveLicenseToken(licenseAssignmentId);

            await UpdateAccounts(userAccounts);
        }

        public async Task RemoveUserAccountAsync(string userId)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            // Builds a new list without the account; an unknown id keeps every account but still
            // rewrites the file.
            var filtered = userAccounts.Where(a => a.UserAccountId != userId).ToList();
            await UpdateAccounts(filtered);
        }

        public async Task<IReadOnlyList<LicenseAssignment>> GetLicenseAssignmentsByUserIdAsync(string userId)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();
            return userAccounts.FirstOrDefault(a => a.UserAccountId == userId)?.LicenseAssignments;
        }

        public async Task SetSelectedLicenseAssignmentAsync(string userId, string assignmentId)
        {
            var userAccounts = await GetUserAccountsFromCacheOrFileAsync();

            userAccounts.Single(a => a.UserAccountId == userId)
                .SetSelectedLicenseAssignment(assignmentId);

            await UpdateAccounts(userAccounts);
        }

        public async Task SetActiveAccountAsync(string userId)
        {
            // Deactivation comes first because SingleOrDefault on IsActive throws once two
            // accounts are active.
            var accounts = await GetUserAccountsFromCacheOrFileAsync();

            // Deactivate current active account
            accounts.SingleOrDefault(a => a.IsActive)?.DeactivateAccount();

            // Activate the new one
            accounts.Single(a => a.UserAccountId == userId).ActivateAccount();

            await UpdateAccounts(accounts);
        }

        public async Task UpdateLicenseTokenPublicKeys(PublicKeys keys)
        {
            // The cache is set before the write, so GetPublicKeysAsync returns the new keys even
            // while the write is pending.
            _publicKeys = keys;
            _logger.Debug("Updating public keys");
            var json = JsonConvert.SerializeObject(_publicKeys, Formatting.Indented);

            await File.WriteAllTextAsync(_publicKeysFile, json).ConfigureAwait(false);
        }

        public async Task<PublicKeys> GetPublicKeysAsync()
        {
            var keys = await GetPublicKeysFromCacheOrFileAsync();
            return keys;
        }

        private async Task<List<UserAccount>> GetUserAccountsFromCacheOrFileAsync()
        {
            // Only the first call reads the file; later calls reuse the same list.
            if (_userAccounts == null)
            {
                _userAccounts = await ReadAccountsFromFile();
            }

            return _userAccounts;
        }

        private async Task<List<UserAccount>> ReadAccountsFromFile()
        {
            // The file is read outside the try, so a read error reaches the caller directly.
            var json = await File.ReadAllTextAsync(_userAccountsFile);

            try
            {
                // The ?? covers empty text or JSON "null", which deserialize to null.
                return JsonConvert.DeserializeObject<List<UserAccount>>(json) ??
                       new List<UserAccount>();
            }
            catch (JsonException je)
            {
                // Malformed JSON is treated as no accounts; the next UpdateAccounts then
                // overwrites the file with the current list.
                _logger.Warn("Failed to deserailize accounts json", je);
                return new List<UserAccount>();
            }
            catch (Exception e)
            {
                _logger.Error("Failed to deseraizlie account json", e);
                throw;
            }
        }

        private async Task<PublicKeys> GetPublicKeysFromCacheOrFileAsync()
        {
            if (_publicKeys == null)
            {
                _publicKeys = await ReadPublicKeysFromFile();
            }

            return _publicKeys;
        }

        private async Task<PublicKeys> ReadPublicKeysFromFile()
        {
            var json = await File.ReadAllTextAsync(_publicKeysFile);
            try
            {
                // Empty text deserializes to null here, so an empty keys file yields no keys.
                return JsonConvert.DeserializeObject<PublicKeys>(json);
            }
            catch (JsonException)
            {
                return null;
            }
            catch(Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }

        private async Task UpdateAccounts(List<UserAccount> accounts)
        {
            // The cache takes the given list before the write, which lets RemoveUserAccountAsync
            // swap in its filtered copy.
            _userAccounts = accounts;
            _logger.Debug("Updating user accounts file");
            var json = JsonConvert.SerializeObject(accounts, Formatting.Indented);

            // The whole file is rewritten on each update, never appended to.
            await File.WriteAllTextAsync(_userAccountsFile, json).ConfigureAwait(false);
        }

        private string SetupFile(string root, string fileName)
        {
            // e.g. root "C:\Data" gives "C:\Data\.licenses\accounts.json".
            string location = Path.Combine(root, ".licenses");
            string path = Path.Combine(location, fileName + ".json");
            // Only a missing file is created; an existing file keeps its content.
            if (!File.Exists(path))
            {
                if (!Directory.Exists(location))
                {
                    Directory.CreateDirectory(location);
                }

                // The stream from File.Create is disposed at once, so the new empty file is not
                // held open for later reads and writes.
                using var _ = File.Create(path);
            }

            return path;
        }
    }
}
