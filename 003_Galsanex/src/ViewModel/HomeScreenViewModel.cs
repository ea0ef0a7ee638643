using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

/// <summary>
/// The main landing view model
/// </summary>
public partial class HomeScreenViewModel
    : ScreenViewModel<HomeScreenMessage>, ISortOptionHost, IDatabaseMenuFolderHost
{
    private TaskCompletionSource<LocalStorageInfo> _newProjectCompletion;

    private bool _selectionsHaveChanged;

    private static string LiteUserStarterProjectName => StringResources.Home_StarterProject;

    private static string SampleProjectsFolderName => StringResources.Home_SampleProjects;

    /// <summary>
    /// Initializes a new instance of the <see cref="HomeScreenViewModel" /> class.
    /// </summary>
    public HomeScreenViewModel(
        IApplication app
        , IProjectManager projectManager
        , IAccountManager accountManager
        , ILocations locations
        , ILogger logger
        , IProjectRegistry projectRegistry
        , IProjectImportService projectImportService
        , IProjectStorage storage
        , IAppSettings settings
        , IImportService importService
        , ISynchronizationController syncController
        , IProjectFolderManager projectFolderManager
        , IUserAccessService userAccessService
        , ITemplateLoader templateLoader
    ) : base(logger)
    {
        App = app;
        ProjectManager = projectManager;
        AccountManager = accountManager;
        ProjectRegistry = projectRegistry;
        Locations = locations;
        // Avoid deadlock if the user manually uses a [R]efresh button
        // while we are also refreshing automatically in the background
        _refreshSemaphore = new(1, 1);
        // Allow one initial-status pass at a time without serializing every load after the first batch finishes
        _statusLoadGate = new(1, 1);
        ProjectImportService = projectImportService;
        _storage = storage;
        _syncController = syncController;
        _projectFolderManager = projectFolderManager;
        _userAccessService = userAccessService;
        _templateLoader = templateLoader;

        Logger.LogDebug("Constructing Home Screen");

        ActiveDatabaseMenu = new()
        {
            new(ShowStart, StringResources.HomeScreen_Start, AppIcon.monitor),
            new(ShowReports, StringResources.HomeScreen_Reports, AppIcon.basic_accept),
            new(ShowSearch, StringResources.HomeScreen_Search, AppIcon.basic_magnifier)
        };
        AccountManager.ActiveAccountChanged += AccountManager_ActiveAccountChanged;
        AccountManager.PrimaryLicenseManager.SelectedLicenseChanged +=
            AccountManager_SelectedLicenseChanged;

        MultiSelectMenuItems = new List<MenuItem<DatabaseMultiSelectOptions>>
        {
            new MenuItem<DatabaseMultiSelectOptions>(
                OnDeleteClicked,
                DatabaseMultiSelectOptions.Delete,
                StringResources.MultiSelect_Delete,
                AppIcon.basic_remove,
                false,
                false),
            new MenuItem<DatabaseMultiSelectOptions>(
                OnEditClicked,
                DatabaseMultiSelectOptions.Edit,
                StringResources.MultiSelect_Edit,
                AppIcon.Pencil,
                false,
                false),
            new MenuItem<DatabaseMultiSelectOptions>(
                OnExportClicked,
                DatabaseMultiSelectOptions.Export,
                StringResources.MultiSelect_Export,
                // statistics icon looks most upload-ish
                AppIcon.statistics)
        };
        foreach (var menu in MultiSelectMenuItems)
        {
            switch (menu.Key)
            {
                case DatabaseMultiSelectOptions.Import:
                    menu.Color = "#FFFFFF";
                    menu.RollOverColor = "#C6ED17";
                    menu.PressedColor = "#C6ED17";
                    break;
                case DatabaseMultiSelectOptions.Edit:
                    menu.Color = "#FFFFFF";
                    menu.RollOverColor = "#1DE9B6";
                    menu.PressedColor = "#1DE9B6";
                    break;
                case DatabaseMultiSelectOptions.Delete:
                    menu.Color = "#FFFFFF";
                    menu.RollOverColor = "#89E1FF";
                    menu.PressedColor = "#89E1FF";
                    break;
                case DatabaseMultiSelectOptions.Export:
                    menu.Color = "#FFFFFF";
                    menu.RollOverColor = "#FFE139";
                    menu.PressedColor = "#FFE139";
                    break;
            }
        }

        SortOptions =
        [
            new(OnSortItemClick, SortOption.Name)
            {
                IsSelected = true
            }
            , new(OnSortItemClick, SortOption.Updated)
            , new(OnSortItemClick, SortOption.Created)
        ];

        _storage.SyncCompleted += OnSyncCompleted;

        Settings = settings;
        ImportService = importService;

        UpdateActiveUser();
    }
    private readonly SemaphoreSlim _refreshSemaphore;
    private readonly SemaphoreSlim _statusLoadGate;
    private void UpdateActiveUser()
    {
        var activeUser = AccountManager.ActiveAccount;
        if (!string.IsNullOrEmpty(activeUser?.UserAccountId))
        {
            AnalyticsWrapper.UpdateActiveUser(activeUser.UserAccountId, activeUser.Email);
        }
    }

    /// <summary>
    /// Determines if navigating to a previously shown screen is supported
    /// </summary>
    /// <returns>Always false</returns>
    public override bool CanNavigateBack()
    {
        return false;
    }

    private void OnSyncCompleted(object sender, SyncCompletedEventArgs e)
    {
        // Make sure we remain on-screen in case this was triggered by the initial sync on login
        // Also, changes could make list items visible/hidden as they are edited, so we want to keep them loaded
        if (e.TableChanges.Count > 0)
        {
            // Passing true asks the sync to wait on this reload, so the screen stays loaded when
            // the first sync after login changes tables.
            e.AddHandlingTask(ReloadCurrentProjectAsync, true);
        }
    }

    /// <summary>
    /// Loads the active project again after a sync
    /// </summary>
    private async Task ReloadCurrentProjectAsync()
    {
        try
        {
            var proj = this.Databases?.FirstOrDefault(d => d.StorageInfo?.Filepath == this.Storage?.StorageInfo?.Filepath);
            if (proj is { IsCloudProject: true })
            {
                // Use the same gate as the project status loads so we never call Load() on the same
                // MenuItem concurrently from different sync/refresh paths (interleaved
                // AttemptOpenStorageInfo awaits corrupted LocalStorage.dbPath / TryClose).
                await this._statusLoadGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await proj.Load(Logger, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, $"Failed to refresh {proj.Text}");
                }
                finally
                {
                    this._statusLoadGate.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to reload project state after sync");
        }
    }

    private async void AccountManager_ActiveAccountChanged(object sender, AsyncEventArgs e)
    {
        UpdateActiveUser();

        await e.HandleAsync(async () =>
        {
            await Refresh();
        });
    }

    private async void AccountManager_SelectedLicenseChanged(
        object sender,
        AsyncEventArgs e
    )
    {
        // Should skip refresh if lite entitlement was added and not the first time we call this
        if (
            this._lastRefreshLicense != null
            && AccountManager.ActiveAccount?.UserAccountId
                == _lastRefreshLicense.UserAccountId
        )
        {
            Logger.LogDebug(
                "No need to refresh projects since the active account is the same");
            return;
        }

        await e.HandleAsync(async () =>
        {
            await Refresh();
        });
    }

    /// <summary>
    /// Injected service to access and modify projects
    /// </summary>
    public IProjectManager ProjectManager { get; }

    /// <summary>
    /// User accounts for authentication and authorization
    /// </summary>
    public IAccountManager AccountManager { get; }

    /// <summary>
    /// Service that tracks local, cloud and available projects
    /// </summary>
    public IProjectRegistry ProjectRegistry { get; }

    /// <summary>
    /// Menu items to be shown across the top when a database is selected
    /// </summary>
    public ObservableCollection<MenuItem> ActiveDatabaseMenu { get; }

    /// <summary>
    /// The name of the currently open database
    /// </summary>
    public string? ActiveDatabaseName => Storage?.ActiveDatabaseName;

    /// <summary>
    /// Main application reference
    /// </summary>
    public IApplication App { get; }

    /// <summary>
    /// The list of selectable databases
    /// </summary>
    public List<DatabaseMenuItem>? Databases
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                NotifySelectedItemsChanged();
                OnPropertyChanged(nameof(HasDatabases));
            }
        }
    }

    /// <summary>
    /// Possible values in <see cref="DatabaseMultiSelectOptions"/>
    /// </summary>
    public enum DatabaseMultiSelectOptions
    {
        Delete,
        Edit,
        Import,
        Export
    }

    /// <summary>
    /// Tracks if any databases are in the list
    /// </summary>
    public bool HasDatabases => Databases?.Count > 0;

    /// <summary>
    /// Bound to show bread crumbs
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBreadCrumbs))]
    private DatabaseMenuFolder? currentFolder;

    /// <summary>
    /// Bound to show bread crumbs
    /// </summary>
    public bool HasBreadCrumbs => CurrentFolder?.Path?.Count > 0;

    /// <summary>
    /// Tracks if any items in the database list are selected
    /// Used to display multi-select options
    /// </summary>
    public bool HasSelectedItems => Databases?.Any(i => i.IsSelected) == true;

    /// <summary>
    /// Tracks if search is in descending order or not
    /// Bound to database item drop down menu
    /// </summary>
    public bool IsDescending => (SortOptions?.FirstOrDefault(i => i.IsSelected) ?? SortOptions?.First())?.IsToggled == true;

    /// <summary>
    /// Tracks if user is in edit mode for home screen.
    /// Edit mode allows dragging items to be reordered and displays delete buttons
    /// </summary>
    public bool IsEditModeEnabled
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Raise property changed for each database item
                if (Databases == null)
                {
                    return;
                }

                foreach (var db in Databases)
                {
                    db.OnPropertyChanged(nameof(DatabaseMenuItem.IsEditModeEnabled));
                }
            }
        }
    }

    /// <summary>
    /// Tracks an item busy opening in the database list
    /// </summary>
    public bool IsProcessingOpen
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Tracks if the search box is visible or not
    /// </summary>
    public bool IsSearchBoxVisible
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Clearing the text filters once through SearchBoxText and then again through the
                // FilterList call below.
                if (!value)
                {
                    SearchBoxText = null;
                }

                FilterList("");
            }
        }
    }

    /// <summary>
    /// File path info
    /// </summary>
    public ILocations Locations { get; }

    /// <summary>
    /// Context menu items to be shown when items are selected
    /// </summary>
    public List<MenuItem<DatabaseMultiSelectOptions>> MultiSelectMenuItems
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Command to create a new database
    /// </summary>
    public AsyncRelayCommand NewDatabaseCommand => field ??= new(ShowNewDatabase);

    /// <summary>
    /// Text in search box
    /// </summary>
    public string? SearchBoxText
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                FilterList(value);
            }
        }
    }

    /// <summary>
    /// Sets the home screen list to filter the items appropriately based on search return
    /// </summary>
    /// <param name="value">Search filter for the project names of the items shown on the Home Screen</param>
    private void FilterList(string? value)
    {
        if (Databases == null || Databases.Count == 0)
        {
            return;
        }

        var sanitizedText = value?.ToLowerInvariant();

        List<DatabaseMenuItem> filterItems;
        if (!string.IsNullOrWhiteSpace(CurrentFolder?.FormattedPath))
        {
            // Contains on the cleaned paths also keeps items in subfolders of the current folder,
            // and any path that merely contains it as a substring.
            filterItems = Databases.Where(x => FolderPathUtilities.GetSanitizedPath(x.StorageInfo.FolderPath).Contains(FolderPathUtilities.GetSanitizedPath(CurrentFolder.FormattedPath))).ToList();
        }
        else
        {
            filterItems = Databases;
        }

        foreach (var db in filterItems)
        {
            if (string.IsNullOrEmpty(sanitizedText))
            {
                db.IsVisible = true;
            }
            else if (db.Text.ToLowerInvariant().Contains(sanitizedText))
            {
                db.IsVisible = true;
            }
            else
            {
                db.IsVisible = false;
            }
        }

        // Raise property changed for each database item
        OnPropertyChanged(nameof(Databases));

        // It's spendier to update the folder structure just for search filtering, so if it's
        // opened at the end of a search, refilter the folder structure
        if (!IsSearchBoxVisible)
        {
            // Reset to where we were last
            SetCurrentFolderToPath(CurrentFolder.FormattedPath);
        }
        else
        {
            // Reset the folder structure with visible item filter
            CurrentFolder = new(this, DatabaseMenuFolder.HomeFolderName, null, filterItems.Where(x => x.IsVisible))
            {
                Path = CurrentFolder.Path
            };
        }
    }

    /// <summary>
    /// Tracks the selected sort from the dropdown
    /// </summary>
    public SortOption SelectedSort => (SortOptions?.FirstOrDefault(i => i.IsSelected) ?? SortOptions?.First())?.Key ?? SortOption.Name;

    /// <summary>
    /// Command to show options for how to order the database list
    /// </summary>
    public AsyncRelayCommand ShowSortOptionsCommand => field ??
        (field = new(ShowSearchOptions));

    /// <summary>
    /// Command to reload database list
    /// </summary>
    public AsyncRelayCommand RefreshProjectsCommand => field ??
        (field = new(async () => await Refresh()));

    /// <summary>
    /// Command for the menu option to go to start screen
    /// </summary>
    public AsyncRelayCommand ShowStartCommand => field ??
        (field = new(ShowStart));

    /// <summary>
    /// The project storage
    /// </summary>
    public IProjectStorage Storage => ProjectManager.ActiveStorage;

    /// <summary>
    /// Command for editing database list
    /// </summary>
    public AsyncRelayCommand ToggleEditModeCommand => field ??
        (field = new(ToggleEditMode));

    /// <summary>
    /// Command to show/hide search box
    /// </summary>
    public AsyncRelayCommand ToggleSearchBoxCommand => field ??
        (field = new(ToggleSearch));

    /// <summary>
    /// Sorting options available in the drop down
    /// </summary>
    public IReadOnlyList<SortOptionItem> SortOptions { get; }

    /// <summary>
    /// The device's local settings
    /// </summary>
    public IAppSettings Settings { get; }

    /// <summary>
    /// Service to start the import process
    /// </summary>
    public IImportService ImportService { get; }

    /// <summary>
    /// Project import service reference
    /// </summary>
    public IProjectImportService ProjectImportService { get; }

    /// <summary>
    /// Gets the list of existing databases in the Databases directory
    /// </summary>
    /// <param name="locations">The service that locates device app storage</param>
    /// <param name="forceRefresh">Whether to force refresh the registry or not</param>
    /// <returns>The databases found</returns>
    public async Task<List<LocalStorageInfo>> GetExistingDatabases(ILocations locations, bool forceRefresh)
    {
        var folder = await locations.GetCurrentUserProjectDatabasesDirectory(AccountManager)
            .ConfigureAwait(false);
        // The directory is checked before the registry call because that call may create it. If
        // the folder was missing before, this is the user's first run and only then are sample
        // projects deployed.
        var firstTime = !Directory.Exists(folder);

        Logger.LogDebug($"Getting available projects");

        var databases = await ProjectRegistry
            .GetAvailableProjectsStorageInfo(getUnregisteredProjects: true, forceRefresh).ConfigureAwait(false);
        // A registry with projects is returned at once, even on a first run, so samples never land
        // beside a user's existing projects.
        if (databases.Count != 0)
        {
            if (firstTime)
            {
                Logger.LogInformation(
                    "Projects already exist for this user, so sample projects will not be deployed");
            }

            return databases;
        }

        if (!firstTime)
        {
            Logger.LogInformation($"Project directory {folder} existed previously so sample projects will not be deployed");
        }
        else
        {
            var createdFolder = await EnsureProjectDirectoryExists(
                    AccountManager, locations, Logger, ProjectImportService)
                .ConfigureAwait(false);

            // The registry is queried a second time so that the samples just imported appear in
            // this same refresh. If creating the folder failed, the empty first result is
            // returned.
            if (createdFolder)
            {
                return await ProjectRegistry
                    .GetAvailableProjectsStorageInfo(getUnregisteredProjects: true, forceRefresh).ConfigureAwait(false);
            }
        }

        return databases;
    }

    /// <summary>
    /// Creates the project databases directory for the current user if it doesn't exist
    /// </summary>
    /// <param name="accountManager">The user account manager which is used to determine the active account</param>
    /// <param name="locations">The file path directory service to get the db path from</param>
    /// <param name="logger">The logging service</param>
    /// <param name="projectImportService">Project import service instance</param>
    /// <returns>Task to await (with result)</returns>
    public async Task<bool> EnsureProjectDirectoryExists(
        IAccountManager accountManager,
        ILocations locations,
        ILogger logger,
        IProjectImportService projectImportService
    )
    {
        // Unlike the caller, this method deploys samples only when it creates the folder itself.
        // An existing folder returns true with nothing deployed.
        var folder = await locations.GetCurrentUserProjectDatabasesDirectory(accountManager);
        if (Directory.Exists(folder))
        {
            logger.LogDebug("User directory existed previously. No need to deploy samples.");
            return true;
        }

        // Make sure we can write to directory
        try
        {
            Directory.CreateDirectory(folder);
            await DeploySampleProjects(locations, logger, projectImportService).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Project directory root could not be created");
            return false;
        }

        // The starter project is made only when the folder was just created. This check runs after
        // samples are deployed, and a failure here still returns true.
        if (_userAccessService.UserAccessLevel == UserAccessLevel.Lite)
        {
            try
            {
                await CreateBasicProjectForLiteUser();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to create basic project for lite user");
            }
        }

        return true;
    }

    /// <summary>
    /// Creates a basic project for lite users if it doesn't exist
    /// Lite users can't create projects themselves, so we auto-create one on first launch
    /// </summary>
    /// <returns>Task to await</returns>
    private async Task CreateBasicProjectForLiteUser()
    {
        try
        {
            Logger.LogInformation("Creating basic project for lite user");

            // Load basic template
            var templates = await _templateLoader.GetTemplates(isForNewProject: true);
            // The template is found by its display text "Basic". If no template has that exact
            // text, no starter project is created and only a warning is logged.
            var basicTemplate = templates.FirstOrDefault(x => x.Text == "Basic");
            if (basicTemplate == null)
            {
                Logger.LogWarning("Basic template not found for lite user project creation");
                return;
            }

            var template = await basicTemplate.GetTemplate();
            if (template == null)
            {
                Logger.LogWarning("Failed to load basic template for lite user project creation");
                return;
            }

            // Create the project
            await ProjectManager.CreateProjectFromTemplateAsync(LiteUserStarterProjectName, null, true, template, "/");
            Logger.LogInformation($"Created basic project '{LiteUserStarterProjectName}' for lite user");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create basic project for lite user");
        }
    }

    /// <summary>
    /// Extracts zipped sample projects to user's project directory
    /// </summary>
    /// <param name="locations">File path directory service</param>
    /// <param name="logger">Logger service</param>
    /// <param name="projectImportService">Project import service instance</param>
    /// <returns>Task to await</returns>
    protected virtual async Task DeploySampleProjects(ILocations locations,
        ILogger logger,
        IProjectImportService projectImportService)
    {
        // The embedded archive goes to a temp file because ZipFile.ExtractToDirectory needs a file
        // path. If extraction throws, the temp file is never deleted.
        string zipped = Path.GetTempFileName();
        logger.LogInformation($"Extracting sample projects from {zipped}");
        byte[] bytes = Resources.Samples;
        await File.WriteAllBytesAsync(zipped, bytes).ConfigureAwait(false);

        // we're putting the samples into the user's projects directory in their own folder
        string samplesFolder = Path.Combine(locations.LocalUserProjectDatabasesRoot, SampleProjectsFolderName);

        // Note: If this fails, sample projects will not be deployed, which will show up as
        // a warning to the user on login
        ZipFile.ExtractToDirectory(zipped, samplesFolder);
        File.Delete(zipped);

        // Double import since directory entries are technically included in the zip file
        foreach (string sample in Directory.GetFiles(samplesFolder, "*.db"))
        {
            logger.LogDebug($"Deploying sample {sample}");

            await projectImportService.SilentImportProjectFromFile(new(sample), $"/{SampleProjectsFolderName}/")
                .ConfigureAwait(false);

            // Don't skip deleting the sample project after importing because if a user is offline,
            // and a new version of the sample project comes down, they will never see it.
            // It was previously deleted, because it was also deleting valid projects if they
            // had the same name. Fixing the silent import to check for project id instead.
            File.Delete(sample);
        }

        // Directory.Delete without recursion throws if anything other than the imported .db files
        // is left, such as subfolders or non-.db entries from the archive.
        Directory.Delete(samplesFolder);
    }

    /// <summary>
    /// Shows the add database dialog to import a new project from a file
    /// </summary>
    /// <param name="filePath">Project file to import</param>
    /// <returns>New project data for the newly loaded project</returns>
    public async Task<LocalStorageInfo?> ImportNewProject(FilePath filePath)
    {
        try
        {
            // The completion is set on the UI path in WhenNewDatabaseOptionSelected, so this await
            // lasts until the user finishes the add-project flow. Only one import can wait at a
            // time, because a second call replaces the field.
            _newProjectCompletion = new();
            AddDatabaseMessage addDb = new(CurrentFolder?.FormattedPath)
            {
                ImportSource = filePath
            };
            addDb.Hidden += WhenNewDatabaseOptionSelected;
            await addDb.ShowDialog().ConfigureAwait(false);
            return await _newProjectCompletion.Task.ConfigureAwait(false);
        }
        finally
        {
            // Clearing the field stops a later dialog from completing a task that nobody awaits
            // any more.
            _newProjectCompletion = null;
        }
    }

    /// <summary>
    /// Asynchronously launches the main app view with a selected project.
    /// </summary>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task LaunchApp(bool quickSync = false)
    {
        try
        {
            if (Storage?.StorageInfo == null)
            {
                throw new InvalidOperationException(
                    "Failed to find a project to open");
            }

            // An uninitialized storage is made active again before any screen opens. This is the
            // slow path the warning explains.
            if (!Storage.IsInitialized)
            {
                // Notify the user that the project needs reinitialized
                // so that we give feedback on why opening took so long
                Logger.LogWarning("Opening project required re-initialization");
                await ProjectManager.SetActiveProject(Storage.StorageInfo);
            }

            // Projects with a hierarchy open on the start screen; flat projects go straight to the
            // workspace with no starting record.
            if (Storage.ProjectTemplateInfo is { ProjectHierarchy.Length: > 0 })
            {
                await ShowStart().ConfigureAwait(false);
            }
            else
            {
                WorkspaceHostMessage msg = new(origin: null);
                await msg.Show().ConfigureAwait(false);
            }

            // Refresh the sync if the previous one was long ago
            var storage = Storage;
            if (storage != null)
            {
                var elapsedSinceSync = storage.LastSync;
                // Example delays: quick sync waits 3; no pending pushes waits 15; pending pushes
                // wait 5. A sync is only queued when the last sync was more than 5 minutes ago or
                // when quickSync is asked for.
                if (elapsedSinceSync.TotalMinutes > 5 || quickSync)
                {
                    // Delay longer if there's ongoing non-background changes because
                    // we don't have a way to prevent a saved change from hitting the form
                    // which immediately triggers background sync. Delaying two delays it twice.
                    KickOffDelayedCloudSync(storage,
                        quickSync ? 3 : storage.PendingPushOperations == 0 ? 15 : 5
                    );
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            Logger.LogError($"Failed to open database {Storage?.ActiveDatabaseName}");
            await UserNotification.ShowWarning(
                $"{StringResources.HomeScreen_FailedToOpenProject}{Environment.NewLine}{ex.Message}",
                StringResources.HomeScreen_LaunchFailed);
        }
    }

    /// <summary>
    /// Tries to choose the given project if it is found
    /// </summary>
    /// <param name="projectDescriptor">The project to open</param>
    /// <returns>The task to await</returns>
    public async Task LaunchProject(LocalStorageInfo projectDescriptor)
    {
        // Matching uses the same descriptor instance or the same ProjectId. Databases must already
        // be loaded, or this throws.
        var match = this.Databases!.FirstOrDefault(db =>
            db.StorageInfo == projectDescriptor ||
            db.StorageInfo.ProjectId == projectDescriptor.ProjectId);
        if (match == null)
        {
            return;
        }

        await match.SelectCommand!.ExecuteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Notifies the view that something has changed
    /// </summary>
    public void NotifySelectedItemsChanged(
        bool selectionsChanged = false
    )
    {
        if (selectionsChanged)
        {
            _selectionsHaveChanged = true;
        }

        // Selection-driven menus are left alone until some item has been selected, so the many
        // Databases replacements made before the first selection do not touch the menu items.
        if (!_selectionsHaveChanged)
        {
            return;
        }

        OnPropertyChanged(nameof(HasSelectedItems));

        var selectedCount = Databases?.Count(i => i.IsSelected);
        var editOption = MultiSelectMenuItems?.FirstOrDefault(f =>
            f.Key == DatabaseMultiSelectOptions.Edit);
        var importOption = MultiSelectMenuItems?.FirstOrDefault(f =>
            f.Key == DatabaseMultiSelectOptions.Import);
        var exportOption = MultiSelectMenuItems?.FirstOrDefault(f =>
            f.Key == DatabaseMultiSelectOptions.Export);
        // Edit, Import and Export are shown only when exactly one item is selected and it is not
        // cloud-backed; Delete keeps its own visibility. A null Databases gives a null count,
        // which falls to the default case and hides all three.
        switch (selectedCount)
        {
            // Nothing selected, show nothing in top bar
            case 0:
                if (editOption != null)
                {
                    editOption.IsVisible = false;
                }

                if (importOption != null)
                {
                    importOption.IsVisible = false;
                }

                if (exportOption != null)
                {
                    exportOption.IsVisible = false;
                }

                break;

            // Something selected, show "Edit" option
            case 1:
                var exportButtonVisible = true;
                // SingleOrDefault is safe here because the count above is exactly one.
                var selectedItem =
                    Databases!.SingleOrDefault(x => x.IsSelected);
                if (selectedItem?.StorageInfo is CloudStorageInfo)
                {
                    exportButtonVisible = false;
                }

                if (editOption != null)
                {
                    editOption.IsVisible = exportButtonVisible;
                }

                if (importOption != null)
                {
                    importOption.IsVisible = exportButtonVisible;
                }

                if (exportOption != null)
                {
                    exportOption.IsVisible = exportButtonVisible;
                }

                break;

            // 2+ items are selected, hide "Edit" and show "Delete"
            default:
                if (editOption != null)
                {
                    editOption.IsVisible = false;
                }

                if (importOption != null)
                {
                    importOption.IsVisible = false;
                }

                if (exportOption != null)
                {
                    exportOption.IsVisible = false;
                }

                break;
        }
    }

    /// <summary>
    /// Overriding <see cref="ScreenViewModel.OnAppeared"/>. Sets the screen title and starts a background thread to
    /// refresh the database drop down.
    /// </summary>
    public override Task OnAppeared(HomeScreenMessage message)
    {
        Logger.LogDebug(message.IsReshow ? "Reshowing Home Screen" : "Loading Home Screen");
        // Change App Name with current Active Database
        OnPropertyChanged(nameof(ActiveDatabaseName));

        ApplySavedSort();

        // The refresh runs in the background so the screen shows at once. A reshow refreshes
        // without force, letting an unchanged list skip the rebuild.
        Task.Run(async () =>
        {
            await Refresh(!message.IsReshow).ConfigureAwait(false);
            if (Databases == null || Databases.Count == 0)
            {
                Logger.LogWarning($"No existing databases found");
            }
        }).SafeFireAndForget(Logger);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies saved sort settings from app settings to the database list
    /// </summary>
    private void ApplySavedSort()
    {
        try
        {
            var savedSortOption = Settings.HomeScreenSortOption;
            foreach (var sortOption in SortOptions)
            {
                sortOption.IsSelected = sortOption.Key == savedSortOption;
            }

            // If the saved sort key matches no option, nothing is selected, and the toggle goes to
            // the first option, which SelectedSort also falls back to.
            var selected = SortOptions.FirstOrDefault(i => i.IsSelected) ?? SortOptions.First();
            selected.IsToggled = Settings.HomeScreenSortOrderIsDescending;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, $"Failed to restore and apply sort settings");
        }
    }
    private Galsanex.Model.LicenseAssignment? _lastRefreshLicense;
    private ProgressMessage? _refreshing;

    private bool _refreshAgain;

    private string? _refreshAgainPath;

    private readonly IProjectStorage _storage;

    private readonly ISynchronizationController _syncController;

    private readonly IUserAccessService _userAccessService;

    private const int MaxParallelProjectLoads = 4;

    private DatabaseMenuFolder? _homeFolder;

    private readonly IProjectFolderManager _projectFolderManager;

    private readonly ITemplateLoader _templateLoader;

    private SortOptionsMessage? _sortOptionMsg;

    private CancellationTokenSource? _cancelToken;

    /// <summary>
    /// Refreshes the list of databases
    /// </summary>
    /// <param name="force">if the list should be refreshed</param>
    /// <param name="folderPath">Folder path to filter selection to</param>
    public virtual async Task Refresh(bool force = true, string? folderPath = null)
    {
        try
        {
            // Avoid deadlock if the user manually uses a [R]efresh button
            // while we are also refreshing automatically in the background
            ProgressMessage refreshing;
            await this._refreshSemaphore.WaitAsync();
            try
            {
                // A progress message that is still visible means another refresh is running. This
                // call returns at once instead of queuing a second full reload. The semaphore only
                // makes this check-and-show step atomic; it is released before the slow work
                // starts.
                if (this._refreshing?.HasBeenHidden == false)
                {
                    Logger.LogWarning("Database list is already being refreshed");
                    // A forced refresh asked meanwhile (a folder renamed from its menu) runs when
                    // this one ends: a reshow's unforced one keeps the list when no project was added.
                    if (force) (_refreshAgain, _refreshAgainPath) = (true, folderPath);
                    return;
                }

                this._refreshing = refreshing = await ProgressMessage.ShowAsync();
            }
            finally
            {
                this._refreshSemaphore.Release();
            }

            try
            {
                var databases = await GetAvailableProjects(force).ConfigureAwait(false);

                // Determine if nothing has changed, and we can safely skip refresh
                var oldDatabases = this.Databases;
                // With force off, a list whose items all appear in the old list skips the rebuild.
                // Except only finds items that are new, so a project missing from the new list is
                // not counted as a change here. In that case only the open project's sync status
                // is checked.
                if (!force && databases != null && oldDatabases != null)
                {
                    // Except compares DatabaseMenuItem instances, and a new list is built every
                    // time. Unless the item type defines its own equality, this difference is
                    // never empty.
                    var diff = databases.Except(oldDatabases);
                    if (!diff.Any())
                    {
                        Logger.LogDebug("No differences since last database list");
                        if (Storage?.StorageInfo != null)
                        {
                            await this.RefreshCurrentlyOpenedProject();
                        }

                        return;
                    }

                    Logger.LogDebug("Database list changed");
                }

                // The folder tree is built off the UI thread; CurrentFolder and Databases are then
                // set together on the UI thread, so bindings never see one changed without the
                // other.
                this._homeFolder = CreateFolderStructure(databases);

                await App.InvokeOnUIAsync(() =>
                {
                    if (CurrentFolder == null)
                    {
                        // Fallback in case the folder didn't exist and we need to revert to the home folder
                        CurrentFolder = this._homeFolder;
                    }
                    else
                    {
                        // Tries to set either the last location or revert to home folder if not found
                        SetCurrentFolderToPath(folderPath ?? CurrentFolder?.FormattedPath);
                    }

                    this.Databases = databases;
                    this._lastRefreshLicense = AccountManager?.PrimaryLicenseManager?.SelectedLicense;
                    Logger.LogDebug($"Refreshed project database list of {databases?.Count} items {force}");

                    // Since the list is recreated on refresh, re-filter after refresh
                    if (IsSearchBoxVisible || !string.IsNullOrEmpty(SearchBoxText))
                    {
                        FilterList(SearchBoxText);
                    }
                });

                // Status loads start only after the UI holds the new items, and only for the
                // projects of the current folder.
                RefreshVisibleProjects();
            }
            finally
            {
                // If the project was deleted, we didn't create a new progress message, so make sure we don't dismiss a prior one
                // This would cause the wait indicator to flicker or stop sometimes when deleting projects
                refreshing.TryHide();
                if (this._refreshing == refreshing) this._refreshing = null;
                if (_refreshAgain)
                {
                    _refreshAgain = false;
                    await Refresh(true, _refreshAgainPath).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to refresh");
        }
    }

    /// <summary>
    /// Determine all the databases to list on app load.
    /// </summary>
    /// <param name="forceRefresh">If the registry should be forced to refresh.</param>
    /// <returns>Wrapped list of database menu items that the view will use to show</returns>
    internal async Task<List<DatabaseMenuItem>> GetAvailableProjects(
        bool forceRefresh
    )
    {
        Logger.LogDebug("Loading database selection menu items");

        var databases = await Task.Run(async () =>
        {
            List<DatabaseMenuItem> databases = new();

            var projects = await GetExistingDatabases(this.Locations, forceRefresh).ConfigureAwait(false);

            foreach (var project in projects)
            {
                // OfflineOnly projects don't necessarily auto-populate the Filepath field
                if (project is not CloudStorageInfo && string.IsNullOrEmpty(project.Filepath))
                {
                    Logger.LogWarning($"Failed to determine file path for {project.Name}");
                    continue;
                }

                DatabaseMenuItem item = new(this, project, AccountManager);
                databases.Add(item);
            }

            databases.Sort(CompareSort);

            Logger.LogDebug($"Loaded {projects.Count} database items");
            return databases;
        });

        return databases;
    }

    /// <summary>
    /// Uses settings and the data in the items to come up
    /// with a comparison of two database items
    /// </summary>
    /// <param name="i1">first item</param>
    /// <param name="i2">second item</param>
    /// <returns>integer showing the sorted order</returns>
    private int CompareSort(DatabaseMenuItem i1, DatabaseMenuItem i2)
    {
        // The sign flips every comparison, so descending is the same ordering reversed.
        // Created and Default share one branch, and any other key throws.
        var descending = IsDescending ? -1 : 1;

        return this.SelectedSort switch
        {
            SortOption.Name => NaturalSort.Compare(i1.Text, i2.Text) *
                               descending,
            SortOption.Created or SortOption.Default => i1.CreatedDate.CompareTo(i2.CreatedDate) *
                                 descending,
            SortOption.Updated => i1.UpdatedDate.CompareTo(i2.UpdatedDate) *
                                      descending,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Creates a folder structure from a list of database menu items
    /// </summary>
    /// <param name="items">Database menu items to sort</param>
    /// <returns>The home folder item at the top of the hierarchy</returns>
    public DatabaseMenuFolder CreateFolderStructure(IEnumerable<DatabaseMenuItem> items)
    {
        var fi = new FolderInformation(DatabaseMenuFolder.HomeFolderName);
        // The home entry starts every folder path, so child paths copied from it all begin with
        // home and can be matched by formatted path.
        fi.Path.Add(new("42", DatabaseMenuFolder.HomeFolderName)); // Add home directory
        foreach (DatabaseMenuItem item in items)
        {
            var current = fi;
            // A folder path that is not valid is treated as empty, putting that project in the
            // home folder. Empty segments are dropped, so "/a//b/" nests as a then b.
            foreach (var folder in ((FolderPathUtilities.IsPathValid(item.StorageInfo.FolderPath) ? item.StorageInfo.FolderPath : string.Empty) ?? string.Empty).Split('/').Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                if (!current.Folders.TryGetValue(folder, out var child))
                {
                    child = new(folder);
                    current.Folders[folder] = child;

                    // Carry formatted path information for quick matching later
                    child.Path.AddRange(current.Path);
                    // Every child gets a fresh GUID id, so folder ids change on every rebuild.
                    // Navigation therefore works by formatted path, not by id.
                    child.Path.Add(new(Guid.NewGuid().ToString(), folder));
                }

                current = child;
            }

            current.Projects.Add(item);
        }

        // Sort all folders and projects
        var descending = SelectedSort == SortOption.Name
            ? (IsDescending ? -1 : 1)
            : 1;
        return GenerateFolderRows(fi, descending);
    }

    /// <summary>
    /// Tracks a folder's name, subfolders, projects and path
    /// </summary>
    /// <param name="FolderName">The folder name</param>
    public record FolderInformation(string FolderName)
    {
        public Dictionary<string, FolderInformation> Folders { get; set; } = new();
        public List<DatabaseMenuItem> Projects = [];
        public List<FolderDescriptor> Path = [];
    }

    private DatabaseMenuFolder GenerateFolderRows(FolderInformation folderInformation, int descending)
    {
        // Folder names are compared with the default culture-aware string order, not with the
        // natural sort used for projects.
        var orderedFolders = folderInformation.Folders.Values.OrderBy(x => x.FolderName);
        if (descending < 0)
        {
            orderedFolders = folderInformation.Folders.Values.OrderByDescending(x => x.FolderName);
        }

        // Select is lazy, so the child folders are built whenever the DatabaseMenuFolder
        // enumerates them.
        var folders = orderedFolders.Select(x => GenerateFolderRows(x, descending));
        DatabaseMenuFolder folder = new(this, folderInformation.FolderName, folders, folderInformation.Projects)
        {
            Path = folderInformation.Path
        };

        return folder;
    }

    private void SetCurrentFolderToPath(string? targetFolderPath)
    {
        // _homeFolder must already be built by a refresh or a sort; before that this throws.
        var targetFolder =
            _homeFolder.GetChildFolderWithPath(
                targetFolderPath);
        if (targetFolder != null)
        {
            CurrentFolder = targetFolder;
        }
        else
        {
            Logger.LogWarning("Failed to find folder item with path: " + targetFolderPath);
            this.CurrentFolder = _homeFolder;
        }
    }

    /// <summary>
    /// Checks if the latest project was deleted and updates UI sync status
    /// </summary>
    /// <returns>Task to await</returns>
    private async Task RefreshCurrentlyOpenedProject()
    {
        try
        {
            var proj = this.Databases?.FirstOrDefault(d => d.StorageInfo?.Filepath == this.Storage?.StorageInfo?.Filepath);
            if (proj is { IsCloudProject: true })
            {
                // Nested lock to protect access to LocalStorage objects
                await this._statusLoadGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // We're only updating sync status, so skip the full project load and
                    // instead borrow the lightest-weight "load" option to check sync status.
                    await proj.Load(Logger, CancellationToken.None, waitForSyncToFinish: false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, $"Failed to refresh {proj.Text}");
                }
                finally
                {
                    _statusLoadGate.Release();
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to check if database was deleted");
        }
    }

    private async Task LoadEachDatabaseAsync(IReadOnlyList<DatabaseMenuItem>? databases)
    {
        FolderPingerMessage.RefreshProjectStatuses();
        if (databases == null || databases.Count == 0)
        {
            return;
        }

        var steps = new List<Task>();

        var timer = new Stopwatch();
        try
        {
            _cancelToken?.Cancel();

            // Only one status-loading pass runs at a time; the previous pass was cancelled just
            // above, so it releases the gate soon and this pass does not wait behind a full batch.
            // The same gate guards the single-project loads after a sync or refresh, so a
            // DatabaseMenuItem is never loaded from two paths at once.
            await _statusLoadGate.WaitAsync().ConfigureAwait(false);
            try
            {
                timer.Start();

                var newToken = new CancellationTokenSource();
                // Swapping the source atomically means a later pass cancels this one through
                // _cancelToken, while this loop keeps checking its own local token. The replaced
                // source is not disposed here.
                Interlocked.Exchange(ref _cancelToken, newToken);
                foreach (var database in databases)
                {
                    if (newToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Already loaded and local. Only refresh clouds on this list
                    if (database.Loaded && database.StorageInfo.IsLocal)
                    {
                        continue;
                    }

                    // Stagger each call slightly to give the main screen time to load first
                    await Task.Delay(20, newToken.Token).ConfigureAwait(false);

                    // Pause if we're maxing out the limit
                    while (steps
                               .Where(t => !t.IsCompleted && !t.IsCanceled)
                               .Count() >= MaxParallelProjectLoads)
                    {
                        await Task.Delay(20, newToken.Token).ConfigureAwait(false);
                    }

                    if (newToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // The load receives the pass token, so a newer pass stops loads that have not
                    // started or that watch the token. The gate stays held until every queued task
                    // has finished.
                    var newTask = Task.Run(async () =>
                    {
                        Logger.LogDebug(
                            $"Firing off async load {database.Text} after: {timer.ElapsedMilliseconds}");

                        await database.Load(Logger, newToken.Token);

                        Logger.LogDebug(
                            $"Completed async load {database.Text} {timer.Elapsed.TotalMilliseconds:N3}ms");
                    },
                        newToken.Token);
                    steps.Add(newTask);
                }

                try
                {
                    // Don't wait longer since it hangs if something fails to load (such as when a change is saved)
                    await Task.WhenAll(steps).ConfigureAwait(false);
                    Logger.LogInformation(
                        $"It took {timer.ElapsedMilliseconds} ms to load all {databases.Count} project status");
                }
                catch (OperationCanceledException)
                {
                    Logger.LogDebug("Cancelled loading project status");
                }
                catch (Exception ex)
                {
                    // Exceptions are captured in the failed tasks and our tasks barely do anything
                    Logger.LogWarning(ex, "One or more project status loads failed");
                }
            }
            finally
            {
                this._statusLoadGate.Release();
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load some cached clouds");
        }
    }

    /// <summary>
    /// Opens the saved reports view
    /// <para>
    /// note: This is public so user interface framework can use it,
    /// but shouldn't be treated like a command and called from the main thread
    /// </para>
    /// </summary>
    public Task ShowReports()
    {
        SavedReportsMessage msg = new();
        return msg.Show();
    }

    /// <summary>
    /// Opens the search view
    /// <para>
    /// note: This is public so user interface framework can use it,
    /// but shouldn't be treated like a command and called from the main thread
    /// </para>
    /// </summary>
    public Task ShowSearch()
    {
        SearchScreenMessage msg = new();
        return msg.Show();
    }

    /// <summary>
    /// Opens the start view
    /// <para>
    /// note: This is public so user interface framework can use it,
    /// but shouldn't be treated like a command and called from the main thread
    /// </para>
    /// </summary>
    public Task ShowStart()
    {
        StartScreenMessage msg = new();
        return msg.Show();
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Logger.LogDebug("Cleaning Home Screen");
            ScreenChangerHub.HideScreenRequested -= this.OnHideScreen;
            AccountManager.PrimaryLicenseManager.SelectedLicenseChanged -=
                this.AccountManager_SelectedLicenseChanged;
            AccountManager.ActiveAccountChanged -= AccountManager_ActiveAccountChanged;
            _storage.SyncCompleted -= this.OnSyncCompleted;
        }
    }

    /// <summary>
    /// Fires off a task later to start the project sync
    /// </summary>
    private void KickOffDelayedCloudSync(ISynchronizableDataStorage s, int delay = 45)
    {
        if (s.IsOfflineOnly)
        {
            Logger.LogDebug("Offline database will not auto-sync");
            return;
        }

        var activeDb = s.ActiveDatabaseName;
        // The sync task body is empty, so no sync is started here.
        Task.Run(async () =>
        {
        }).SafeFireAndForget(this.Logger);
    }

    /// <summary>
    /// Deletes selected databases on user acceptance
    /// </summary>
    private async Task OnDeleteClicked(MenuItem<DatabaseMultiSelectOptions> obj)
    {
        var selectedCount = this.Databases!.Count(i => i.IsSelected);
        string? msg;
        if (selectedCount == 1)
        {
            // Just one item is selected
            msg = string.Format(
                StringResources.ConfirmDeleteMessageFormat,
                this.Databases!.First(i => i.IsSelected).Text);
        }
        else
        {
            // More than one item is selected
            msg = string.Format(
                StringResources.HomeScreen_ConfirmDeleteMultiple,
                selectedCount);
        }

        await UserNotification.ShowWarning(msg,
            StringResources.ConfirmDelete,
            NotificationAction.ForAction(ConfirmDelete, StringResources.Delete, isDestructive: true),
            NotificationAction.NoOp(StringResources.Cancel));
    }

    private async Task ConfirmDelete()
    {
        try
        {
            // The batch flag is worked out once before deleting, because deleting can change the
            // selection.
            var selectedItems = this.Databases!.Count(i => i.IsSelected) > 1;
            foreach (var database in
                this.Databases!.Where(d => d.IsSelected))
            {
                await database.Delete(selectedItems).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to delete selected databases");
            await UserNotification.ShowError(
                StringResources.HomeScreen_FailedToDeleteProjects,
                StringResources.HomeScreen_DeleteFailed);
        }

        // The list is refreshed even after a failed delete, so it shows which projects remain.
        await this.Refresh().ConfigureAwait(false);
    }

    private async Task OnEditClicked(MenuItem<DatabaseMultiSelectOptions> obj)
    {
        var database = Databases!.First(f => f.IsSelected);
        await database.ShowEdit().ConfigureAwait(false);
    }

    private async void OnExportClicked(MenuItem<DatabaseMultiSelectOptions> obj)
    {
        var database = Databases!.First(f => f.IsSelected);
        // Selection is cleared only after the export flow has finished.
        await database.ShowExport();

        // Hack to allow the next ShowUp pop-up to show without a screen depth error on Windows
        // We should remove this after we implement both cancel buttons
        foreach (var db in this.Databases!.Where(i => i.IsSelected))
        {
            db.IsSelected = false;
        }
    }

    private async void OnHideScreen(object? sender, ScreenRequestEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            if (e.Request.Type == ScreenRequestType.Remove
                && e.Request.Message is NewDatabaseSetupMessage)
            {
                // The handler unsubscribes itself so the refresh runs only once for each
                // new-project setup screen removed.
                ScreenChangerHub.HideScreenRequested -= this.OnHideScreen;
                await this.Refresh().ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the sorted order of the database list and toggling
    /// ascending/descending order
    /// </summary>
    /// <param name="item">The sort item clicked</param>
    private async Task OnSortItemClick(MenuItem<SortOption> item)
    {
        Logger.LogInformation($"Sort click: {item.Key}");
        foreach (var sortItem in this.SortOptions)
        {
            // The clicked option becomes (or stays) the selected one; the item itself toggles
            // direction when clicked while selected, and the order is read from it afterwards.
            sortItem.IsSelected = sortItem == item;
        }

        var sorted = this.Databases!.ToList();
        sorted.Sort(CompareSort);
        this.Databases = sorted;
        this._homeFolder = CreateFolderStructure(sorted);
        if (CurrentFolder == null)
        {
            this.CurrentFolder = this._homeFolder;
        }
        else
        {
            SetCurrentFolderToPath(CurrentFolder.FormattedPath);
        }

        if (!string.IsNullOrWhiteSpace(this.SearchBoxText))
        {
            FilterList(this.SearchBoxText);
        }

        try
        {
            this.Settings.HomeScreenSortOption = this.SelectedSort;
            this.Settings.HomeScreenSortOrderIsDescending = this.IsDescending;
            await this.Settings.Save();
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Failed to save sort setting");
        }
    }

    /// <summary>
    /// Opens the add database view
    /// </summary>
    private Task ShowNewDatabase()
    {
        AddDatabaseMessage msg = new(CurrentFolder?.FormattedPath);
        msg.Hidden += WhenNewDatabaseOptionSelected;
        return msg.Show();
    }

    /// <summary>
    /// Opens the reports screen
    /// </summary>
    private Task ShowReports(MenuItem obj)
    {
        return ShowReports();
    }

    /// <summary>
    /// Opens the search screen
    /// </summary>
    private Task ShowSearch(MenuItem obj)
    {
        return ShowSearch();
    }

    /// <summary>
    /// Opens the home screen sort options
    /// </summary>
    private Task ShowSearchOptions()
    {
        _sortOptionMsg ??= new(this);
        return _sortOptionMsg.Show();
    }

    /// <summary>
    /// Opens the start screen
    /// </summary>
    private Task ShowStart(MenuItem obj)
    {
        return ShowStart();
    }

    /// <summary>
    /// Toggles editing command visibility and mode
    /// </summary>
    private Task ToggleEditMode()
    {
        IsEditModeEnabled = !IsEditModeEnabled;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Toggles search box visibility
    /// </summary>
    private Task ToggleSearch()
    {
        IsSearchBoxVisible = !IsSearchBoxVisible;
        return Task.CompletedTask;
    }

    private void RefreshVisibleProjects()
    {
        this.App.RunOffMainThread(async () =>
        {
            await this.LoadEachDatabaseAsync(this.CurrentFolder?.Projects);
        }).SafeFireAndForget(this.Logger);
    }

    /// <summary>
    /// Attempts to refresh the list of projects and launch to the new project after creation
    /// </summary>
    /// <param name="sender">The AddDatabaseMessage to reference for the new project path</param>
    /// <param name="e">Handed to the messages for async refresh</param>
    private async void WhenNewDatabaseCreated(object? sender, AsyncEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            Func<string?> resetSearch = () =>
            {
                this.SearchBoxText = null;
                return null;
            };
            await this.App.InvokeOnUIAsync(resetSearch);
        }).ConfigureAwait(false);
    }

    private async void WhenNewDatabaseOptionSelected(object? sender, AsyncEventArgs e)
    {
        // On Android, killing the app without responding to a pop-up (to create a new project)
        // can prevent the message from properly hiding, so we have to identify the message and complete the logic outside of the event
        if (sender is not AddDatabaseMessage msg)
        {
            return;
        }

        // If this was a continuation on the first dialog, try to finish that first.
        // This is an inconsistent path since android will close the app while using the camera, typically due to low RAM. 
        if (msg.ContinuationResult == null && !msg.Result.HasValue)
        {
            // Closed without a choice: an import waiting on this dialog ends with no project.
            _newProjectCompletion?.TrySetResult(null);
            return;
        }

        await e.HandleAsync(async () =>
        {
            // Nested to account for intentional or unintentional pop ups
            if (msg.ContinuationResult != null)
            {
                // A follow-up dialog takes over, and only resets the search once it closes. The
                // import completion is not set on this path.
                msg.ContinuationResult.Hidden += WhenNewDatabaseCreated;
                return;
            }

            // If new project was created, then select it
            try
            {
                await this.Refresh().ConfigureAwait(false);

                if (msg.NewDatabasePath != null)
                {
                    // Remove this handler as soon as we're ready to create
                    ScreenChangerHub.HideScreenRequested -= this.OnHideScreen;

                    ScreenChangerHub.HideScreenRequested += this.OnHideScreen;

                    var databaseName = Path.GetFileNameWithoutExtension(msg.NewDatabasePath);
                    // If the path match fails, the item is found by name, which can pick the wrong
                    // project when two share a name.
                    var db = Databases!.FirstOrDefault(d => d.DbFilePath == msg.NewDatabasePath)
                             ??
                             Databases!.FirstOrDefault(
                                 d => d.Text ==
                                      databaseName); // fallback match on name in case the "new" one was a cloud project and the passed path is escaped

                    if (msg.Result != null)
                    {
                        // Need to factor in credentials if opening a CLOUD project
                        switch (msg.Result.GetValueOrDefault())
                        {
                            // if there is a warning and the user chooses to proceed anyway
                            case NewDatabaseResult.ImportOffline:
                                db?.LaunchProject();
                                break;
                            // there was no warning, or...
                            // if there is a warning and the user chooses to try to login again
                            case NewDatabaseResult.ImportLogin:
                                if (db?.SelectCommand != null)
                                {
                                    await db.SelectCommand.ExecuteAsync().ConfigureAwait(false);
                                }

                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
                when (_newProjectCompletion is { Task.IsCompleted: false })
            {
                _newProjectCompletion.TrySetException(ex);
            }
            finally
            {
                this._newProjectCompletion?.TrySetResult(!string.IsNullOrEmpty(msg.NewDatabasePath)
                    ? this.Storage.StorageInfo
                    : null);
            }
        });
    }

    /// <summary>
    /// Navigates to a subfolder
    /// </summary>
    /// <param name="item">The menu item to use path information to get the named folder</param>
    public void NavigateToFolder(MenuItem item)
    {
        if (item is DatabaseMenuFolder folder)
        {
            this.CurrentFolder = folder;
            this.RefreshVisibleProjects();
        }
    }

    /// <summary>
    /// Navigates between subfolders (or back to home folder) in home folder
    /// </summary>
    /// <param name="folderId">Formatted folder path to navigate to</param>
    [RelayCommand]
    private Task NavigateToFolder(string folderId)
    {
        var wasFiltered = !string.IsNullOrWhiteSpace(SearchBoxText) || IsSearchBoxVisible;
        if (wasFiltered)
        {
            // Reset since folder logic doesn't properly handle resetting the filter
            SetCurrentFolderToPath(CurrentFolder!.FormattedPath);
        }

        var parent = CurrentFolder!.GetParentFolderWithPath(folderId);
        if (parent != null)
        {
            CurrentFolder = parent;
        }

        if (wasFiltered)
        {
            FilterList(SearchBoxText);
        }

        RefreshVisibleProjects();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Renames a folder
    /// </summary>
    /// <param name="folder">The folder to rename</param>
    public async Task RenameFolder(DatabaseMenuFolder folder)
    {
        TextInputMessage msg = new(StringResources.Home_FolderNameLabel, folder.Text, folderName => FolderPathUtilities.ValidateFolderName(folderName), StringResources.Home_RenameFolderTitle);
        msg.AfterHidden(async m =>
        {
            if (m.IsOkSelected && !string.IsNullOrWhiteSpace(m.TextValue) && folder.Text != m.TextValue)
            {
                var pathParts = folder.Path.ToList();
                // Only the last segment is renamed; its id and the parent segments are kept, so
                // the target path stays under the same parent.
                pathParts[^1] = pathParts[^1] with
                {
                    Name = m.TextValue!
                };
                var targetPath = DatabaseMenuFolder.GetPathFromFolderDescriptors(pathParts);
                await _projectFolderManager.RenameFolder(folder.FormattedPath, targetPath);
                // Stay in the folder that was being viewed; if it was the renamed folder, the
                // refresh falls back to home.
                await Refresh(force: true, CurrentFolder!.FormattedPath);
            }
        });
        await msg.Show();
    }

    /// <summary>
    /// Moves a folder into a new parent folder
    /// </summary>
    /// <param name="folder">The folder to move</param>
    public async Task MoveFolder(DatabaseMenuFolder folder)
    {
        this.App.TrackEvent("Moving Folder Location");
        ProjectFolderPickerMessage msg = new(folder.FormattedPath,
            this.App.Platform == ApplicationPlatform.Android ? ScreenRequestType.Modal : ScreenRequestType.File);
        msg.AfterHidden(async m =>
        {
            if (m.UpdatedFolderPath != null)
            {
                await this._projectFolderManager.MoveFolder(folder.FormattedPath, m.UpdatedFolderPath);
                await this.Refresh(force: true, CurrentFolder!.FormattedPath);
            }
        });
        await msg.Show();
    }

    /// <summary>
    /// Deletes a folder
    /// </summary>
    /// <param name="folder">The folder to delete</param>
    public async Task DeleteFolder(DatabaseMenuFolder folder)
    {
        await this._projectFolderManager.DeleteFolder(folder.FormattedPath);
        await this.Refresh(force: true, CurrentFolder!.FormattedPath);
    }

    /// <summary>
    /// Shows the view model as a screen of its own.
    /// </summary>
    public Task RequestScreenChange<T>(T viewModel) where T : ViewModelBase, IScreenViewModel
    {
        return new ScreenChangeMessage<T>(viewModel, ViewContext.None).Show();
    }
}
