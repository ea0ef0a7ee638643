/*
 * A home-screen entry for one project, whose LocalStorageInfo is either a local project file or a
 * CloudStorageInfo for a project that has not been downloaded yet. Construction builds a context
 * menu that depends on that kind. Load then fills StateItems with status entries, and for
 * cloud-linked projects it runs a sync and records pending push and pull counts. Selecting an
 * entry either offers to download a cloud project or opens a local one. Opening goes through
 * Parent.ProjectManager.SetActiveProject and then Parent.LaunchApp, while Parent.IsProcessingOpen
 * keeps two opens from overlapping. Most actions end with Parent.Refresh so the home screen list
 * is rebuilt.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Galsanex.Auth;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Messages.Projects;
using Galsanex.Data;
using Microsoft.Datasync.Client.SQLiteStore;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using DorneBex.Licensing;
using DorneBex.WebApi.Shared.Models.Enums;

using SQLiteException = Microsoft.Datasync.Client.SQLiteStore.SQLiteException;

namespace Galsanex.ViewModel;

/// <summary>
/// Each instance belongs to one HomeScreenViewModel, which it reads for settings, logging, the
/// project manager, the current sort order and whether edit mode is on.
/// </summary>
public class DatabaseMenuItem : MenuItem
{
    private const int MaxSuppressedTransientSyncFailures = 3;
    /// <summary>
    /// Created in the constructor only for non-cloud entries, and otherwise lazily by CreatedDate
    /// or UpdatedDate. DisplayDate returns null while it is still unset.
    /// </summary>
    private FileInfo _dbFileInfo;
    private LocalStorageInfo _storageInfo;
    /// <summary>
    /// Set while LaunchApp runs, so a second launch request arriving in that window is logged and
    /// dropped.
    /// </summary>
    private bool _isLaunching;
    private readonly IAccountManager _accountManager;
    /// <summary>
    /// Both pending counts are captured from the active storage once LoadStateIcons has synced.
    /// They stay null until then, and a null count compares as not greater than zero in LaunchApp.
    /// </summary>
    private long? _pendingPull;
    private long? _pendingPush;
    private int _consecutiveTransientSyncFailures;
    private int _syncInProgressGate;

    public CommunityToolkit.Mvvm.Input.AsyncRelayCommand OtherActionsCommand { get; set; }
    private ObservableCollection<MenuItem> _contextMenuItems;

    private bool _isLoading;
    private AppIcon _cloudStateIcon;
    private bool _isLoadingStatus;
    /// <summary>
    /// StorageInfo must be assigned before RefreshColorAndIcon and LoadContextMenu, because both
    /// read it. The base class gets no command, the storage name and a default database icon, which
    /// RefreshColorAndIcon may then replace. A CloudStateIcon of 0 means local projects show no
    /// cloud icon.
    /// </summary>
    public DatabaseMenuItem(HomeScreenViewModel parent, LocalStorageInfo storageInfo, IAccountManager accountManager) : base(null, storageInfo.Name, AppIcon.database2)
    {
        Parent = parent;
        StorageInfo = storageInfo;
        _accountManager = accountManager;
        RefreshColorAndIcon();
        LoadContextMenu();
        CloudStateIcon = IsCloudProject ? AppIcon.Cloud : 0;

        if (StorageInfo is not CloudStorageInfo)
            _dbFileInfo = new FileInfo(DbFilePath);
    }

    /// <summary>
    /// The menu is rebuilt from scratch on every call by assigning a new collection, so repeated
    /// calls from LoadStateIcons and PushToCloud never duplicate items. For local projects Delete
    /// is always added last.
    /// </summary>
    private void LoadContextMenu()
    {
        var delete = new MenuItem(_ => PromptDelete(), StringResources.Delete, AppIcon.delete_file);
        var open = new MenuItem(_ => Select(), StringResources.Project_Open, AppIcon.open_file)
        {
            RequiredAccess = UserAccessLevel.Free
        };
        var access = new MenuItem(_ => ShowManageAccess(), StringResources.Project_ManageAccess, AppIcon.lock__);

        if (StorageInfo is CloudStorageInfo cloudInfo)
        {
            // As this is a cloud project, we need to have these items:
            // Download, Delete, (Manage Access If Owner|Project Manager)
            StatusIcon = AppIcon.upload_file;
            // For a cloud entry the open item is reused as Download, and its action still runs
            // Select, which sees the CloudStorageInfo and starts the download prompt.
            open.Text = StringResources.Project_Download;
            open.Icon = AppIcon.upload_file;

            ContextMenuItems =
            [
                open,
                delete
            ];

            // Only project managers and owners get Manage Access on an undownloaded cloud project.
            if (cloudInfo.Role is Role.ProjectManager or Role.Owner)
                ContextMenuItems.Add(access);
        }
        else
        {
            // As this is a local project, we need to have these items:
            // Open, Edit Project, Move, Export, Delete (Manage Access If not Local, Push To Cloud If Local)
            var edit = new MenuItem(_ => ShowEdit(), StringResources.Project_EditProject, AppIcon.edit_file);
            var export = new MenuItem(_ => ShowExport(), StringResources.Export, AppIcon.Export);
            var moveProject = new MenuItem(_ => ShowProjectFolderPicker(), StringResources.Project_Move, AppIcon.folder_shortcut);

            ContextMenuItems =
            [
                open,
                edit,
                moveProject
            ];
            // A non-cloud entry that is not IsLocal is a downloaded cloud-linked project, so it
            // gets Manage Access instead of Push To Cloud.
            if (!StorageInfo.IsLocal)
            {
                ContextMenuItems.Add(access);
            }
            else
            {
                var pushToCloud = new MenuItem(_ => PushToCloud(), StringResources.Project_PushToCloud, AppIcon.Upload)
                {
                    RequiredAccess = UserAccessLevel.Premium
                };
                ContextMenuItems.Add(pushToCloud);
            }
            ContextMenuItems.Add(export);
            ContextMenuItems.Add(delete);
        }
    }

    public ObservableCollection<MenuItem> ContextMenuItems
    {
        get => _contextMenuItems;
        set => SetProperty(ref _contextMenuItems, value);
    }

    /// <summary>
    /// Cloud entries report their server creation time converted to local time. Local entries
    /// report the file system creation time of DbFilePath.
    /// </summary>
    public DateTime CreatedDate
    {
        get
        {
            if (StorageInfo is CloudStorageInfo cloudInfo)
                return cloudInfo.CreatedAt.LocalDateTime;
            _dbFileInfo ??= new FileInfo(DbFilePath);
            return _dbFileInfo.CreationTime;
        }
    }

    public string DbFilePath => StorageInfo.Filepath;

    public string DisplayDate
    {
        get
        {
            // Cloud entries always show the creation label. Local entries follow
            // Parent.SelectedSort: Recent shows the file creation time labelled Created, and any
            // other sort shows the last write time labelled Updated.
            switch (StorageInfo)
            {
                case CloudStorageInfo cloudInfo:
                    return FormatDate(StringResources.Project_Created, cloudInfo.CreatedAt.LocalDateTime);
                default:
                    {
                        // An entry built for a cloud project keeps a null FileInfo after
                        // DownloadCloudProject replaces StorageInfo, so it shows no date until
                        // CreatedDate or UpdatedDate creates one.
                        if (_dbFileInfo is null)
                            return null;

                        var dateTime = Parent.SelectedSort == SortOption.Recent
                            ? _dbFileInfo.CreationTime
                            : _dbFileInfo.LastWriteTime;

                        return FormatDate(Parent.SelectedSort == SortOption.Recent
                            ? StringResources.Project_Created
                            : StringResources.Project_Updated, dateTime);
                    }
            }
        }
    }

    public bool IsCloudProject => !StorageInfo.IsLocal;

    public bool IsMasterTemplate => StorageInfo.IsMasterTemplate;

    public bool IsEditModeEnabled => Parent.IsEditModeEnabled;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Every assignment, including one that does not change the value, notifies the parent so it
    /// can recount its selection.
    /// </summary>
    public override bool IsSelected
    {
        get => base.IsSelected;
        set
        {
            base.IsSelected = value;
            Parent.NotifySelectedItemsChanged(true);
        }
    }

    public bool Loaded { get; set; }

    public bool LoadFailed { get; private set; }

    public HomeScreenViewModel Parent { get; }

    /// <summary>
    /// Both 0 and the initial help_2 placeholder count as no status to display.
    /// </summary>
    public bool ShowStatusIcon => StatusIcon != 0 && StatusIcon != AppIcon.help_2;

    private AppIcon _statusIcon = AppIcon.help_2;

    public AppIcon StatusIcon
    {
        get => _statusIcon;
        set
        {
            // SetProperty returns true only when the value actually changed, so ShowStatusIcon is
            // re-raised only then.
            if (SetProperty(ref _statusIcon, value))
                OnPropertyChanged(nameof(ShowStatusIcon));
        }
    }

    public LocalStorageInfo StorageInfo
    {
        get => _storageInfo;
        set
        {
            // IsCloudProject is derived from StorageInfo, so it is raised after every assignment.
            // Date and path properties are not re-raised here.
            SetProperty(ref _storageInfo, value);
            OnPropertyChanged(nameof(IsCloudProject));
        }
    }

    /// <summary>
    /// For local entries this returns the last write time from the cached FileInfo, creating it on
    /// first use.
    /// </summary>
    public DateTime UpdatedDate
    {
        get
        {
            if (StorageInfo is CloudStorageInfo cloudInfo)
                return cloudInfo.CreatedAt.LocalDateTime;
            _dbFileInfo ??= new FileInfo(DbFilePath);
            return _dbFileInfo.LastWriteTime;
        }
    }

    private ObservableCollection<MenuItem> _stateItems = new();

    public ObservableCollection<MenuItem> StateItems
    {
        get => _stateItems;
        set
        {
            // HasStateItems depends on the collection reference, so replacing the collection
            // re-raises it. Items added to the existing collection do not.
            SetProperty(ref _stateItems, value);
            OnPropertyChanged(nameof(HasStateItems));
        }
    }

    public AppIcon CloudStateIcon
    {
        get => _cloudStateIcon;
        set => SetProperty(ref _cloudStateIcon, value);
    }

    public bool IsLoadingStatus
    {
        get => _isLoadingStatus;
        set => SetProperty(ref _isLoadingStatus, value);
    }

    public bool HasStateItems => StateItems?.Count > 0;

    /// <summary>
    /// The flag passed to DeleteProject is false only when deleteSilently is true and the entry is
    /// not a CloudStorageInfo. A cloud entry always passes true.
    /// </summary>
    public async Task Delete(bool deleteSilently)
    {
        await Parent.ProjectManager.DeleteProject(StorageInfo, !deleteSilently || StorageInfo is CloudStorageInfo);
        // Deleting the open project closes it, so the home screen's bar of the open project is told.
        await Parent.App.InvokeOnUIAsync(() => Parent.RaisePropertyChanged(nameof(HomeScreenViewModel.ActiveDatabaseName)));
    }

    /// <summary>
    /// Equality requires the exact same runtime type before the field comparison in the protected
    /// overload runs.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj is null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        if (obj.GetType() != GetType())
            return false;
        return Equals((DatabaseMenuItem)obj);
    }

    /// <summary>
    /// Only the path is hashed, so items that are equal by the protected Equals, which requires
    /// equal paths, always share a hash.
    /// </summary>
    public override int GetHashCode()
    {
        return DbFilePath?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Every exception from LoadStateIcons is caught. Cancellation and a closed store are only
    /// logged at debug level, and any other error sets LoadFailed and adds an error entry to
    /// StateItems. Loaded becomes true afterwards in each case, unless a handler itself throws.
    /// </summary>
    public async Task Load(ILogger logger, CancellationToken token, bool waitForSyncToFinish = true)
    {
        IsLoading = true;
        try
        {
            await LoadStateIcons(token, waitForSyncToFinish);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug($"Cancelled loading project status for {Text}");
        }
        catch (ObjectDisposedException ex) when (ex.ObjectName == "NonQueryExecutingOfflineSQLiteStore")
        {
            logger.LogDebug($"Project store closed while loading status for {Text}");
        }
        catch (Exception ex)
        {
            // SQLite errors get an extra warning carrying the native SQLite message, and then the
            // same error log as every other failure.
            if (ex is SQLiteException sqlApiException)
                logger.LogWarning("Failed to load state for project {0} due to SQL error: {1}", Text, sqlApiException.SqliteMessage);
            if (ex is not AuthorizationTokenNotAvailableException)
                logger.LogError(ex, "Failed to load state icons");
            else
                logger.LogWarning(ex, "Failed to find license to refresh project");

            LoadFailed = true;

            // A missing authorization token is reported as a missing license, and every other
            // failure as an undetermined status.
            var item = new MenuItem(null, ex is AuthorizationTokenNotAvailableException
                ? StringResources.Project_FailedToFindLicense
                : StringResources.Project_FailedToDetermineStatus, AppIcon.Error);
            // If status entries already exist, the error is appended on the UI thread so they stay
            // visible. Otherwise the collection is replaced, which also raises HasStateItems.
            if (StateItems?.Count > 0)
            {
                await Parent.App.InvokeOnUIAsync(() =>
                {
                    StateItems.Add(item);
                });
            }
            else
            {
                StateItems = [item];
            }
        }
        finally
        {
            IsLoading = false;
        }

        Loaded = true;
    }

    /// <summary>
    /// Exposes the base notification publicly, and CallerMemberName fills in the calling property
    /// name when no name is given.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Always ends by replacing StateItems with a fresh collection, so earlier items are cleared
    /// even when nothing was added. Everything is skipped while the active storage is a master
    /// template.
    /// </summary>
    private async Task LoadStateIcons(CancellationToken cancellationToken, bool waitForSyncToFinish = true)
    {
        var statusIcons = new ObservableCollection<MenuItem>();

        // The comparison with true means the checks also run when there is no active storage or it
        // has no StorageInfo.
        if (Parent.ProjectManager.ActiveStorage?.StorageInfo?.IsMasterTemplate != true)
        {
            if ( StorageInfo is CloudStorageInfo cloudStorageInfo)
            {
                var backendUrl = StorageInfo.ServiceUri?.ToString();
                // A backend mismatch only adds an incompatible-cloud entry and logs a warning; the
                // sync steps below still run.
                if (backendUrl != Parent.Settings.GalsanexBackendUrl)
                {
                    Parent.Logger.LogWarning($"Cloud project '{Text}' is setup to sync with {backendUrl}");
                    await Parent.App.InvokeOnUIAsync(() =>
                    {
                        statusIcons.Add(new MenuItem(null, StringResources.Project_IncompatibleCloud, AppIcon.cloud_off));
                    });
                }

                // The active storage is synced first, and any push and pull count entries are
                // updated while it runs. Authentication is requested afterwards only if the
                // storage then reports that cloud authorization is required.
                await SynchronizeProjectWithPendingCountUpdates(Parent.ProjectManager.ActiveStorage);
                if (Parent.ProjectManager.ActiveStorage.CloudAuthorizationRequired)
                {
                    await _accountManager.AuthenticateUserAsync();
                }
                CloudStateIcon = AppIcon.Check;

                // Update the context menu
                if (waitForSyncToFinish)
                {
                    await Parent.App.InvokeOnUIAsync(LoadContextMenu);
                }
                else
                {
                    _ = Parent.App.InvokeOnUIAsync(LoadContextMenu);
                }

                // The extra sync runs only when sync behavior is ActiveProject or
                // BackgroundService, the app runs on desktop, and the project is subscribed.
                var syncStarted = Parent.Settings.SyncBehavior is CloudSyncBehavior.ActiveProject or CloudSyncBehavior.BackgroundService
                                  && ((IApplicationPlatformProvider)Parent.App).Platform == ApplicationPlatform.Desktop
                                  && cloudStorageInfo.IsSubscribed;

                if (syncStarted)
                {
                    // The wait is limited to 5 minutes, or 200 ms when not waiting for sync. A
                    // TimeoutException from WaitAsync is not caught here and reaches Load's
                    // general handler.
                    await SynchronizeCloudProject()
                        .WaitAsync(waitForSyncToFinish ? TimeSpan.FromMinutes(5) : TimeSpan.FromMilliseconds(200));

                    // Cancellation is checked only between the sync and the template pull and
                    // after the pull, not during them.
                    cancellationToken.ThrowIfCancellationRequested();
                    await Parent.ProjectManager.ActiveStorage.PullTemplateAsync();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Update again after done syncing
                _pendingPush = Parent.ProjectManager.ActiveStorage.PendingPushOperations;
                _pendingPull = Parent.ProjectManager.ActiveStorage.PendingPullOperations;
                await Parent.App.InvokeOnUIAsync(LoadContextMenu);
            }
        }
        // The new collection replaces StateItems even when it is empty, which clears entries from
        // an earlier load.
        StateItems = statusIcons;
    }

    /// <summary>
    /// Process changes in a background task
    /// </summary>
    internal async Task SynchronizeCloudProject()
    {
        var platform = ((IApplicationPlatformProvider)Parent.App).Platform;
        // The is-pattern binds tighter than &&, so this reads as (ActiveProject or
        // BackgroundService) and desktop, without the subscription check that LoadStateIcons adds.
        var useCloudQueue = Parent.Settings.SyncBehavior is CloudSyncBehavior.ActiveProject or CloudSyncBehavior.BackgroundService && platform is ApplicationPlatform.Desktop;
        var timeout = useCloudQueue
            ? TimeSpan.FromMilliseconds(200)
            : TimeSpan.FromMinutes(3);

        await Task.Run(async () =>
        {
            // The queue path hands the active storage to the synchronization controller and waits
            // at most 200 ms, after which WaitAsync throws TimeoutException. The other path awaits
            // a direct SynchronizeAsync with no limit.
            if (useCloudQueue)
            {
                await Parent.App.Ioc.Get<ISynchronizationController>()
                    .ManualSync(Parent.ProjectManager.ActiveStorage).WaitAsync(timeout);
            }
            else
            {
                await Parent.ProjectManager.ActiveStorage.SynchronizeAsync();
            }
        });
    }

    private static bool IsTransientSqliteLock(Microsoft.Datasync.Client.SQLiteStore.SQLiteException ex)
    {
        var code = ex.SqliteErrorCode;
        return code is 5 or 6 // SQLITE_BUSY, SQLITE_LOCKED
               || (ex.SqliteMessage?.Contains("lock", StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Asynchronous payload processing and re-check of synchronization status every 200 milliseconds.
    /// This is useful to update counts while synchronizing data after the project is loaded.
    /// </summary>
    private async Task SynchronizeProjectWithPendingCountUpdates(IProjectStorage storage)
    {
        Task task = null;

        if (!storage.SyncInProgress)
        {
            task = storage.SynchronizeAsync();
        }

        // The loop continues while either the storage reports a sync or the task started here is
        // unfinished.
        while (storage.SyncInProgress || task?.IsCompleted == false)
        {
            // Count entries are found by their arrow icons. When StateItems has neither, the loop
            // only waits.
            var pushItem = StateItems?.FirstOrDefault(i => i.Icon == AppIcon.up_arrow_6);
            var pullItem = StateItems?.FirstOrDefault(i => i.Icon == AppIcon.down_arrow_6);

            if (pushItem is not null)
            {
                pushItem.Text = $"{storage.PendingPushOperations}";
            }
            if (pullItem is not null)
            {
                pullItem.Text = $"{storage.PendingPullOperations}";
            }

            await Task.Delay(200).ConfigureAwait(false);

            // A storage that is no longer initialized, for example one that was closed, ends the
            // polling early.
            if (!storage.IsInitialized)
                break;
        }

        // Awaiting the task started here lets its exceptions reach LoadStateIcons and then Load.
        if (task is not null)
        {
            await task.ConfigureAwait(false);
            Parent.Logger.LogDebug($"Sync completed {storage.ActiveDatabaseName}");
        }
    }

    /// <summary>
    /// LoadDatabase either returns true or throws, so callers only ever get true back, and
    /// IsLoading is reset in both cases.
    /// </summary>
    public async Task<bool> OpenDatabaseAsync()
    {
        IsLoading = true;
        try
        {
            return await LoadDatabase();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The dialog is handed the current storage info. The callback registered with AfterHidden runs
    /// after the dialog closes, whether or not the user saved.
    /// </summary>
    public async Task ShowEdit()
    {
        var editDatabase = new NewDatabaseSetupMessage(StorageInfo);
        editDatabase.AfterHidden(async _ =>
        {
            if (editDatabase.ResultInfo is not null)
            {
                // A with-expression copies StorageInfo with only color, icon and folder replaced,
                // and the assignment raises the property change.
                StorageInfo = StorageInfo with
                {
                    Color = editDatabase.ResultInfo.Color,
                    Icon = editDatabase.ResultInfo.Icon,
                    FolderPath = editDatabase.ResultInfo.FolderPath
                };
                RefreshColorAndIcon();
            }

            // The parent is refreshed even after a cancel, and the flag tells it whether anything
            // changed.
            await Parent.Refresh(editDatabase.ResultInfo is not null, StorageInfo.FolderPath).ConfigureAwait(false);
        });
        await editDatabase.Show().ConfigureAwait(false);
    }

    private async Task ShowProjectFolderPicker()
    {
        Parent.App.TrackEvent("Moving Project To Folder");
        // Desktop shows the folder picker as an embedded dialog, and other platforms open it as a
        // new screen.
        var message = new ProjectFolderPickerMessage(StorageInfo,
            ((IApplicationPlatformProvider)Parent.App).Platform == ApplicationPlatform.Desktop
                ? ScreenRequestType.EmbeddedDialog
                : ScreenRequestType.NewScreen);
        message.AfterHidden(async m =>
        {
            // A null folder means the picker closed without a choice, so nothing is refreshed.
            if (m.UpdatedFolderPath is not null)
            {
                StorageInfo = StorageInfo with { FolderPath = m.UpdatedFolderPath };
                await Parent.Refresh(true, StorageInfo.FolderPath).ConfigureAwait(false);
            }
        });
        await message.Show();
    }

    /// <summary>
    /// The project is made active before the export options are shown, and a failure to activate
    /// propagates as an exception.
    /// </summary>
    public async Task ShowExport()
    {
        var changed = await OpenDatabaseAsync().ConfigureAwait(false);
        if (!changed)
            return;

        var message = new ExportOptionsMessage();
        await message.Show().ConfigureAwait(false);
    }

    /// <summary>
    /// The pending-operation flag passed on is true when either recorded count is above zero. For
    /// example, a pull count of 0 and a push count of 2 pass true.
    /// </summary>
    private async Task LaunchApp()
    {
        if (_isLaunching)
        {
            Parent.Logger.LogWarning($"{Text} was already loading and cannot be launched");
            return;
        }

        try
        {
            IsLoading = true;
            _isLaunching = true;
            await Parent.LaunchApp(_pendingPull > 0 || _pendingPush > 0).ConfigureAwait(false);
        }
        finally
        {
            IsLoading = false;
            _isLaunching = false;
        }
    }

    /// <summary>
    /// If this project is already the active one, the launch runs in the background and the method
    /// returns at once. Otherwise activation completes before the launch is awaited.
    /// </summary>
    public async Task LaunchProject()
    {
        if (Parent.ProjectManager.ActiveStorageInfo == StorageInfo)
        {
            Parent.Logger.LogInformation("Database is already open, launching project");
            LaunchApp().SafeFireAndForget(Parent.Logger);
            return;
        }

        // The info is copied before activation so SetActiveProject receives the entry as it was
        // when the call started.
        var storageInfo = StorageInfo;
        try
        {
            IsLoading = true;

            await Parent.ProjectManager.SetActiveProject(storageInfo);
        }
        finally
        {
            IsLoading = false;
        }

        // The entry adopts the storage info held by the now-active storage, which may differ from
        // the one passed to SetActiveProject.
        StorageInfo = Parent.ProjectManager.ActiveStorage.StorageInfo;

        await LaunchApp().ConfigureAwait(false);
    }

    /// <summary>
    /// The item count takes part in equality. A cloud entry with Download and Delete (2 items)
    /// therefore never equals an entry for the same path with the five-plus items of a local menu.
    /// </summary>
    protected bool Equals(DatabaseMenuItem other)
    {
        return string.Equals(DbFilePath, other.DbFilePath)
               && _storageInfo?.SubscriptionId == other._storageInfo?.SubscriptionId
               && ContextMenuItems.Count == other.ContextMenuItems.Count;
    }

    /// <summary>
    /// Parent.IsProcessingOpen blocks a second open while one is running. The cloud path never sets
    /// that flag; it only asks about the download.
    /// </summary>
    protected override async Task Select()
    {
        if (Parent.IsProcessingOpen)
        {
            Parent.Logger.LogWarning("A project is already in the process of being opened");
            return;
        }

        if (StorageInfo is CloudStorageInfo cloudInfo)
        {
            var notification = await LicenseRequiredNotification.DetermineAndShow(
                Parent.AccountManager,
                StringResources.Project_LicenseRequiredDownload,
                NotificationType.Ask,
                LicenseScope.Desktop);

            // A non-null notification means a license prompt was shown, so the download is not
            // offered.
            if (notification is not null)
                return;

            PromptCloudProjectDownload(cloudInfo);
            return;
        }

        try
        {
            Parent.IsProcessingOpen = true;
            // OpenProject runs on the thread pool, and the flag is cleared in finally even when
            // opening fails.
            await Task.Run(OpenProject).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Parent.Logger.LogWarning($"Failed to open {Text}");
            Parent.Logger.LogError(ex, "Failed to open project");
            await UserNotification.ShowError(string.Format(StringResources.Project_FailedToOpenMessage, Text),
                StringResources.Project_FailedToOpenProject);
        }
        finally
        {
            Parent.IsProcessingOpen = false;
        }
    }

    /// <summary>
    /// The license check runs first, and the upload happens only if the user confirms the warning.
    /// </summary>
    private async Task PushToCloud()
    {
        var notification = await LicenseRequiredNotification.DetermineAndShow(
            _accountManager,
            null,
            NotificationType.Ask,
            LicenseScope.Desktop);

        if (notification is not null)
            return;

        await UserNotification.ShowWarning(
            StringResources.Project_ConfirmUploadMessage,
            StringResources.Project_ConfirmUploadToCloud,
            [
                NotificationAction.ForAction(async () =>
                    {
                        try
                        {
                            var dbInfo = await Parent.ProjectImportService.ImportProjectToCloud(StorageInfo);
                            // On success the entry becomes the imported project's info. Status is
                            // then reloaded, the menu rebuilt and a sync started. A null result
                            // only switches the cloud icon to Error.
                            if (dbInfo is not null)
                            {
                                StorageInfo = dbInfo;
                                OnPropertyChanged(nameof(IsCloudProject));
                                await LoadStateIcons(CancellationToken.None);

                                // Update the context menu
                                await Parent.App.InvokeOnUIAsync(LoadContextMenu);

                                // Sync after prompting user
                                await SynchronizeCloudProject();
                            }
                            else
                            {
                                CloudStateIcon = AppIcon.Error;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure during import, reload or sync is logged and shown with
                            // the exception message.
                            Parent.Logger.LogError(ex, "Failed to push project to cloud");
                            await UserNotification.ShowError(
                                $"{StringResources.Project_FailedToPushCloud}:\n{ex.Message}",
                                StringResources.Project_FailedToCreateCloudProject);
                        }
                    },
                    StringResources.Project_PushToCloud, true),
                NotificationAction.NoOp(StringResources.Cancel)
            ]);
    }

    /// <summary>
    /// The members of the open project (its user table) are loaded on the thread pool and preloaded
    /// into the view model before the screen changes.
    /// </summary>
    private async Task ShowManageAccess()
    {
        // The user list is read on the thread pool and fully materialized before the view model is
        // built.
        var members = await Task.Run(() => Parent.ProjectManager.ActiveStorage.GetUsers().ToListAsync().AsTask());
        
        // The view model gets a callback for showing messages, and the members are copied into
        // ProjectUser objects so the list is filled before the screen appears.
        var viewModel = new AccountViewModel(message => message.Show(),
            Parent.App.Ioc.Get<IPlatformServices>(),
            StorageInfo, _accountManager)
        {
            // Preload
            Members = new ObservableCollectionExtended<IProjectUser>(members.Select(u => new ProjectUser(u.Id, u.Name, u.Email, u.Role)))
        };
        await Parent.RequestScreenChange(viewModel);
    }

    /// <summary>
    /// Deletion runs only after confirmation. The parent is refreshed afterwards whether or not the
    /// delete succeeded.
    /// </summary>
    private async Task PromptDelete()
    {
        var containingText = string.Format(StringResources.Project_ConfirmDeleteFormat, Text);

        await UserNotification.ShowWarning(
            containingText,
            StringResources.Project_ConfirmDeleteTitle,
            [
                NotificationAction.ForAction(async () =>
                {
                    try
                    {
                        // Passing false means DeleteProject always receives true from Delete.
                        await Delete(deleteSilently: false);
                    }
                    catch (Exception ex)
                    {
                        Parent.Logger.LogWarning(ex, "Failed to deleted project");
                        await UserNotification.ShowError("Failed to delete the selected projects. Make sure the files are not in use by another process.", "Delete Failed");
                    }

                    await Parent.Refresh(true, null);
                },
                    StringResources.Delete, true),
                NotificationAction.NoOp(StringResources.Cancel)
            ]);
    }

    /// <summary>
    /// Yes starts DownloadCloudProject, and any exception it throws is logged and shown with its
    /// message.
    /// </summary>
    private void PromptCloudProjectDownload(CloudStorageInfo cloudInfo)
    {
        Parent.App.TrackEvent("cloud-download-prompt");
        UserNotification.ShowWarning(StringResources.Project_DownloadPrompt,
            StringResources.Project_CloudProject,
            [
                NotificationAction.ForAction(async () =>
                    {
                        try
                        {
                            await DownloadCloudProject(cloudInfo);
                        }
                        catch (Exception ex)
                        {
                            Parent.Logger.LogError(ex, $"Failed to update {StorageInfo.Name} - {cloudInfo.Name}");
                            await UserNotification.ShowError(
                                $"{StringResources.Project_FailedToUpdateCloud}:\n{ex.Message}",
                                StringResources.Project_FailedToUpdate);
                        }
                    },
                    StringResources.Yes, true),
                NotificationAction.NoOp(StringResources.Cancel)
            ]);
    }

    /// <summary>
    /// Download happens in two phases: the project and its template first, behind a progress
    /// message, then the records. A failure in the first phase hides the progress message and
    /// rethrows to the caller.
    /// </summary>
    private async Task DownloadCloudProject(CloudStorageInfo cloudInfo)
    {
        var message = await ProgressMessage.ShowAsync(StringResources.Project_DownloadingTemplate);

        try
        {
            StorageInfo = await Parent.ProjectManager.DownloadCloudProjectAsync(cloudInfo).ConfigureAwait(false);

            // Pull the template only
            await Parent.ProjectManager.ActiveStorage.PullTemplateAsync();
            Parent.Logger.LogDebug("Completed template download");
        }
        catch (Exception)
        {
            await message.Hide();
            throw;
        }

        // Resetting to the help_2 placeholder hides the upload icon, since the project now exists
        // locally.
        StatusIcon = AppIcon.help_2;

        var syncTask = Task.Run(() => Parent.ProjectManager.ActiveStorage.SynchronizeAsync());
        var acknowledged = false;
        message.Status = StringResources.Project_DownloadingData;
        Parent.Logger.LogInformation("Started record sync...");

        // The record sync gets up to 2500 ms, checked every 100 ms. A sync that ends after 1200 ms
        // leaves the loop at the next check and launches without asking.
        var waitTimeStart = Stopwatch.StartNew();
        while (!syncTask.IsCompleted && waitTimeStart.ElapsedMilliseconds < 2500)
        {
            await Task.Delay(100).ConfigureAwait(false);
        }

        await message.Hide();

        if (syncTask.IsCompleted)
        {
            Parent.Logger.LogInformation("Completed full project download");
            await RefreshAndLaunch();
            return;
        }

        // Finish Sync runs a manual sync through the synchronization controller before launching.
        // Open Project launches at once and leaves the record sync running. Both set acknowledged
        // so no completion toast follows.
        var finishAction = NotificationAction.ForAction(async () =>
        {
            acknowledged = true;
            await Parent.App.Ioc.Get<ISynchronizationController>()
                .ManualSync(Parent.ProjectManager.ActiveStorage);
            await RefreshAndLaunch();
        }, StringResources.Project_FinishSync, true);
        var openAction = NotificationAction.ForAction(async () =>
        {
            acknowledged = true;
            syncTask.SafeFireAndForget(Parent.Logger);
            await RefreshAndLaunch();
        }, StringResources.Project_OpenProject, true);

        var notification = await UserNotification.ShowSuccess(
            StringResources.Project_DownloadRecordsMessage,
            StringResources.Project_DownloadingRecords, [finishAction, openAction]);
        // The notification shows as processing while the method waits for the record sync.
        notification.Processing = true;
        try
        {
            await syncTask;
        }
        catch (OperationCanceledException ex) when (ex.InnerException is not TimeoutException)
        {
            // This was considered "aborted"
            Parent.Logger.LogInformation(ex, "Record download for {Project} stopped because the project was closed", Text);
            notification.Processing = false;
            return;
        }

        // The completion toast appears only when the user neither dismissed the notification nor
        // chose an action.
        if (!notification.IsDismissed && !acknowledged)
        {
            notification.Processing = false;
            await ToastNotification.ShowSuccess(
                StringResources.Project_CompletedDownload);
        }

        // The home screen refresh and the launch of this project run concurrently.
        async Task RefreshAndLaunch()
        {
            await Task.WhenAll(Parent.Refresh(true, null), LaunchProject());
        }
    }

    /// <summary>
    /// In edit mode selecting an entry opens its editor instead of the project. A project that is
    /// already open is launched without being activated again.
    /// </summary>
    private async Task OpenProject()
    {
        if (Parent.IsEditModeEnabled)
        {
            await ShowEdit().ConfigureAwait(false);
            return;
        }

        if (Parent.Storage?.StorageInfo == StorageInfo)
        {
            Parent.Logger.LogInformation($"{Text} DB already open");
            await LaunchApp().ConfigureAwait(false);
            return;
        }

        await LaunchProject().ConfigureAwait(false);
    }

    /// <summary>
    /// Activation is checked by comparing the parent's active database name with this entry's text;
    /// a mismatch throws with a localized message.
    /// </summary>
    private async Task<bool> LoadDatabase()
    {
        var result = StorageInfo;
        await Parent.ProjectManager.SetActiveProject(result);

        if (Parent.ActiveDatabaseName != Text)
        {
            Parent.Logger.LogWarning($"Active DB name was {Parent.ActiveDatabaseName}, Expected {Text}");
            throw new InvalidOperationException(StringResources.Project_FailedToActivate);
        }

        return true;
    }

    /// <summary>
    /// The stored icon is a nullable number cast to AppIcon, and a null keeps the current icon.
    /// </summary>
    private void RefreshColorAndIcon()
    {
        Color = StorageInfo.Color;
        Icon = StorageInfo.Icon is int icon ? (AppIcon)icon : Icon;
    }

    /// <summary>
    /// Anything less than a day old shows its short time, and older values the month-day pattern. A
    /// value 30 hours old gives TotalDays 1.25, so it gets the month-day pattern.
    /// </summary>
    private string FormatDate(string prefix, DateTime dateTime)
    {
        if ((DateTime.Now - dateTime).TotalDays < 1)
            return $"{prefix} {dateTime:t}";
        return $"{prefix} {dateTime:M}";
    }

    private void AddCloudSyncMenuItem()
    {
        if (ContextMenuItems.All(i => i.Icon != AppIcon.Sync))
        {
            ContextMenuItems.Insert(ContextMenuItems.Count - 1, new MenuItem(_ =>
            {
                DorneBex.Mvvm.ApplicationExtensions.RunOffMainThread(Parent.App, SynchronizeCloudProject)
                    .SafeFireAndForget(Parent.Logger);
            }, StringResources.Project_CloudSync, AppIcon.Sync));
        }
    }
}
