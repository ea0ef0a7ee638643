/*
 * Keeps a per-account JSON registry of project storage info on disk, keyed by project id and
 * mirrored in an in-memory concurrent map, and merges it with projects that exist but are not
 * registered. GetAvailableProjectsStorageInfo first loads the file, re-reading it when the
 * registry path changed, the map is empty, or a refresh is forced. It can then gather unregistered
 * projects from a folder scan and a cloud fetch that run in parallel, the cloud fetch with an
 * 8-second timeout. Writes replace or remove map entries and rewrite the whole file under a
 * semaphore that also guards reads. A license change resets the map and cloud cache, so the next
 * load reads the new account's file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using DorneBex.Licensing.Subscription.EventArgs;
using DorneBex.Licensing.Model;
using Galsanex.Subscription;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.Services;

public class ProjectRegistry : IProjectRegistry
{
    /// <summary>
    /// Single-slot semaphore that serializes registry file I/O. SaveProjectsToFile holds it for
    /// serialization, path refresh and write, while LoadFromFile holds it only around the read.
    /// </summary>
    private readonly SemaphoreSlim _registryFileLock = new(1, 1);

    /// <summary>
    /// Registry contents keyed by ProjectId. This is null after a missing, malformed or
    /// null-deserializing registry file. While null, InternalAddOrReplaceProjectInfo drops
    /// additions and Projects hands out a new empty map.
    /// </summary>
    private ConcurrentDictionary<string, LocalStorageInfo>? _projectsById;

    /// <summary>
    /// Local only projects found on the system that are not registered in the project registry file.
    /// </summary>
    private IReadOnlyList<LocalStorageInfo>? _unregisteredProjects;

    private readonly IAppSettings _appSettings;
    private readonly IAccountManager _accountManager;

    private readonly ICloudProjectManager _cloudProjectManager;
    private readonly ILogger _logger;
    private readonly ILocations _locations;

    /// <summary>
    /// Last list returned by FetchAvailableCloudProjects. It is set to null when the selected
    /// license changes.
    /// </summary>
    private List<CloudStorageInfo>? _cachedCloudProjects;

    public ProjectRegistry(
        IAppSettings appSettings,
        ILocations locations,
        IAccountManager accountManager,
        ICloudProjectManager cloudProjectManager,
        ILogger logger)
    {
        _appSettings = appSettings;
        _accountManager = accountManager;
        _cloudProjectManager = cloudProjectManager;
        _locations = locations;
        _logger = logger;

        // Starts empty rather than null, so Projects and InternalAddOrReplaceProjectInfo work
        // before the first load.
        _projectsById = new ConcurrentDictionary<string, LocalStorageInfo>();

        // Clear the cache when the user account changes
        accountManager.PrimaryLicenseManager.SelectedLicenseChanged += AccountManager_ActiveLicenseChanged;
    }

    public IReadOnlyList<CloudStorageInfo>? CachedCloudProjects => _cachedCloudProjects;
    /// <summary>
    /// While the map is null, each access returns a fresh empty map, so callers never receive null.
    /// </summary>
    public IReadOnlyDictionary<string, LocalStorageInfo> Projects => _projectsById ?? new ConcurrentDictionary<string, LocalStorageInfo>();

    public string? CurrentRegistryFilePath { get; private set; }

    /// <summary>
    /// Returns the registered projects, plus unregistered ones when requested. With forceRefresh,
    /// unregistered entries whose IsLocal is true are also written into the registry and saved.
    /// Entries with IsLocal false are only returned.
    /// </summary>
    public async Task<List<LocalStorageInfo>?> GetAvailableProjectsStorageInfo(bool getUnregisteredProjects, bool forceRefresh = false)
    {
        await LoadFromFile(forceRefresh);

        // LoadFromFile may have left the map null; an empty map is put in its place so later
        // additions are kept.
        _projectsById ??= new ConcurrentDictionary<string, LocalStorageInfo>();
        List<LocalStorageInfo>? availableProjects = _projectsById.Values.ToList();

        if (getUnregisteredProjects)
        {
            // The cloud part of this call can rewrite registry entries (changed details, deleted
            // cloud projects), so the registered list is rebuilt below instead of reusing the one
            // taken before.
            List<LocalStorageInfo>? newItems = (await GetUnregisteredProjects(_projectsById, forceRefresh))?.ToList();
            if (newItems != null)
            {
                availableProjects = _projectsById.Values.ToList();
                availableProjects.AddRange(newItems);

                // Registering discovered projects happens only on a forced refresh; otherwise they
                // are returned without being persisted.
                if (newItems.Count > 0 && forceRefresh)
                {
                    bool updateProjectRegistry = false;
                    foreach (LocalStorageInfo localProject in newItems.Where(s => s.IsLocal))
                    {
                        InternalAddOrReplaceProjectInfo(localProject);
                        updateProjectRegistry = true;
                    }

                    if (updateProjectRegistry)
                    {
                        _logger.LogInformation("Adding missing unregistered local projects to the project registry");
                        await SaveProjectsToFile();
                    }
                }
            }
        }

        return availableProjects;
    }

    /// <summary>
    /// The first call or a forced refresh awaits a full scan. Later calls return the cached scan,
    /// filtered against the ids registered now, and start a background rescan whose result serves
    /// the next call. For example, if cached A and B exist and A has since been registered, only B
    /// is returned.
    /// </summary>
    private async Task<IEnumerable<LocalStorageInfo>?>
        GetUnregisteredProjects(IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects,
            bool forceRefresh = false)
    {
        if (_unregisteredProjects == null || forceRefresh)
        {
            return await UpdateUnregisteredProjects(registeredProjects);
        }

        // SafeFireAndForget routes background failures to the logger. Passing true makes the cloud
        // fetch silent, so no toast appears on a timeout or GetProjectsException.
        Task.Run(async () => await UpdateUnregisteredProjects(registeredProjects, true)).SafeFireAndForget(_logger);
        return _unregisteredProjects?.Where(p => !registeredProjects.ContainsKey(p.ProjectId));
    }

    /// <summary>
    /// Runs the folder scan and the cloud fetch concurrently, then combines them with local results
    /// taking precedence. The combined list also replaces the _unregisteredProjects cache used by
    /// GetUnregisteredProjects.
    /// </summary>
    private async Task<IReadOnlyList<LocalStorageInfo>?> UpdateUnregisteredProjects(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects, bool runningInBackground = false)
    {
        _logger.LogInformation("Updating unregistered projects");

        List<LocalStorageInfo> unregisteredProjects = [];

        Task<IReadOnlyCollection<LocalStorageInfo>> cloudProjectTask = GetCloudProjects(registeredProjects, runningInBackground);
        Task<IReadOnlyCollection<LocalStorageInfo>> localProjectTask = GetUnregisteredLocalProjects(registeredProjects);

        if (!runningInBackground)
        {
            _logger.LogDebug("Waiting task completion to fetch unregistered projects");
        }

        await Task.WhenAll(cloudProjectTask, localProjectTask);

        IReadOnlyCollection<LocalStorageInfo> localProjects = await localProjectTask;
        unregisteredProjects.AddRange(localProjects);

        // Cloud entries whose id matches a local result are dropped. For example, local X and Y
        // plus cloud Y and Z give X, the local Y, and Z.
        HashSet<string> existingProjectIds = unregisteredProjects.Select(p => p.ProjectId).ToHashSet();

        IReadOnlyCollection<LocalStorageInfo> cloudProjects = await cloudProjectTask;
        unregisteredProjects.AddRange(cloudProjects.Where(p => !existingProjectIds.Contains(p.ProjectId)));

        _unregisteredProjects = unregisteredProjects;

        return unregisteredProjects;
    }

    /// <summary>
    /// Picks the project id to use for an unregistered on-disk project: the id derived from the project directory,
    /// which is what every read/write path resolves and what cloud sync matches by. A project instance's relocatable
    /// files live under <c>&lt;root&gt;/{directoryId}/</c>, keyed by this id, so it must stay the registry key.
    /// The embedded in-file id is only surfaced (for logging) when it disagrees with the folder.
    /// </summary>
    internal static string ResolveUnregisteredProjectId(string? detectedProjectId, string folderProjectId,
        out bool embeddedIdMismatch)
    {
        // The folder id always wins. For example, detected "a" in folder "b" returns "b" with the
        // mismatch flag true, and a null detected id gives false.
        embeddedIdMismatch = detectedProjectId is not null && detectedProjectId != folderProjectId;
        return folderProjectId;
    }

    /// <summary>
    /// Treats each subdirectory name under the user's project databases directory as a project id
    /// and inspects its *.db files. A subdirectory whose name is a registered id is skipped whole.
    /// A file whose path equals some registered Filepath is skipped too. It returns an empty list
    /// with no active account, no selected license, or a missing directory.
    /// </summary>
    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetUnregisteredLocalProjects(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects)
    {
        List<LocalStorageInfo> projects = [];

        UserAccount? activeUserAccount = _accountManager.ActiveAccount;
        if (activeUserAccount == null || _accountManager.PrimaryLicenseManager.SelectedLicense == null)
        {
            _logger.LogDebug("No active account, so unregistered local project will not be scanned");
            return projects;
        }

        string? directory = await _locations.GetCurrentUserProjectDatabasesDirectory(_accountManager);
        
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            _logger.LogWarning("Could not determine local user's projects directory path");
            return projects;
        }
        
        string[] availableDirectories = Directory.GetDirectories(directory);
        Dictionary<string, LocalStorageInfo> registeredProjectsByFilepath = registeredProjects.Values
            .ToDictionary(k => k.Filepath, k => k);
        
        // Check the file system to see if any additional projects exist that aren't in the list of registered projects
        _logger.LogDebug("Scanning file system for unregistered local project");
        foreach (string availableDirectory in availableDirectories)
        {
            string projectId = Path.GetFileName(availableDirectory);
            if (registeredProjects.ContainsKey(projectId))
            {
                continue;
            }
            
            // There may be multiple local databases within this directory
            string[] availableFiles = Directory.GetFiles(availableDirectory, "*.db");
            foreach (string availableFilepath in availableFiles)
            {
                if (registeredProjectsByFilepath.ContainsKey(availableFilepath))
                {
                    continue;
                }

                FileInfo availableFileInfo = new(availableFilepath);
                
                try
                {
                    // Files that are not project databases are logged and skipped. Any exception
                    // while inspecting a file is logged, and the scan moves on to the next file.
                    Galsanex.ViewModel.DataStorageInspector.ProjectDatabaseInfo projectInfo = await Galsanex.ViewModel.DataStorageInspector.GetProjectDatabaseInfo(availableFileInfo);

                    if (projectInfo.DatabaseType != StorageType.Project)
                    {
                        _logger.LogInformation(
                            "A local {0} database file ({1}) exists in the projects directory",
                            projectInfo.DatabaseType, availableFileInfo.Name);
                        continue;
                    }

                    // A project's database lives in its directory (<root>/{id}/{id}.db), keyed by that directory
                    // name — which is what every read/write path and cloud sync resolve. The id embedded in the file
                    // is not used, and is flagged below when it disagrees.
                    string folderProjectId = Path.GetFileName(availableDirectory);
                    string resolvedProjectId = ResolveUnregisteredProjectId(projectInfo.DetectedProjectId, folderProjectId,
                        out bool embeddedIdMismatch);
                    if (embeddedIdMismatch)
                    {
                        _logger.LogWarning(
                            "Local project in folder {0} embeds a different project id {1}; using the folder id and ignoring the embedded one",
                            folderProjectId, projectInfo.DetectedProjectId);
                    }

                    // The name comes from the file name without its extension. The subscription is
                    // that of the license selected at scan time, and the containing directory is
                    // passed as the last argument.
                    LocalStorageInfo info = new(
                        Name: Path.GetFileNameWithoutExtension(availableFilepath),
                        SubscriptionId: _accountManager.PrimaryLicenseManager.SelectedLicense.SubscriptionId,
                        ProjectId: resolvedProjectId,
                        IsLocal: true,
                        Filepath: availableFilepath,
                        UserId: activeUserAccount.UserAccountId,
                        Color: projectInfo.TemplateInfo?.Color,
                        Icon: projectInfo.TemplateInfo?.Icon,
                        availableDirectory);
                    _logger.LogDebug("Detected unregistered local project {0}", info.Name);
                    projects.Add(info);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Detected an unregistered local project, but registration failed. {0}",
                        availableFilepath);
                }
            }
        }

        if (projects.Count > 0)
        {
            _logger.LogWarning("Found {0} unregistered local projects", projects.Count);
        }

        return projects;
    }

    /// <summary>
    /// Races the cloud fetch against an 8000 ms delay. On timeout it returns an empty list, showing
    /// a toast only when not silent. The fetch is not cancelled, so its registry updates may still
    /// land afterwards.
    /// </summary>
    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetCloudProjects(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects, bool silent)
    {
        Task<IReadOnlyCollection<LocalStorageInfo>> task = GetCloudProjectsTask(registeredProjects, silent);

        Task timeoutTask = Task.Delay(8000);
        Task completedTask = await Task.WhenAny(task, timeoutTask);
        if (completedTask != task)
        {
            _logger.LogWarning("Timed out while getting projects");

            if (silent)
            {
                return [];
            }
            
            await ToastNotification.ShowWarning(StringResources.ProjectRegistry_FailedToUpdateCloudProjects);
            return [];
        }

        // Reached only when the fetch task is the one that completed, so Result does not block
        // here.
        return task.Result;
    }

    /// <summary>
    /// Compares fetched cloud projects with a copy of the registry. A registered project is taken
    /// out of the copy and, if its details differ, stored without pushing back to the cloud. An
    /// unregistered project is collected as new. Registry entries the cloud did not list go to
    /// RemoveDeletedCloudProjects, and the new projects are returned.
    /// </summary>
    private async Task<IReadOnlyCollection<LocalStorageInfo>> GetCloudProjectsTask(
        IReadOnlyDictionary<string, LocalStorageInfo> registeredProjects, bool silent)
    {
        // Without an active account, a refresh is attempted; only if that also yields none does
        // the fetch stop.
        if (_accountManager.ActiveAccount == null)
        {
            UserAccount? possibleAccount = await _accountManager.RefreshActiveUserAccount();
            if (possibleAccount == null)
            {
                _logger.LogInformation("No user account found to fetch cloud projects");
                return [];
            }
        }

        bool isOnline = await _accountManager.IsOnline().ConfigureAwait(false);
        if (!isOnline)
        {
            _logger.LogDebug("Offline so cloud projects cannot be fetched");
            return [];
        }

        try
        {
            _logger.LogDebug("Fetching cloud projects");
            var cloudProjects = await FetchAvailableCloudProjects().ConfigureAwait(false);

            // A copy is used so removing matched ids does not alter the caller's map.
            Dictionary<string, LocalStorageInfo> cloudRegisteredProjects =
                registeredProjects.ToDictionary(p => p.Key, p => p.Value);

            Dictionary<string, LocalStorageInfo> newProjects = new();

            _logger.LogInformation("Found {0} cloud projects", cloudProjects.Count);
            foreach (CloudStorageInfo newInfo in cloudProjects)
            {
                if (cloudRegisteredProjects.TryGetValue(newInfo.ProjectId, out LocalStorageInfo? existingProject))
                {
                    cloudRegisteredProjects.Remove(existingProject.ProjectId);

                    // When Matches reports a difference, the updatedInfo it outputs replaces the
                    // registry entry. updateCloud is false so the remote data is not echoed back
                    // to the server.
                    if (!newInfo.Matches(existingProject, out LocalStorageInfo updatedInfo))
                    {
                        _logger.LogInformation(
                            $"Remote cloud project details changed for {newInfo.Name} from what is stored locally for {existingProject.Name}");

                        // Update project in the registry
                        // This should update it's name if necessary, possibly move the project to a different directory, etc.
                        await AddOrReplaceStorageInfo(updatedInfo, updateCloud: false);
                    }
                }
                else
                {
                    // Two fetched projects with the same id make Add throw. The general catch
                    // below then shows an error toast and returns an empty list.
                    newProjects.Add(newInfo.ProjectId, newInfo);
                }
            }

            // What remains in the copy is every registered project the cloud did not list,
            // local-only ones included.
            await RemoveDeletedCloudProjects(cloudRegisteredProjects, newProjects);

            return newProjects.Values;
        }
        catch (GetProjectsException ex)
        {
            _logger.LogWarning(ex, "Failed to scan for cloud projects");
            if (silent)
            {
                return [];
            }
            
            await ToastNotification.ShowWarning(StringResources.ProjectRegistry_FailedToUpdateCloudProjects);
            return [];
        }
        catch (AuthorizationTokenNotAvailableException ex)
        {
            _logger.LogWarning(ex, "License unavailable to fetch cloud projects");
            return [];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh cloud projects");
            await ToastNotification.ShowError(StringResources.ProjectRegistry_FailedToUpdateCloudProjects);
            return [];
        }
    }

    /// <summary>
    /// Besides returning the list, this refreshes the CachedCloudProjects snapshot.
    /// </summary>
    public async Task<IReadOnlyList<CloudStorageInfo>> FetchAvailableCloudProjects()
    {
        var cloudProjects = await _cloudProjectManager.GetProjects();
        _cachedCloudProjects = cloudProjects.ToList();
        
        return cloudProjects;
    }

    /// <summary>
    /// Each leftover registry entry with IsLocal false is turned into a local-only entry. Entries
    /// already local stay unchanged. Every conversion saves the whole file.
    /// </summary>
    private async Task RemoveDeletedCloudProjects(Dictionary<string, LocalStorageInfo> localProjects,
        IReadOnlyDictionary<string, LocalStorageInfo> remoteOnlyProjects)
    {
        foreach (var pair in localProjects)
        {
            if (!remoteOnlyProjects.ContainsKey(pair.Key) && !pair.Value.IsLocal)
            {
                // Since the project details on the remote source no longer exist, convert it to a local storage info.
                LocalStorageInfo updatedProject = pair.Value with { IsLocal = true };

                _logger.LogWarning(
                    $"Converting deleted cloud project '{updatedProject.Name}' ({updatedProject.ServiceUri}) to local only project");
                await AddOrReplaceStorageInfo(updatedProject);
            }
        }
    }

    /// <summary>
    /// Cloud details are pushed only for an entry with IsLocal false that is not itself a
    /// CloudStorageInfo, and only when updateCloud is set. If that call throws, the local registry
    /// is left untouched. The entry is then stored by ProjectId and the whole file rewritten.
    /// </summary>
    public async Task AddOrReplaceStorageInfo(LocalStorageInfo localStorageInfo, bool updateCloud = true)
    {
        if (!localStorageInfo.IsLocal &&
            localStorageInfo is not CloudStorageInfo &&
            updateCloud)
        {
            // Update the project's name and color/icon/etc (name may have changed or been renamed when applying remote updates locally)
            // This will in a background task update the remote cloud project changed event handler
            _logger.LogInformation("Updating project details in the cloud");
            await _cloudProjectManager.EditProjectDetails(
                new EditProjectRequest(localStorageInfo.ProjectId, localStorageInfo.ToCloudProjectInfo()));
        }

        InternalAddOrReplaceProjectInfo(localStorageInfo);
        await SaveProjectsToFile();
    }

    /// <summary>
    /// This is a silent no-op while the map is null, which LoadFromFile sets after a missing or bad
    /// registry file.
    /// </summary>
    private void InternalAddOrReplaceProjectInfo(LocalStorageInfo localStorageInfo)
    {
        if (_projectsById == null)
        {
            return;
        }

        _projectsById[localStorageInfo.ProjectId] = localStorageInfo;
    }

    /// <summary>
    /// The file is rewritten even when the id was not present.
    /// </summary>
    public Task RemoveProject(string id)
    {
        _projectsById?.TryRemove(id, out _);
        return SaveProjectsToFile();
    }

    /// <summary>
    /// Serializes the whole map. A null map is written by Json.NET as the literal null, which
    /// LoadFromFile later reads back as a null registry.
    /// </summary>
    private async Task SaveProjectsToFile()
    {
        await _registryFileLock.WaitAsync();

        try
        {
            JsonSerializerSettings settings = new()
            {
                Formatting = Formatting.Indented,
            };

            var contents = JsonConvert.SerializeObject(_projectsById, settings);
            // The path is recomputed from the current account just before writing, so a save after
            // an account switch goes to the new account's file.
            await UpdateSummaryFilePath();

            if (string.IsNullOrEmpty(CurrentRegistryFilePath))
            {
                // This is thrown inside the try, so the finally still releases the semaphore.
                throw new InvalidOperationException("The current path has not been initialized");
            }

            await File.WriteAllTextAsync(CurrentRegistryFilePath, contents);
        }
        finally
        {
            _registryFileLock.Release();
        }
    }

    /// <summary>
    /// Reloads when the account's registry path changed, the map is empty, or forceRefresh is set.
    /// A null map with an unchanged path does not trigger a reload. Entries whose database file is
    /// gone are dropped, or relocated to the current projects directory when a file is found there.
    /// Afterwards, cloud entries pointing at localhost are repointed to this app's server.
    /// </summary>
    private async Task LoadFromFile(bool forceRefresh)
    {
        bool registryPathChanged = await UpdateSummaryFilePath();

        if (registryPathChanged ||
            _projectsById?.Count == 0 ||
            forceRefresh)
        {
            if (!string.IsNullOrWhiteSpace(CurrentRegistryFilePath) && File.Exists(CurrentRegistryFilePath))
            {
                string contents;
                // Only the file read is guarded; parsing and relocation run outside the lock.
                await _registryFileLock.WaitAsync();
                try
                {
                    contents = await File.ReadAllTextAsync(CurrentRegistryFilePath);
                }
                finally
                {
                    _registryFileLock.Release();
                }

                Dictionary<string, LocalStorageInfo>? projects;
                try
                {
                    projects = JsonConvert.DeserializeObject<Dictionary<string, LocalStorageInfo>>(contents);
                }
                catch (JsonReaderException jre)
                {
                    _logger.LogWarning("Failed to read project registry JSON:\n{0}", contents);
                    _logger.LogError(jre, "Project registry file appears to be mis-formatted");
                    _projectsById = null;
                    // Returning early also skips the localhost rewrite below.
                    return;
                }

                if (projects == null)
                {
                    _logger.LogWarning("Failed to deserialize project registry file from: " + contents);
                    _projectsById = null;
                }
                else
                {
                    List<LocalStorageInfo>? localProjectsWithMissingFiles =
                        projects.Values.ToList().Where(project => File.Exists(project.Filepath) == false).ToList();
                    // For example, entry id p1 named Alpha whose file is missing is looked up as
                    // <projects dir>/p1/Alpha.db. It is re-added with that path if the file
                    // exists; otherwise it is removed from the registry.
                    foreach (LocalStorageInfo localProject in localProjectsWithMissingFiles)
                    {
                        _logger.LogWarning("Project file does not exist for " + localProject.Name);
                        projects.Remove(localProject.ProjectId);
                        LocalStorageInfo? fromProjectsDirectory =
                            await GetProjectFromCurrentProjectRoot(localProject);
                        if (fromProjectsDirectory != null)
                        {
                            _logger.LogInformation(
                                $"Updating {localProject.Name} file path from {localProject.Filepath} to {fromProjectsDirectory.Filepath}");
                            projects.Add(fromProjectsDirectory.ProjectId, fromProjectsDirectory);
                        }
                    }

                    // The map is replaced wholesale. Relocated paths live only in memory until the
                    // next save.
                    _projectsById = new ConcurrentDictionary<string, LocalStorageInfo>(projects);
                }
            }
            else
            {
                _logger.LogWarning("Failed to find project registry file: " + CurrentRegistryFilePath);
                _projectsById = null;
            }
        }

        // Change localhost cloud projects from previous localhost Giraffe versions to use the
        // deployment service served by this app
        Uri appUri = _appSettings.GetServerUri();
        // Each rewrite goes through AddOrReplaceStorageInfo, which saves the file.
        // ConcurrentDictionary enumeration tolerates those writes during the loop.
        if (_projectsById != null)
        {
            foreach (LocalStorageInfo project in _projectsById.Values)
            {
                // Matches any cloud entry whose service URI contains localhost. Entries with
                // IsLocal true are never rewritten.
                if (!project.IsLocal && project.ServiceUri.AbsoluteUri.ContainsIgnoreCase("localhost"))
                {
                    _logger.LogError("Found cloud project with localhost as the server url.");
                    LocalStorageInfo updated = project with { ServiceUri = appUri };
                    await AddOrReplaceStorageInfo(updated, updateCloud: false);
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the expected path from the entry's id and name under the current user's projects
    /// directory. It returns the entry with that path only if the file exists there.
    /// </summary>
    private async Task<LocalStorageInfo?> GetProjectFromCurrentProjectRoot(LocalStorageInfo project)
    {
        string projectPath = await GetProjectFilePath(project.ProjectId, project.Name);
        if (File.Exists(projectPath))
        {
            return project with { Filepath = projectPath };
        }

        return null;
    }

    /// <summary>
    /// For example, "Alpha" becomes "Alpha.db".
    /// </summary>
    public string GetProjectFileName(string projectName)
    {
        return projectName + ".db";
    }

    /// <summary>
    /// For example, id p1 and name Alpha give &lt;projects dir&gt;/p1/Alpha.db.
    /// </summary>
    public async Task<string> GetProjectFilePath(string projectId, string projectName)
    {
        string projectDir = await GetProjectDirectory(projectId);
        return Path.Combine(projectDir, GetProjectFileName(projectName));
    }

    /// <summary>
    /// The directory is resolved per call from the active account, so it follows account changes.
    /// </summary>
    public async Task<string> GetProjectDirectory(string projectId)
    {
        string projectDatabasesDir = await _locations.GetCurrentUserProjectDatabasesDirectory(_accountManager);
        return Path.Combine(projectDatabasesDir, projectId);
    }

    /// <summary>
    /// Builds the path as &lt;LocalUserProjectDatabasesRoot&gt;/&lt;account id&gt;-db.json, falling
    /// back to the local user's id when no account is found. It returns true when the path differs
    /// from the previous one, which includes the very first call, when the old path is null.
    /// </summary>
    private async Task<bool> UpdateSummaryFilePath()
    {
        string? oldPath = CurrentRegistryFilePath;

        UserAccount? account = await _accountManager.RefreshActiveUserAccount();
        if (account != null)
        {
            CurrentRegistryFilePath = Path.Join(_locations.LocalUserProjectDatabasesRoot, account.UserAccountId + RegistryFileSuffix);
        }
        else
        {
            CurrentRegistryFilePath = Path.Join(_locations.LocalUserProjectDatabasesRoot,
                ((IGalsanexData)ProjectUser.LocalUser).Id + RegistryFileSuffix);
        }

        return CurrentRegistryFilePath != oldPath;
    }

    /// <summary>
    /// Resets the map to empty rather than null, so the next LoadFromFile sees a count of zero and
    /// re-reads the file. The cached unregistered-project list is left as is.
    /// </summary>
    private void AccountManager_ActiveLicenseChanged(object? sender, EventArgs asyncEventArgs)
    {
        // Clear registered projects when the active user account has changed
        _projectsById = new ConcurrentDictionary<string, LocalStorageInfo>();
        _cachedCloudProjects = null;
    }

    /// <summary>
    /// Updates paths in a project registry file.
    /// </summary>
    /// <param name="filePath">Path of the project registry file.</param>
    /// <param name="originalPath">Original path, to change from.</param>
    /// <param name="targetPath">Target path, to change to.</param>
    public static void UpdateProjectPathInRegister(string filePath, string originalPath, string targetPath)
    {
        // Reads and writes the file directly, without the instance semaphore. Each Filepath gets a
        // plain string Replace of every occurrence. For example, original C:\a with target D:\b
        // turns C:\a\p1\x.db into D:\b\p1\x.db.
        string contents = File.ReadAllText(filePath);
        // Content that does not begin with a JSON object is left untouched, which avoids
        // deserializing an empty or non-object file.
        if (!StartsWithJsonObject(contents))
        {
            return;
        }

        Dictionary<string, LocalStorageInfo>? projects =
            JsonConvert.DeserializeObject<Dictionary<string, LocalStorageInfo>>(contents);
        if (projects == null)
        {
            return;
        }

        Dictionary<string, LocalStorageInfo> updatedSummaries = new();
        foreach (KeyValuePair<string, LocalStorageInfo> pair in projects)
        {
            updatedSummaries[pair.Key] = pair.Value with { Filepath = pair.Value.Filepath.Replace(originalPath, targetPath) };
        }

        // Every entry is written back, changed or not, as indented JSON.
        File.WriteAllText(filePath, JsonConvert.SerializeObject(updatedSummaries, Formatting.Indented));
    }

    /// <summary>
    /// Determines if a text value begins with a JSON object (starts with '{').
    /// Whitespaces are ignored.
    /// </summary>
    /// <param name="text">Text value to examine.</param>
    private static bool StartsWithJsonObject(string text)
    {
        // The first non-whitespace character decides. For example, "  \n{" gives true and "["
        // gives false.
        foreach (char current in text)
        {
            if (!char.IsWhiteSpace(current))
            {
                return current == '{';
            }
        }
        
        // Reached for empty or all-whitespace text.
        return false;
    }

    /// <summary>
    /// Appended to an account id to name the registry file, for example u42 becomes u42-db.json.
    /// </summary>
    public const string RegistryFileSuffix = "-db.json";
}
