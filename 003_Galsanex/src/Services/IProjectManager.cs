using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.Services;

/// <summary>
/// Outcomes of resetting a project from the cloud. FailedAfterDelete means the local copy is
/// already gone.
/// </summary>
public enum ProjectResetResult
{
    Success,
    /// <summary>
    /// Something went wrong backing up the current project
    /// </summary>
    BackupFailed,

    /// <summary>
    /// Device reported that it is offline but no known cloud project is
    /// available
    /// </summary>
    Offline,

    /// <summary>
    /// Cloud project not found
    /// </summary>
    CloudProjectNotFound,

    /// <summary>
    /// Failed. Device may be offline.
    /// </summary>
    Failed,

    /// <summary>
    /// Something went wrong downloading the new project file. Current
    /// project has been deleted.
    /// </summary>
    FailedAfterDelete
}

/// <summary>
/// Owns the active and background project storages and their lifecycle.
/// </summary>
public interface IProjectManager
{
    IProjectStorage? ActiveStorage { get; }
    LocalStorageInfo? ActiveStorageInfo { get; }
    IReadOnlyCollection<LocalStorageInfo> OpenedProjects { get; }

    /// <summary>
    /// isMasterTemplate and masterTemplateProjectId link the new project to a master template
    /// project.
    /// </summary>
    Task<LocalStorageInfo> CreateProjectFromTemplateAsync(
        string projectName,
        string subscriptionId,
        bool isOffline,
        ProjectTemplate template,
        string folderPath,
        bool isMasterTemplate = false,
        string masterTemplateProjectId = null);

    /// <summary>
    /// Path: Create project using existing project
    /// This is a strict copy. No checks done beyond
    /// that the project is synchronized.
    /// This only occurs for cloud projects.
    /// </summary>
    Task<LocalStorageInfo> CreateCloudProjectFromImportAsync(
        string projectId,
        string projectName,
        string color,
        int? icon,
        string virtualFolderPath,
        string oldTenantId = "");
    /// <summary>
    /// Moves a project to another subscription.
    /// </summary>
    Task ChangeProjectSubscriptionAsync(LocalStorageInfo info, string subscriptionId);

    /// <summary>
    /// Opens a project without making it active.
    /// </summary>
    Task<IProjectStorage> OpenBackgroundProject(LocalStorageInfo info);
    /// <summary>
    /// Makes the project active and returns its storage.
    /// </summary>
    Task<IProjectStorage> SetActiveProject(LocalStorageInfo info);

    /// <summary>
    /// Closes the active project and disposes the associate storage.
    /// </summary>
    /// <param name="waitForClose">
    /// Setting this to true makes it so that the returned Task does not
    /// complete until the database storage inside the project has shut down
    /// completely and disposed
    /// </param>
    Task CloseActiveProject(bool waitForClose = false);

    /// <summary>
    /// Completes when the given project's storage has fully closed.
    /// </summary>
    Task WaitForProjectCloseAsync(LocalStorageInfo storageInfo);

    /// <summary>
    /// Clears the sync authorization breaker for the project.
    /// </summary>
    void ResetSyncAuthBreaker(LocalStorageInfo info);

    /// <summary>
    /// Re-publishes the persisted auth-failed gauge for this project from its
    /// <see cref="SyncAuthBreaker"/> state. Used by UI surfaces that open lazily and so can
    /// have missed the <c>StateChanged</c> event for a breaker that was already carrying a
    /// countdown or stopped state at the time.
    /// </summary>
    void ReportSyncAuthBreakerState(LocalStorageInfo info);
    Task CloseBackgroundProject(LocalStorageInfo info);
    Task<LocalStorageInfo> DownloadCloudProjectAsync(CloudStorageInfo cloudInfo);
    /// <summary>
    /// The current project may be deleted before the download; check the result for
    /// FailedAfterDelete.
    /// </summary>
    Task<ProjectResetResult> ResetProjectFromCloudAsync(LocalStorageInfo storageInfo, IProgressNotifier? progress = null);
    /// <summary>
    /// ActiveStorageChanging fires before the switch, ActiveStorageChanged after it, and
    /// ActiveStorageInitialized once the new storage is ready.
    /// </summary>
    event EventHandler ActiveStorageChanged;
    event EventHandler<LocalStorageInfoEventArgs> ActiveStorageChanging;
    event EventHandler<LocalStorageInfoEventArgs> ActiveStorageInitialized;

    Task<LocalStorageInfo> RenameProject(LocalStorageInfo storageInfo, string newName);
    Task<LocalStorageInfo> UpdateProjectLocation(LocalStorageInfo storageInfo, double latitude, double longitude);
    /// <summary>
    /// promptCloudDeletion controls whether the user is asked about deleting the cloud copy as
    /// well.
    /// </summary>
    Task DeleteProject(LocalStorageInfo storageInfo, bool promptCloudDeletion);
}
