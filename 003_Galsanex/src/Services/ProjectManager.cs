/*
 * Keeps the project databases open in this process, with one of them marked active, and
 * coordinates creating, downloading, opening, closing, renaming, relocating, deleting and
 * resetting them against local files, the project registry and the cloud project service. Open
 * projects live in a dictionary keyed by their storage-info record. Every open, close, rename and
 * delete of a file path goes through a per-path semaphore, and closes still running are tracked
 * per path so a later open or delete of that file awaits them first. SetActiveProject is the hub:
 * create, download and rename end by calling it, and CloseActiveProject works by activating
 * another open project or none. Each project id also gets a sync auth circuit breaker that lives
 * across close and reopen, and its open/closed transitions are reported to analytics.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Licensing.Services.Interfaces;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Abstractions;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.Services
{
    public class ProjectManager : IProjectManager, IDisposable
    {
        private readonly IAppSettings _appSettings;
        private readonly IAccountManager _accountManager;
        private readonly ILogger _logger;
        private ProjectStorage _activeStorage;
        private readonly ICloudProjectManager _cloudProjectManager;
        private readonly IProjectRegistry _projectRegistry;
        private readonly IAuthorizationTokenProvider _authorizationTokenProvider;
        private readonly IProjectBackupService _projectBackupService;
        private readonly ILoggerFactory _loggerProvider;
        /// <summary>
        /// Open projects keyed by their storage-info record. Lookups use the record's value
        /// equality, so a copy that differs in any field, such as a renamed or relocated one,
        /// misses its entry; UpdateProjectLocation re-keys the entry for that reason.
        /// </summary>
        private readonly ConcurrentDictionary<LocalStorageInfo, ProjectStorage> _projects = [];
        /// <summary>
        /// Close tasks still running, keyed by database file path. An entry is added before the
        /// close is awaited and is removed afterwards only if it still holds the same task.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _closingProjects = [];
        /// <summary>
        /// One single-slot semaphore per database file path, created on first use and kept until
        /// Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _openLocks = [];
        /// <summary>
        /// Sync auth circuit breakers keyed by project id; entries persist across close and reopen
        /// and are dropped only on delete.
        /// </summary>
        private readonly ConcurrentDictionary<string, SyncAuthCircuitBreaker> _authBreakers = [];
        /// <summary>
        /// Last open/closed state sent to analytics per project id; a missing entry counts as
        /// closed.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _breakerLastOpen = [];

        /// <summary>
        /// Cap on the consumer project names listed in the master-template-in-use message.
        /// </summary>
        private const int MaxConsumerNamesToDisplay = 5;

        public IAuthenticationService AuthServices { get; }
        public IApplication App { get; }

        /// <summary>
        /// Backing property for the active project. The setter notifies analytics and raises
        /// ActiveStorageChanged only when the reference actually changes, including a change to
        /// null.
        /// </summary>
        private ProjectStorage ActiveProject
        {
            get => _activeStorage;
            set
            {
                if(_activeStorage != value)
                {
                    _activeStorage = value;
                    AnalyticsWrapper.UpdateActiveProject(value?.StorageInfo?.ProjectId, value?.StorageInfo?.Name);
                    ActiveStorageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation and then deletes the project in the cloud. The keep action sets
        /// userAborted, and the flag is read only after the returned confirmation has been awaited,
        /// so it reflects the user's choice. A master template still referenced by consumer
        /// projects is reported in a dialog, and an HTTP failure as a toast; any other exception
        /// reaches the caller.
        /// </summary>
        private async Task DeleteFromCloud(LocalStorageInfo storageInfo)
        {
            var userAborted = false;
            var confirmation = await BlockingUserNotification.ShowWarning(
                string.Format(StringResources.Project_ConfirmPermanentDelete, storageInfo.Name),
                StringResources.Project_DeleteCloudProject,
                new[] {
                    NotificationAction.ForAction(() => userAborted = true, StringResources.Project_KeepInCloud),
                    NotificationAction.NoOp(StringResources.Project_ConfirmDeletion),
                });
            await confirmation;

            if(userAborted)
            {
                _logger.LogInformation("User aborted deleting project from cloud");
                return;
            }

            _logger.LogWarning($"Deleting cloud project {storageInfo.ProjectId}");

            try
            {
                await _cloudProjectManager.DeleteProject(storageInfo.ProjectId);
            }
            catch (MasterTemplateInUseException ex)
            {
                _logger.LogWarning(ex, $"Cannot delete master template '{storageInfo.Name}' - referenced by {ex.ConsumerCount} consumer project(s)");
                await UserNotification.ShowError(
                    BuildMasterTemplateInUseMessage(storageInfo.Name, ex),
                    StringResources.Project_MasterTemplateInUseTitle);
            }
            catch (HttpRequestException ex)
            {
                await ToastNotification.ShowError(StringResources.Project_FailedToDeleteProject + ex.Message);
            }
        }

        /// <summary>
        /// Example: with ConsumerCount 8 and eight names, the first five are joined with commas and
        /// the more-format string is appended with 3. When the exception carries fewer names than
        /// its count, the difference still counts as additional; with count 4 and two names,
        /// additional is 2. With count 5 or less and all names present, nothing is appended.
        /// </summary>
        private static string BuildMasterTemplateInUseMessage(string templateName, MasterTemplateInUseException ex)
        {
            var shownNames = ex.ConsumerProjectNames.Take(MaxConsumerNamesToDisplay).ToList();
            var projectList = string.Join(", ", shownNames);
            var additional = ex.ConsumerCount - shownNames.Count;
            if(additional > 0)
            {
                projectList += ", " + string.Format(StringResources.Project_MasterTemplateInUseMoreFormat, additional);
            }
            return string.Format(StringResources.Project_MasterTemplateInUseMessageFormat, templateName, ex.ConsumerCount, projectList);
        }

        #region Constructors
        /// <summary>
        /// Stores the collaborators. The logger factory is kept as well as the class logger,
        /// because each ProjectStorage gets its own named logger from GetStorageLogger.
        /// </summary>
        public ProjectManager(
            IAccountManager accountManager,
            IAuthenticationService authServices,
            ICloudProjectManager cloudProjectManager,
            IAuthorizationTokenProvider authorizationTokenProvider,
            IApplication app,
            ILoggerFactory loggerProvider,
            IProjectRegistry projectRegistry,
            IAppSettings appSettings,
            IProjectBackupService projectBackupService)
        {
            _accountManager = accountManager;
            AuthServices = authServices;
            App = app;
            _logger = loggerProvider.CreateLogger<ProjectManager>();
            _loggerProvider = loggerProvider;
            _cloudProjectManager = cloudProjectManager;
            _projectRegistry = projectRegistry;
            _authorizationTokenProvider = authorizationTokenProvider;
            _appSettings = appSettings;
            _projectBackupService = projectBackupService;
        }

        #endregion

        /// <summary>
        /// Raised by the ActiveProject setter whenever the active reference changes, including when
        /// it becomes null.
        /// </summary>
        public event EventHandler ActiveStorageChanged;
        /// <summary>
        /// Raised from SetActiveProject before the new project's lock is taken and before it is
        /// opened; handlers are awaited through InvokeAsync.
        /// </summary>
        public event EventHandler<LocalStorageInfoEventArgs> ActiveStorageChanging;
        /// <summary>
        /// Raised after the per-path lock is released, once the project is open or re-opened.
        /// </summary>
        public event EventHandler<LocalStorageInfoEventArgs> ActiveStorageInitialized;

        /// <summary>
        /// Builds a new collection from the keys at the time of the call, so later opens and closes
        /// do not change what the caller holds.
        /// </summary>
        public IReadOnlyCollection<LocalStorageInfo> OpenedProjects
        {
            get
            {
                return [.. _projects.Keys];
            }
        }

        /// <summary>
        /// Null when no project is active.
        /// </summary>
        public IProjectUser ActiveUser => ActiveStorage?.CurrentUser;

        public LocalStorageInfo ActiveStorageInfo => ActiveProject?.StorageInfo;

        public IProjectStorage ActiveStorage => ActiveProject;

        #region Project Methods

        /// <summary>
        /// Renames the project's database file inside its directory and records the new name and
        /// path in the registry. Example: a file projects/abc/Field.db renamed to Survey becomes
        /// projects/abc/Survey.db with Name Survey. An empty original name throws
        /// InvalidOperationException, an unchanged name returns the input, a missing file throws
        /// FileNotFoundException and an existing target throws AlreadyExistsException, all before
        /// any lock is taken. A project that was active is closed first and reopened under the new
        /// info afterwards.
        /// </summary>
        public async Task<LocalStorageInfo> RenameProject(LocalStorageInfo storageInfo, string newName)
        {
            if(string.IsNullOrEmpty(storageInfo?.Name))
            {
                _logger.LogError("Failed to rename project because original name was not supplied");
                throw new InvalidOperationException("InvalidProjectName");
            }
            else if(newName == storageInfo.Name)
            {
                _logger.LogWarning($"Project already matches the name '{newName}'");
                return storageInfo;
            }

            _logger.LogInformation($"Renaming project {storageInfo.Name} to {newName}");

            var originalDbFilepath = storageInfo.Filepath;
            var originalFilename = Path.GetFileNameWithoutExtension(originalDbFilepath);

            if(!File.Exists(originalDbFilepath))
            {
                _logger.LogWarning($"Failed to rename {originalDbFilepath} to {newName} because file did not exist");
                throw new FileNotFoundException("Failed to rename project", Path.GetFileName(originalDbFilepath));
            }

            var newDbFilepath = Path.Combine(
                Path.GetDirectoryName(originalDbFilepath),
                $"{newName}{Path.GetExtension(originalDbFilepath)}");

            if(File.Exists(newDbFilepath))
            {
                throw new AlreadyExistsException(string.Format(StringResources.Project_RenameFileAlreadyExistsFormat, newName));
            }

            var newStorageInfo = storageInfo with { Filepath = newDbFilepath, Name = newName };

            // Hold the per-project open-lock across the close-if-active, the wait for
            // its pending close and the rename, so no open can read the file mid-rename.
            var renameLock = GetOpenLock(storageInfo);
            if(renameLock is not null)
            {
                await renameLock.WaitAsync();
            }

            var reopenOnSuccess = false;
            try
            {
                // The active check compares file paths, not records, so an outdated copy of the
                // active project's info still matches. CloseActiveProject activates another open
                // project, and the explicit wait makes sure the file handle is released before
                // File.Move runs.
                if(ActiveStorageInfo?.Filepath == storageInfo.Filepath)
                {
                    await CloseActiveProject();
                    await WaitForPendingClose(storageInfo);
                    reopenOnSuccess = true;
                }

                try
                {
                    // The cloud copy is updated only for projects that are licensed and not local.
                    // The registry is written before the file is moved.
                    await _projectRegistry.AddOrReplaceStorageInfo(
                        newStorageInfo,
                        updateCloud: newStorageInfo.SubscriptionId != LocalStorageInfo.UnlicensedSubscriptionId && !newStorageInfo.IsLocal);

                    _logger.LogInformation($"Moving {originalFilename} to {newDbFilepath}");
                    // File.Move throws IOException when the source is in use or the target
                    // appeared meanwhile; IO and HTTP failures are logged and rethrown, and the
                    // lock is still released in finally.
                    File.Move(originalDbFilepath, newDbFilepath);
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex, "Failed to rename database");
                    throw;
                }
                catch (HttpRequestException ex)
                {
                    _logger.LogWarning(ex, "Failed to rename cloud project.");
                    throw;
                }
            }
            finally
            {
                renameLock?.Release();
            }

            // The renamed project was active before, so make it active again.
            if(reopenOnSuccess)
            {
                // SetActiveProject takes its own per-path lock, so it is called only after the
                // rename lock has been released.
                await SetActiveProject(newStorageInfo);
            }

            return newStorageInfo;
        }

        /// <summary>
        /// Stores the project's position as a GeoJSON Point. Non-finite values are rejected first
        /// with a specific message, then latitude must lie in -90..90 and longitude in -180..180.
        /// GeoJSON puts longitude first: latitude 45.5 and longitude -122.6 produce
        /// {"type":"Point","coordinates":[-122.6,45.5]}. For licensed projects that are not local,
        /// the cloud metadata is edited before the registry write, so a failed cloud call leaves
        /// the registry unchanged.
        /// </summary>
        public async Task<LocalStorageInfo> UpdateProjectLocation(LocalStorageInfo storageInfo, double latitude, double longitude)
        {
            if (!double.IsFinite(latitude))
            {
                throw new ArgumentOutOfRangeException(nameof(latitude), latitude, "Latitude must be a finite number.");
            }

            if (!double.IsFinite(longitude))
            {
                throw new ArgumentOutOfRangeException(nameof(longitude), longitude, "Longitude must be a finite number.");
            }

            ArgumentOutOfRangeException.ThrowIfLessThan(latitude, -90d);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(latitude, 90d);
            ArgumentOutOfRangeException.ThrowIfLessThan(longitude, -180d);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(longitude, 180d);

            _logger.LogInformation($"Updating project location for {storageInfo.ProjectId}");

            var location = new JObject
            {
                ["type"] = "Point",
                ["coordinates"] = new JArray(longitude, latitude)
            }.ToString(Newtonsoft.Json.Formatting.None);

            var updatedStorageInfo = storageInfo with { Location = location };
            if (!updatedStorageInfo.IsLocal && updatedStorageInfo.SubscriptionId != LocalStorageInfo.UnlicensedSubscriptionId)
            {
                await _cloudProjectManager.EditProjectDetails(new EditProjectRequest(
                    updatedStorageInfo.ProjectId,
                    updatedStorageInfo.ToCloudProjectInfo(),
                    CloudProjectDetailsEditType.Metadata));
            }

            await _projectRegistry.AddOrReplaceStorageInfo(updatedStorageInfo);

            // An open project with the same id has to be re-keyed: its key is a record whose
            // equality covers the location, so the old key is removed and the entry stored again
            // under the project's refreshed info, or under updatedStorageInfo when that info is
            // null.
            var openProject = _projects.FirstOrDefault(p => p.Key.ProjectId == storageInfo.ProjectId);
            if (openProject.Value is not null)
            {
                // TryRemove fails if another thread removed the entry between the lookup and here;
                // the in-memory info is then left alone and only a warning is logged.
                if (_projects.TryRemove(openProject.Key, out var currentProject))
                {
                    currentProject.UpdateStorageInfoLocation(location);
                    _projects[currentProject.StorageInfo ?? updatedStorageInfo] = currentProject;
                }
                else
                {
                    _logger.LogWarning("Open project {ProjectId} changed concurrently during a location update; its in-memory info was not refreshed", storageInfo.ProjectId);
                }
            }

            return updatedStorageInfo;
        }

        /// <summary>
        /// Closes every open entry for the same file path, deletes the database file and its
        /// folder, drops the project's auth breaker and removes it from the registry. It then
        /// offers to delete or leave the cloud copy when asked to. ResetProjectFromCloudAsync
        /// passes promptCloudDeletion false to skip all dialogs.
        /// </summary>
        public virtual async Task DeleteProject(LocalStorageInfo storageInfo, bool promptCloudDeletion)
        {
            _logger.LogInformation("Deleting database " + storageInfo.Name);

            var dbFilePath = storageInfo.Filepath;
            var deletedLocalDb = false;

            // Hold the per-project open-lock through close/wait/delete so no
            // concurrent open of the same path can open the closed-but-deleting
            // database, or recreate it, mid-delete.
            var openLock = GetOpenLock(storageInfo);
            if(openLock is not null)
            {
                await openLock.WaitAsync();
            }

            try
            {
                // Matches by file path, so records that differ but point at the same file are all
                // closed. CloseProjectSafely removes entries while this loop runs, which
                // enumeration of a ConcurrentDictionary permits.
                foreach(var project in _projects)
                {
                    if(project.Key.Filepath == storageInfo.Filepath)
                    {
                        _logger.LogDebug("Closing project locally to allow for deletion");
                        await CloseProjectSafely(project.Key, project.Value);
                    }
                }

                // Also covers a close started elsewhere for this path, such as the close that
                // SetActiveProject does not await.
                await WaitForPendingClose(storageInfo);

                if(storageInfo.ProjectId is not null)
                {
                    // With the breaker removed, a project later recreated under this id starts
                    // with fresh auth failure state.
                    _authBreakers.TryRemove(storageInfo.ProjectId, out _);
                }

                if(!string.IsNullOrEmpty(dbFilePath))
                {
                    if(File.Exists(dbFilePath))
                    {
                        File.Delete(dbFilePath);
                        deletedLocalDb = true;
                    }

                    // The database's containing folder is deleted recursively, so any other files
                    // in it are removed too. A failure here is logged and the delete carries on.
                    var projectFolder = Path.GetDirectoryName(dbFilePath);
                    if(!string.IsNullOrEmpty(projectFolder) && Directory.Exists(projectFolder))
                    {
                        try
                        {
                            Directory.Delete(projectFolder, recursive: true);
                        }
                        catch(Exception ex)
                        {
                            _logger.LogError(ex, "Failed to fully clean up project folder {0} during delete; leftover files may be re-adopted by the project scan", projectFolder);
                        }
                    }
                }
                else if(storageInfo is not CloudStorageInfo)
                {
                    _logger.LogError("dbFilePath not set");
                }
            }
            finally
            {
                openLock?.Release();
            }

            // Registry removal runs after the lock is released and also when no local file
            // existed.
            await _projectRegistry.RemoveProject(storageInfo.ProjectId);

            if(!storageInfo.IsLocal && promptCloudDeletion)
            {
                // The role comes from the cloud info itself, or from the registry's cached cloud
                // list for a plain local record. When neither has it, role is null and the
                // delete-permission branch is skipped.
                var role = storageInfo is CloudStorageInfo cloudStorageInfo
                    ? cloudStorageInfo.Role
                    : _projectRegistry.CachedCloudProjects?.FirstOrDefault(p => p.ProjectId == storageInfo.ProjectId)?.Role;

                if(role.HasValue && role.Value.HasPermission(Permissions.Delete))
                {
                    // The caption says the project was deleted only when a local file was actually
                    // removed. Choosing delete from cloud runs DeleteFromCloud, which asks for a
                    // second confirmation.
                    var result = await BlockingUserNotification.ShowNormal(
                        message: StringResources.Project_DeletedLocallyCloudPrompt,
                        caption: deletedLocalDb
                            ? StringResources.Project_ProjectDeleted
                            : StringResources.Project_DeleteCloudProject,
                       new[] {
                            NotificationAction.NoOp(StringResources.Project_KeepInCloud),
                            NotificationAction.ForAction(() => DeleteFromCloud(storageInfo), StringResources.Project_DeleteFromCloud),
                        });
                    await result;
                }
                else if(storageInfo is CloudStorageInfo cloudProject)
                {
                    var leaveProject = false;
                    var result = await BlockingUserNotification.ShowWarning(
                        message: StringResources.Project_NoDeleteAccessWarning,
                        caption: StringResources.Project_AdminPrivilegesRequired,
                        actions: new[] {
                            NotificationAction.ForAction(() => leaveProject = true, StringResources.Project_LeaveProject),
                            NotificationAction.NoOp(StringResources.OK),
                        });
                    await result;

                    if(leaveProject)
                    {
                        await LeaveCloudProject(cloudProject);
                    }
                }
                else
                {
                    await ToastNotification.ShowSuccess(StringResources.Project_DeletedLocally);
                }
            }
        }

        /// <summary>
        /// Rebuilds a project's local database from the cloud: backs the local database up,
        /// removes the local project and downloads the cloud project again. Returns a
        /// ProjectResetResult describing how far the reset got.
        /// </summary>
        public async Task<ProjectResetResult> ResetProjectFromCloudAsync(LocalStorageInfo storageInfo, IProgressNotifier progress = null)
        {
            _logger.LogInformation("Resetting local project {ProjectId} from cloud ({Name})", storageInfo.ProjectId, storageInfo.Name);

            // (1) Back up the local database first; abort if the backup fails so no data is lost.
            try
            {
                progress?.UpdateStatus(StringResources.Sync_ResetProgressBackingUp + "…");
                // The open project is found only when it was opened under an equal record;
                // otherwise null is passed along with the file path.
                _projects.TryGetValue(storageInfo, out var loadedProjectForBackup);
                var backupInfo = await _projectBackupService.CreateBackup(storageInfo.Filepath, loadedProjectForBackup);
                _logger.LogWarning("Created backup {BackupName} before resetting project {ProjectId}", backupInfo.Name, storageInfo.ProjectId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to back up project {ProjectId}; reset aborted", storageInfo.ProjectId);
                return ProjectResetResult.BackupFailed;
            }

            // (2) The re-download needs the network; back out before deleting anything (backup kept).
            if (!await _accountManager.IsOnline())
            {
                _logger.LogWarning("Offline; cannot reset project {ProjectId} from the cloud", storageInfo.ProjectId);
                return ProjectResetResult.Offline;
            }

            // (3) Locate the cloud record before deleting anything.
            CloudStorageInfo cloudInfo;
            try
            {
                // A failure to fetch is reported as CloudProjectNotFound as well, so the result
                // does not tell it apart from a missing record. Nothing has been deleted at this
                // point, and the backup is kept.
                var available = await _projectRegistry.FetchAvailableCloudProjects();
                cloudInfo = available.FirstOrDefault(p => p.ProjectId == storageInfo.ProjectId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to fetch cloud projects to reset {ProjectId}; reset aborted (backup kept)", storageInfo.ProjectId);
                return ProjectResetResult.CloudProjectNotFound;
            }
            if (cloudInfo is null)
            {
                _logger.LogError("Could not find cloud project {ProjectId} to re-download; reset aborted (backup kept)", storageInfo.ProjectId);
                return ProjectResetResult.CloudProjectNotFound;
            }

            // Remove the local project without prompting about the cloud copy.
            try
            {
                // Closing through CloseActiveProject activates another open project, if any, and
                // raises ActiveStorageChanged, which the close inside DeleteProject does not do.
                if (ActiveStorageInfo?.ProjectId == storageInfo.ProjectId)
                {
                    await CloseActiveProject();
                }
                await DeleteProject(storageInfo, promptCloudDeletion: false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove local project {ProjectId} during reset; local project left in place", storageInfo.ProjectId);
                return ProjectResetResult.Failed;
            }

            // (4) Re-download the cloud project into a fresh local database.
            try
            {
                progress?.UpdateStatus(StringResources.Sync_ResetProgressDownloading + "…");
                // DownloadCloudProjectAsync creates an empty database, registers it and makes it
                // active, which is why step 5 reads ActiveStorage.
                await DownloadCloudProjectAsync(cloudInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Local project {ProjectId} was removed but the clean re-download failed; the backup must be imported to recover", storageInfo.ProjectId);
                return ProjectResetResult.FailedAfterDelete;
            }

            // (5) Best-effort: pull the template into the active project and start a sync;
            // a failure here is only logged.
            try
            {
                var resetProject = ActiveStorage;
                if (resetProject is not null)
                {
                    await resetProject.PullTemplateAsync();
                    // The sync is not awaited; its failures go to the logger and do not change
                    // this method's result.
                    resetProject.SynchronizeAsync().SafeFireAndForget(_logger);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Project {ProjectId} was reset but the initial template pull failed; background sync will retry", storageInfo.ProjectId);
            }

            return ProjectResetResult.Success;
        }

        /// <summary>
        /// Drops the auth circuit breaker state for a project whose credentials are
        /// known to be good again. No-op for projects without a breaker.
        /// </summary>
        public void ResetSyncAuthBreaker(LocalStorageInfo info)
        {
            if (info?.ProjectId is not null && _authBreakers.TryGetValue(info.ProjectId, out var breaker))
            {
                _logger.LogDebug("Resetting sync-auth breaker for {0} (auth known-good)", info.Name);
                breaker.Reset();
            }
        }

        /// <summary>
        /// Emits an analytics event only when a project's breaker changes between
        /// open and closed, so repeated calls do not spam the analytics backend.
        /// </summary>
        public void ReportSyncAuthBreakerState(LocalStorageInfo info)
        {
            if (info?.ProjectId is null || !_authBreakers.TryGetValue(info.ProjectId, out var breaker))
            {
                return; // no breaker yet == closed; nothing to transition from
            }

            var isOpen = breaker.IsOpen;
            // Example: the first call after a breaker opens finds no recorded state, so wasOpen is
            // false and isOpen true, and an open event is sent. Repeated calls while it stays open
            // return early, and the first call after it closes sends a close event.
            var wasOpen = _breakerLastOpen.TryGetValue(info.ProjectId, out var last) && last;
            if (isOpen == wasOpen)
            {
                return;
            }

            _breakerLastOpen[info.ProjectId] = isOpen;
            AnalyticsWrapper.TrackEvent("sync.breaker.transition", new Dictionary<string, string>
            {
                { "direction", isOpen ? "open" : "close" },
                { "project_id", info.ProjectId },
            });
        }

        #endregion

        #region IProjectManager Methods

        /// <summary>
        /// One breaker per project id, kept across close and reopen so auth failures
        /// accumulate; it is reset by ResetSyncAuthBreaker and dropped when the project is deleted.
        /// </summary>
        internal SyncAuthCircuitBreaker GetAuthCircuitBreaker(LocalStorageInfo info)
        {
            // Needs a non-null ProjectId, since ConcurrentDictionary rejects null keys.
            return _authBreakers.GetOrAdd(info.ProjectId, _ => new SyncAuthCircuitBreaker());
        }

        /// <summary>
        /// One lock per project file serializes open/close/rename/delete so a fast
        /// open/close cycle cannot interleave into an orphan handle. Entries are left in
        /// the dictionary after close so a racy waiter never becomes the sole owner of a
        /// fresh lock; the map is bounded by projects opened this session.
        /// </summary>
        private SemaphoreSlim GetOpenLock(LocalStorageInfo storageInfo)
        {
            // Returns null when the info or its path is missing; every caller then goes ahead
            // without locking.
            return storageInfo?.Filepath is null
                ? null
                : _openLocks.GetOrAdd(storageInfo.Filepath, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// Opens a project without making it active, or returns the entry already open under an
        /// equal record. An existing entry that is no longer initialized is re-opened in place with
        /// its own stored info. A new ProjectStorage is added to the dictionary only after Open
        /// returns, so a failed open leaves no entry behind.
        /// </summary>
        public async Task<IProjectStorage> OpenBackgroundProject(LocalStorageInfo storageInfo)
        {
            // Hold the per-project open-lock so the open can't interleave with a close,
            // rename or delete of the same file.
            var dbLock = GetOpenLock(storageInfo);
            if (dbLock is not null)
            {
                await dbLock.WaitAsync();
            }

            try
            {
                // Waiting while holding the lock ensures that a close of this file started earlier
                // has released it before it is opened again.
                await WaitForPendingClose(storageInfo);
                if (_projects.TryGetValue(storageInfo, out var existing))
                {
                    if (!existing.IsInitialized && existing.StorageInfo is not null)
                    {
                        _logger.LogWarning("Re-opening project");
                        var priorProject = existing;
                        var openInfo = existing.StorageInfo;
                        var openUser = await GetActiveUserInfo();
                        await priorProject.Open(openInfo, openUser, _authorizationTokenProvider, GetAuthCircuitBreaker(existing.StorageInfo));
                    }

                    _logger.LogDebug("Project {0} already opened", storageInfo.Name);
                    return existing;
                }

                var project = CreateProjectStorage(storageInfo.Name);
                var user = await GetActiveUserInfo();
                await project.Open(storageInfo, user, _authorizationTokenProvider, GetAuthCircuitBreaker(storageInfo));
                _projects[storageInfo] = project;

                return project;
            }
            finally
            {
                dbLock?.Release();
            }
        }

        /// <summary>
        /// Makes the given project active and closes the previous active project without awaiting
        /// it; passing null only closes it and returns null. If an equal record is already active,
        /// that project is returned, and re-opened under the lock first when it is no longer
        /// initialized. Otherwise ActiveStorageChanging is raised, an open entry is reused or a new
        /// one is created and opened under the lock, and ActiveStorageInitialized follows.
        /// </summary>
        public async Task<IProjectStorage> SetActiveProject(LocalStorageInfo storageInfo)
        {
            // Prefer the registry's current entry over an outdated caller snapshot
            // of the same project (see GetCurrentStorageInfo).
            storageInfo = GetCurrentStorageInfo(storageInfo);

            var closingProject = ActiveProject;
            if(closingProject?.StorageInfo?.Name != storageInfo?.Name)
            {
                _logger.LogInformation($"Updating active project from {closingProject?.StorageInfo?.Name} to {storageInfo?.Name}");
            }

            // Can't assume database is closed
            if(closingProject is not null && storageInfo is not null
                && closingProject.StorageInfo == storageInfo)
            {
                _logger.LogInformation($"Project '{storageInfo.Name}' was already set as the active project");
                if(!closingProject.IsInitialized)
                {
                    // Re-open through the same open-lock so it can't interleave with a
                    // rename or another open of the same project.
                    var renameLock = GetOpenLock(storageInfo);
                    if(renameLock is not null)
                    {
                        await renameLock.WaitAsync();
                    }

                    try
                    {
                        await WaitForPendingClose(storageInfo);
                        // Checked again after taking the lock and waiting for any close, because
                        // another caller may have re-opened the project in the meantime.
                        if(!closingProject.IsInitialized)
                        {
                            var priorProject = closingProject;
                            var openInfo = storageInfo;
                            var openUser = await GetActiveUserInfo();
                            await priorProject.Open(openInfo, openUser, _authorizationTokenProvider, GetAuthCircuitBreaker(storageInfo));
                        }
                    }
                    finally
                    {
                        renameLock?.Release();
                    }
                }
                return closingProject;
            }

            // The close is not awaited. Its synchronous part removes the project from the
            // dictionary, clears the active slot and registers the close task under its path
            // before CloseProject first yields, so the WaitForPendingClose below sees it when both
            // are for the same path. A null project closes nothing.
            CloseProject(closingProject).SafeFireAndForget(_logger);

            // Can't assume another project was opened or fully closed by this point
            if(storageInfo is not null)
            {
                var projectLoadingEvent = new LocalStorageInfoEventArgs(storageInfo);
                await ActiveStorageChanging.InvokeAsync(this, projectLoadingEvent);

                // Serialize the open with closes, renames and deletes of the same file.
                var dbLock = GetOpenLock(storageInfo);
                if(dbLock is not null)
                {
                    await dbLock.WaitAsync();
                }

                ProjectStorage project;
                var openedNewProject = false;
                try
                {
                    await WaitForPendingClose(storageInfo);

                    // Reuses a background project opened under an equal record. The setter raises
                    // ActiveStorageChanged before any re-open.
                    if(_projects.TryGetValue(storageInfo, out project))
                    {
                        ActiveProject = project;

                        if(!project.IsInitialized && project.StorageInfo is not null)
                        {
                            _logger.LogWarning("Re-opening background project to set as active");
                            var priorSwitched = project;
                            var swInfo = project.StorageInfo;
                            var swUser = await GetActiveUserInfo();
                            await priorSwitched.Open(swInfo, swUser, _authorizationTokenProvider, GetAuthCircuitBreaker(project.StorageInfo));
                        }
                    }
                    else
                    {
                        project = CreateProjectStorage(storageInfo.Name);
                        // ActiveProject is assigned before Open, so ActiveStorageChanged handlers
                        // see the project while it is still opening.
                        ActiveProject = project;
                        var newUser = await GetActiveUserInfo();
                        await project.Open(storageInfo, newUser, _authorizationTokenProvider, GetAuthCircuitBreaker(storageInfo));
                        _projects[storageInfo] = project;
                        openedNewProject = true;
                    }
                }
                finally
                {
                    dbLock?.Release();
                }

                await ActiveStorageInitialized.InvokeAsync(this, new LocalStorageInfoEventArgs(storageInfo));

                // Opening a project can change its storage info; store the new info
                // when the user has the permission to.
                if(openedNewProject && project.StorageInfo != storageInfo && project.CurrentUser.HasPermission(Permissions.Delete))
                {
                    _logger.LogDebug("Updating storage info after opening project");
                    await _projectRegistry.AddOrReplaceStorageInfo(project.StorageInfo);
                }

                return project;
            }
            else
            {
                _logger.LogDebug("Closed active project");
            }

            return null;
        }

        /// <summary>
        /// Closes the active project and makes another opened project, if any, the active one.
        /// </summary>
        public async Task CloseActiveProject(bool waitForClose = false)
        {
            var activeProject = ActiveProject;
            var storageInfo = activeProject?.StorageInfo;

            // Picks any other open project. A ConcurrentDictionary has no defined order, so which
            // one is chosen is not fixed. When no other project is open, the default pair has a
            // null key, and SetActiveProject(null) only closes the active project.
            var currentProject = _projects.FirstOrDefault(p => p.Value != activeProject);

            _logger.LogInformation($"Closing project: {activeProject?.ActiveDatabaseName}. Setting '{currentProject.Key?.Name}' as active project");
            await SetActiveProject(currentProject.Key);

            // Callers that delete or overwrite the database right after closing wait
            // for the close of its file to finish.
            if(waitForClose && storageInfo is not null)
            {
                await WaitForPendingClose(storageInfo);
            }
        }

        /// <summary>
        /// Returns the registry's current entry for the project when it refers to the same
        /// file and mode as the caller's copy, so an outdated snapshot does not open a second
        /// handle for the same file; otherwise returns the caller's copy unchanged.
        /// </summary>
        private LocalStorageInfo GetCurrentStorageInfo(LocalStorageInfo storageInfo)
        {
            if(string.IsNullOrEmpty(storageInfo?.ProjectId))
            {
                return storageInfo;
            }

            LocalStorageInfo current;
            try
            {
                // If reading the registry throws InvalidOperationException, the caller's copy is
                // used.
                if(_projectRegistry.Projects is null
                    || !_projectRegistry.Projects.TryGetValue(storageInfo.ProjectId, out current))
                {
                    return storageInfo;
                }
            }
            catch(InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "Could not read the registry for '{Name}'; using the caller's snapshot", storageInfo.Name);
                return storageInfo;
            }

            // Example: a caller holding an older copy with a different color but the same Filepath
            // and Mode gets the registry entry. A copy pointing at another file or mode keeps its
            // own values, and so does an identical one.
            if(current is null || current == storageInfo
                || current.Filepath != storageInfo.Filepath || current.Mode != storageInfo.Mode)
            {
                return storageInfo;
            }

            _logger.LogInformation("Using the registry's current info for '{Name}' instead of the caller's outdated snapshot", storageInfo.Name);
            return current;
        }

        /// <summary>
        /// Closes an open project that is not active. The check runs once before the lock, so
        /// nothing is waited for when there is nothing to close, and again under the lock. The
        /// close is started under the lock, so its dictionary removal and task registration happen
        /// there, but it is awaited after release so the lock is not held for the whole close.
        /// Later opens wait through WaitForPendingClose.
        /// </summary>
        public async Task CloseBackgroundProject(LocalStorageInfo info)
        {
            if(!TryGetBackgroundProjectToClose(info, out var project))
            {
                return;
            }

            // OpenBackgroundProject / SetActiveProject take this same lock.
            var dbLock = GetOpenLock(info);
            if(dbLock is not null)
            {
                await dbLock.WaitAsync();
            }

            Task closeTask;
            try
            {
                // Re-validate: the project may have become active while waiting for the lock.
                if(!TryGetBackgroundProjectToClose(info, out project))
                {
                    return;
                }
                closeTask = CloseProject(project);
            }
            finally
            {
                dbLock?.Release();
            }

            await closeTask;
        }

        private bool TryGetBackgroundProjectToClose(LocalStorageInfo info, out ProjectStorage project)
        {
            // The active check compares project ids, so any record for the active project is
            // refused; the lookup below uses record equality.
            if(info.ProjectId == ActiveStorageInfo?.ProjectId)
            {
                _logger.LogInformation($"{info.Name} is the active project so it will not be closed as a background project");
                project = null;
                return false;
            }

            if(!_projects.TryGetValue(info, out project))
            {
                _logger.LogWarning($"'{info.Name}' was not opened as a background project");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes a project under its own StorageInfo or, when that is null, under whichever
        /// dictionary key maps to the same instance. If no key is found the key is null, and
        /// CloseProjectSafely still closes the project without touching the dictionary.
        /// </summary>
        private async Task CloseProject(ProjectStorage currentProject)
        {
            var storageInfo = currentProject?.StorageInfo;
            if(storageInfo is not null)
            {
                await CloseProjectSafely(storageInfo, currentProject);
                return;
            }

            if(currentProject is not null)
            {
                var activeProject = _projects.FirstOrDefault(v => v.Value == currentProject);
                await CloseProjectSafely(activeProject.Key, currentProject);
            }
        }

        /// <summary>
        /// Starts the close, publishes it in _closingProjects, removes the dictionary entry and
        /// clears the active slot, all before awaiting; then it awaits and unregisters the close.
        /// When the exact key is not present, every key with the same project id is removed
        /// instead. An exception from the close reaches the caller after the cleanup in finally.
        /// </summary>
        private async Task CloseProjectSafely(LocalStorageInfo storageInfo, ProjectStorage project)
        {
            if(project.SyncInProgress)
            {
                _logger.LogWarning("Project {0} was actively syncing when the close request occurred.", storageInfo?.Name);
            }

            var closeTask = project.CloseAsync();
            var info = storageInfo?.Filepath;
            if(info is not null)
            {
                // Register before awaiting so a waiter on the same path observes the in-flight close.
                _closingProjects[info] = closeTask;
            }

            if(storageInfo is not null)
            {
                if(!_projects.Remove(storageInfo, out _))
                {
                    _logger.LogWarning("Storage info did not match project being closed");
                    var matches = _projects.Keys.Where(k => k.ProjectId == storageInfo.ProjectId).ToList();
                    foreach(var match in matches)
                    {
                        _logger.LogWarning("Removing project ID match {0}", match.Name);
                        _projects.Remove(match, out _);
                    }
                }

                if(ActiveProject?.StorageInfo == storageInfo)
                {
                    _logger.LogInformation($"The active project '{storageInfo.Name}' was closed");
                    // Written to the field, not the property, so neither analytics nor
                    // ActiveStorageChanged fires here.
                    _activeStorage = null;
                }
            }
            else
            {
                _logger.LogWarning("Tried to remove a project that wasn't cached");
            }

            try
            {
                await closeTask.ConfigureAwait(false);
            }
            finally
            {
                if(info is not null)
                {
                    // Removes the entry only if it still holds this task, so a newer close
                    // registered for the same path stays visible to waiters.
                    _closingProjects.TryRemove(new KeyValuePair<string, Task>(info, closeTask));
                }

                if(storageInfo is not null)
                {
                    _logger.LogDebug("Closed project: {name}", storageInfo.Name);
                }
            }
        }

        /// <summary>
        /// Awaits any in-flight close of the given project's file. No-op when nothing
        /// is closing for the path.
        /// </summary>
        public Task WaitForProjectCloseAsync(LocalStorageInfo storageInfo)
        {
            return WaitForPendingClose(storageInfo);
        }

        /// <summary>
        /// A faulted close is logged and swallowed so the caller can still open or delete the file.
        /// With no path, or no close registered for it, this returns at once.
        /// </summary>
        private async Task WaitForPendingClose(LocalStorageInfo storageInfo)
        {
            if(storageInfo?.Filepath is not null && _closingProjects.TryGetValue(storageInfo.Filepath, out var closingTask))
            {
                _logger.LogDebug("Waiting for in-flight close of '{0}' to finish before opening", storageInfo.Name);
                try
                {
                    await closingTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "In-flight close of '{0}' faulted; proceeding to open", storageInfo.Name);
                }
            }
        }

        /// <summary>
        /// Refreshes the account on every call. With no account the shared local user is returned
        /// and the role is ignored; otherwise the account is wrapped with the role, which defaults
        /// to Unauthorized and is ProjectAdmin when creating or downloading.
        /// </summary>
        private async Task<IProjectUser> GetActiveUserInfo(Role role = Role.Unauthorized)
        {
            var userAccount = await _accountManager.RefreshActiveUserAccount();

            if(userAccount is null)
            {
                return ProjectUser.LocalUser;
            }

            return new AuthenticatedProjectUser(userAccount, role);
        }

        /// <summary>
        /// GetOrCreateProjectDirectory but this also creates it if need be
        /// </summary>
        private async Task<string> GetAndCreatePath(string projectId)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls for
            // one project id succeed.
            var enclosingDirectory = await _projectRegistry.GetProjectDirectory(projectId);
            Directory.CreateDirectory(enclosingDirectory);
            return enclosingDirectory;
        }

        /// <summary>
        /// Create a cloud project with specified cloud info
        /// </summary>
        /// <param name="projectId">Cloud id</param>
        /// <param name="projectName">The name of the local project</param>
        /// <param name="color">The color of the project</param>
        /// <param name="icon">The project icon</param>
        public async Task<LocalStorageInfo> CreateCloudProjectFromImportAsync(string projectId, string projectName, string color, int? icon, string virtualFolderPath, string oldTenantId = "")
        {
            // Turns an existing local database into a cloud project. The file named after
            // projectName must already exist in the project id's folder, and the selected license
            // supplies the subscription. The color defaults to #444444 in both the local info and
            // the request, while a missing icon becomes 51 only in the cloud request. The cloud
            // project is created before the registry write, and the project is made active at the
            // end.
            var enclosingDirectory = await GetAndCreatePath(projectId);

            var activeUser = await GetActiveUserInfo(Role.ProjectAdmin);
            var activeUserAccount = await _accountManager.RefreshActiveUserAccount();
            LicenseAssignment defaultAssignment = activeUserAccount?.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);

            if(defaultAssignment is null)
            {
                throw new InvalidOperationException("Valid software license must exist to create a cloud project");
            }

            var projectPath = Path.Combine(enclosingDirectory, _projectRegistry.GetProjectFileName(projectName));

            if(!File.Exists(projectPath))
            {
                throw new IOException($"Project matching {projectName} does not exist");
            }

            if(string.IsNullOrEmpty(color))
            {
                color = "#444444";
            }

            virtualFolderPath = GetValidVirtualFolderPath(virtualFolderPath);
            var newProjectInfo = new LocalStorageInfo(
                projectName,
                defaultAssignment.SubscriptionId,
                projectId,
                false,
                projectPath,
                activeUser.Id,
                color,
                icon,
                virtualFolderPath,
                new Uri(_appSettings.GalsanexBackendUrl));

            // Remove "old" buffer if it's there...
            _projects.Remove(newProjectInfo, out var temporaryProjectStorage);

            _logger.LogDebug($"Creating cloud project {newProjectInfo.ProjectId}");

            await _cloudProjectManager.CreateProject(new CreateProjectRequest(
                newProjectInfo.ProjectId,
                newProjectInfo.Name,
                color,
                icon ?? 51,
                virtualFolderPath,
                newProjectInfo.SubscriptionId)
            { OldTenantId = oldTenantId });
            await _projectRegistry.AddOrReplaceStorageInfo(newProjectInfo);

            await SetActiveProject(newProjectInfo);

            return newProjectInfo;
        }

        /// <summary>
        /// Create a project with specified folder
        /// </summary>
        /// <param name="isLocal">Want cloud project? Otherwise local project</param>
        public async Task<LocalStorageInfo> CreateProjectFromTemplateAsync(string projectName, string subscriptionId, bool isLocal, ProjectTemplate template, string virtualFolderPath, bool isMasterTemplate = false, string masterTemplateProjectId = null)
        {
            // Creates a project with a new id: first in the cloud unless isLocal, then as a local
            // database built from the template. It is then registered with a cloud update, added
            // to the open set and made active. A null subscriptionId takes the selected license's
            // subscription, or an empty string when none is selected. On any failure the new
            // folder is removed only if it holds no files, and the exception is rethrown.
            _logger.LogDebug("Creating project '{ProjectName}' Local Only: {IsLocal}", projectName, isLocal);

            var activeUser = await GetActiveUserInfo(Role.ProjectAdmin);
            var activeUserAccount = await _accountManager.RefreshActiveUserAccount();
            LicenseAssignment defaultAssignment = activeUserAccount?.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);

            if (subscriptionId is null)
            {
                subscriptionId = defaultAssignment?.SubscriptionId ?? string.Empty;
            }

            var projectId = FirebaseIDGenerator.GenerateID();
            var enclosingDirectory = await GetAndCreatePath(projectId);

            virtualFolderPath = GetValidVirtualFolderPath(virtualFolderPath);
            try
            {
                var projectPath = Path.Combine(enclosingDirectory, _projectRegistry.GetProjectFileName(projectName));

                if(File.Exists(projectPath))
                {
                    throw new IOException($"Project matching {projectName} already exists");
                }

                var projectInfo = new LocalStorageInfo(
                    projectName,
                    subscriptionId,
                    projectId,
                    isLocal,
                    projectPath,
                    activeUser.Id,
                    template.TemplateInfo.Color ?? string.Empty,
                    template.TemplateInfo.Icon,
                    virtualFolderPath,
                    new Uri(_appSettings.GalsanexBackendUrl),
                    IsMasterTemplate: isMasterTemplate,
                    MasterTemplateProjectId: masterTemplateProjectId) { Srid = template.Srid };

                var newProject = CreateProjectStorage(projectName);

                if(!isLocal)
                {
                    _logger.LogInformation("Creating cloud project");
                    await _cloudProjectManager.CreateProject(new CreateProjectRequest(
                        projectInfo.ProjectId,
                        projectInfo.Name,
                        projectInfo.Color ?? template.TemplateInfo.Color ?? "#555555",
                        projectInfo.Icon ?? template.TemplateInfo.Icon,
                        projectInfo.FolderPath,
                        projectInfo.SubscriptionId)
                    { IsMasterTemplate = isMasterTemplate, MasterTemplateProjectId = masterTemplateProjectId });
                }

                await newProject.Create(projectInfo, activeUser, template, _authorizationTokenProvider, authCircuitBreaker: GetAuthCircuitBreaker(projectInfo));
                await _projectRegistry.AddOrReplaceStorageInfo(projectInfo, updateCloud: true);
                _projects[projectInfo] = newProject;

                await SetActiveProject(projectInfo);

                return projectInfo;
            }
            catch(Exception ex)
            {
                // SQLite errors get their code and message logged before the common clean-up.
                if(ex is SQLiteException sqlEx)
                {
                    _logger.LogError($"Failed to create project due to SQL error {sqlEx.SqliteErrorCode}: {sqlEx.SqliteMessage}");
                }
                if(!DeleteEmptyFolder(enclosingDirectory))
                {
                    _logger.LogWarning(ex, "Failed to do proper clean up after failing to create project");
                }
                throw;
            }
        }

        /// <summary>
        /// Downloads the given project from the server then opens it
        /// </summary>
        public virtual async Task<LocalStorageInfo> DownloadCloudProjectAsync(CloudStorageInfo cloudInfo)
        {
            // Downloads into a new empty local database under the project id's folder, then
            // registers, caches and activates it. An existing file at the target path is announced
            // to the user, backed up and deleted before the new database is created. On failure
            // the folder is removed only when it holds no files, and the exception is rethrown.
            var activeUser = await GetActiveUserInfo(Role.ProjectAdmin);
            var enclosingDirectory = await GetAndCreatePath(cloudInfo.ProjectId);

            try
            {
                var projectPath = Path.Combine(enclosingDirectory, _projectRegistry.GetProjectFileName(cloudInfo.Name));

                if (File.Exists(projectPath))
                {
                    var result = await UserNotification.ShowWarning(
                            StringResources.Project_ExistingLocalCopyMessage,
                            StringResources.Project_ExistingLocalCopy,
                            [NotificationAction.NoOp(StringResources.OK)]);

                    var backupInfo = await _projectBackupService.CreateBackup(projectPath);

                    _logger.LogWarning($"Project matching {cloudInfo.Name} already exists");
                    _logger.LogError("Overwritting existing database to download cloud project");
                    File.Delete(projectPath);
                }

                var downloadInfo = new LocalStorageInfo(
                    cloudInfo.Name,
                    cloudInfo.SubscriptionId,
                    cloudInfo.ProjectId,
                    false,
                    projectPath,
                    activeUser.Id,
                    cloudInfo.Color,
                    cloudInfo.Icon,
                    cloudInfo.Path,    // Note: This appears to be virtual path rather than an actual path
                    new Uri(_appSettings.GalsanexBackendUrl),
                    cloudInfo.Mode,
                    cloudInfo.MetaData,
                    cloudInfo.IsMasterTemplate,
                    cloudInfo.MasterTemplateProjectId,
                    cloudInfo.MasterTemplateName,
                    Location: cloudInfo.Location);

                var newProject = CreateProjectStorage(cloudInfo.ProjectName);
                await newProject.Create(downloadInfo, activeUser, null, _authorizationTokenProvider, isEmpty: true, GetAuthCircuitBreaker(downloadInfo));
                await _projectRegistry.AddOrReplaceStorageInfo(downloadInfo);
                _projects[downloadInfo] = newProject;

                await SetActiveProject(downloadInfo);

                return downloadInfo;
            }
            catch
            {
                // Clean up the placeholder folder after any failure
                if(!DeleteEmptyFolder(enclosingDirectory))
                {
                    _logger.LogWarning("Failed to do proper clean up after failing to download project");
                }
                throw;
            }
        }

        /// <summary>
        /// Virtual so derived classes can supply their own storage; each storage gets a logger
        /// named after the project.
        /// </summary>
        protected virtual ProjectStorage CreateProjectStorage(string projectName)
        {
            return new ProjectStorage(App, _accountManager, GetStorageLogger(projectName));
        }

        /// <summary>
        /// Example: the name Very.Long.Project.Name.Here is cut to its first 20 characters,
        /// Very.Long.Project.Na, and dots become underscores, giving Very_Long_Project_Na. A null
        /// name uses ProjectStorage.
        /// </summary>
        private ILogger GetStorageLogger(string projectName)
        {
            if(projectName == null)
            {
                projectName = "ProjectStorage";
            }
            else if(projectName.Length > 20)
            {
                projectName = projectName.Substring(0, 20);
            }
            projectName = projectName.Replace('.', '_');
            return _loggerProvider.CreateLogger(projectName);
        }

        /// <summary>
        /// Change the subscription of a project
        /// </summary>
        /// <param name="info">Project to change</param>
        /// <param name="subscriptionId">Subscription to change to. Must not be local.</param>
        public async Task ChangeProjectSubscriptionAsync(LocalStorageInfo info, string subscriptionId)
        {
            // A missing license throws before any work. After that every exception, from the cloud
            // call or the registry write, is logged and not rethrown. The registry is written only
            // after the cloud change succeeds.
            if(!await _accountManager.CurrentUserHasValidLicenseSelectedAsync())
            {
                throw new InvalidOperationException("Valid software license must exist to change project subscription");
            }
            try
            {
                await _cloudProjectManager.ChangeProjectSubscription(info.ProjectId, subscriptionId);

                var newInfo = info with { SubscriptionId = subscriptionId };
                await _projectRegistry.AddOrReplaceStorageInfo(newInfo, updateCloud: true);
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Removes the active user from the given cloud project.
        /// </summary>
        public async Task LeaveCloudProject(CloudStorageInfo storageInfo)
        {
            // Requires a logged-in account. The outcome of the revoke is shown as a toast and
            // failures are not rethrown; the local copy and registry entry are left as they are.
            if(_accountManager.ActiveAccount?.UserAccountId is null)
            {
                throw new InvalidOperationException("User account must be logged in to leave project");
            }

            try
            {
                await _cloudProjectManager.RevokeUserFromProject(storageInfo.ProjectId, _accountManager.ActiveAccount.UserAccountId);

                await ToastNotification.ShowSuccess(string.Format(StringResources.Project_LeftProject, storageInfo.Name));
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Failed to leave project");
                await ToastNotification.ShowError(StringResources.Project_FailedToLeaveProject);
            }
        }

        /// <summary>
        /// Will return a uta virtual folder parameter that is valid
        /// </summary>
        /// <param name="virtualFolderPath"> Folder Path </param>
        private string GetValidVirtualFolderPath(string virtualFolderPath)
        {
            // Any path that fails validation falls back to the root /.
            if (!FolderPathUtilities.IsPathValid(virtualFolderPath))
            {
                _logger.LogWarning("Virtual folder path was invalid. Path: {virtualFolderPath}", virtualFolderPath);
                return "/";
            }

            return virtualFolderPath;
        }

        #endregion

        #region Helper methods
        /// <summary>
        /// Closes every open project synchronously, then disposes the per-path semaphores. Close
        /// tasks still tracked in _closingProjects are not awaited.
        /// </summary>
        public void Dispose()
        {
            foreach(KeyValuePair<LocalStorageInfo, ProjectStorage> project in _projects)
            {
                project.Value.Close();
            }
            _projects.Clear();

            foreach(SemaphoreSlim dbLock in _openLocks.Values)
            {
                dbLock.Dispose();
            }
            _openLocks.Clear();
        }

        /// <summary>
        /// Delete specified folder if it's empty
        /// </summary>
        /// <param name="folderPath">Folder to delete</param>
        /// <returns>If folder deleted or not</returns>
        private static bool DeleteEmptyFolder(string folderPath)
        {
            // Returns false when the folder is missing or has files directly in it; only files at
            // the top level are counted.
            if(Directory.Exists(folderPath))
            {
                var files = Directory.GetFiles(folderPath);

                if(files.Length == 0)
                {
                    Directory.Delete(folderPath);
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
