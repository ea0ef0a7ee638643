using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Subscription;
using Galsanex.SyncService;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// The app's account manager over the app's account files under the user data root
/// (--user-data-path), talking to the licensing API at --licensing-url. Licence tokens are checked
/// and refreshed exactly as in the app; signing in is left to the app.
/// </summary>
public class UserAccountManager : AccountManager, IUserAccountManager
{
	public UserAccountManager(ILoggerFactory loggerFactory)
		: this(new Galsanex.Data.MicrosoftLoggerAdapter(loggerFactory.CreateLogger<UserAccountManager>()), new ServiceSettings())
	{
	}

	private UserAccountManager(Galsanex.Data.MicrosoftLoggerAdapter logger, IAppSettings settings)
		: base(new BackgroundAuthenticationService(),
			new LicenseTokenManager(logger, settings),
			new AppAccountFiles(logger),
			logger,
			// The service never signs in, acquires a licence or starts a trial (the app does), the
			// only paths that read the device and the app.
			machineIdProvider: null,
			app: null,
			settings)
	{
	}

	/// <summary>
	/// The app's account files, read afresh for every call: the app signs users in and out and
	/// refreshes their tokens while the service runs, and the app's repository reads its files once.
	/// </summary>
	private sealed class AppAccountFiles(Galsanex.Data.MicrosoftLoggerAdapter logger) : IAccountRepository
	{
		private AccountRepository Files => new(Locations.App, logger);

		public Task AddUserAccountAsync(UserAccount account) => Files.AddUserAccountAsync(account);
		public Task AddLicenseTokenAsync(string userId, LicenseToken licenseToken) => Files.AddLicenseTokenAsync(userId, licenseToken);
		public Task UpdateLicenseTokenAsync(string userId, LicenseToken licenseToken) => Files.UpdateLicenseTokenAsync(userId, licenseToken);
		public Task AddOrUpdateLicenseAssignmentsAsync(string userId, IReadOnlyList<LicenseAssignment> assignments) => Files.AddOrUpdateLicenseAssignmentsAsync(userId, assignments);
		public Task<IEnumerable<UserAccount>> GetUserAccountsAsync() => Files.GetUserAccountsAsync();
		public Task<UserAccount> GetActiveUserAccountAsync() => Files.GetActiveUserAccountAsync();
		public Task<UserAccount> GetUserAccountByUserAccountIdAsync(string userAccountId) => Files.GetUserAccountByUserAccountIdAsync(userAccountId);
		public Task<IReadOnlyList<LicenseAssignment>> GetLicenseAssignmentsByUserIdAsync(string userId) => Files.GetLicenseAssignmentsByUserIdAsync(userId);
		public Task SetSelectedLicenseAssignmentAsync(string userId, string assignmentId) => Files.SetSelectedLicenseAssignmentAsync(userId, assignmentId);
		public Task SetActiveAccountAsync(string userId) => Files.SetActiveAccountAsync(userId);
		public Task RemoveUserAccountAsync(string userId) => Files.RemoveUserAccountAsync(userId);
		public Task RemoveAllUserAccountsAsync() => Files.RemoveAllUserAccountsAsync();
		public Task RemoveLicenseTokenAsync(string userAccountId, string licenseAssignmentId) => Files.RemoveLicenseTokenAsync(userAccountId, licenseAssignmentId);
		public Task UpdateLicenseTokenPublicKeys(PublicKeys keys) => Files.UpdateLicenseTokenPublicKeys(keys);
		public Task<PublicKeys> GetPublicKeysAsync() => Files.GetPublicKeysAsync();
	}
}
