using Galsanex.Storage;
using Galsanex.SyncService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// Reads the projects of the signed-in account from the app's project registry, the file
/// "&lt;account id&gt;-db.json" in the project databases folder, keyed by project id. The app keeps
/// changing it while the service runs, so it is read afresh on every call and never written here.
/// </summary>
public class SimpleProjectRegistry
{
	private const string RegistryFileSuffix = "-db.json";
	private readonly ILogger<SimpleProjectRegistry> _logger;
	private readonly IUserAccountManager _userAccountManager;

	public SimpleProjectRegistry(IUserAccountManager userAccountManager, ILogger<SimpleProjectRegistry> logger)
	{
		_userAccountManager = userAccountManager;
		_logger = logger;
	}

	/// <summary>
	/// No signed-in account, no registry file or a mis-formatted one all give no projects; projects
	/// whose database file is gone are left out.
	/// </summary>
	public async Task<IReadOnlyList<LocalStorageInfo>> GetAvailableProjectsStorageInfo()
	{
		var account = await _userAccountManager.RefreshActiveUserAccount();
		if (account == null)
			return [];

		var registryPath = Path.Join(Locations.App.LocalUserProjectDatabasesRoot, account.UserAccountId + RegistryFileSuffix);
		if (!File.Exists(registryPath))
		{
			_logger.LogDebug("No project registry at {0}", registryPath);
			return [];
		}

		Dictionary<string, LocalStorageInfo>? projects;
		try
		{
			projects = JsonConvert.DeserializeObject<Dictionary<string, LocalStorageInfo>>(await File.ReadAllTextAsync(registryPath));
		}
		catch (JsonException ex)
		{
			_logger.LogError(ex, "Project registry {0} is mis-formatted", registryPath);
			return [];
		}

		return projects?.Values.Where(project => File.Exists(project.Filepath)).ToList() ?? [];
	}
}
