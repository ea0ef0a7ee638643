using System.IO;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Exceptions;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Services;

/// <summary>
/// Import service for handling project import workflows, including single-file imports from a file system dialog
/// window
/// and silent imports initiated through OS file handlers (for example, double-clicking a project from an email
/// client).
/// </summary>
/// <remarks>
/// For more information regarding the difference between these methods, see the 'SilentImportProjectFromFile' method
/// documentation.
/// </remarks>
public sealed class ProjectImportService : IProjectImportService
{
    /// <summary>
    /// The application instance used for performing application-level operations such as tracking events and
    /// running background tasks.
    /// </summary>
    private readonly IApplication _application;

    /// <summary>
    /// The locations interface through which information about known file system locations may be retrieved.
    /// </summary>
    private readonly ILocations _locations;
    /// <summary>
    /// Logger used for diagnostic and error output.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Provides access to view model instances and related view locator functionality.
    /// </summary>
    /// <remarks>Use this locator to obtain view models required for presenting and managing application views at
    /// runtime. The locator supports retrieval of strongly-typed view models, facilitating MVVM (Model-View-ViewModel)
    /// and similar UI architectures.</remarks>
    private readonly IViewModelLocator _viewModelLocator;
    /// <summary>
    /// Provides navigation capabilities for the current view, enabling programmatic transitions between screens or
    /// pages within the application.
    /// </summary>
    /// <remarks>Use this interface to implement navigation logic in a user interface, such as moving to a new view,
    /// going back to the previous view, or handling navigation events. The availability of navigation features may
    /// depend on the application structure and the underlying navigation framework.</remarks>
    private readonly IViewNavigation _viewNavigation;
    /// <summary>
    /// The view model that represents the application's home screen.
    /// </summary>
    /// <remarks>Resolved lazily through the view model locator on first use.</remarks>
    private HomeScreenViewModel _homeScreenViewModel;
    /// <summary>
    /// Manages templates used for creating and editing projects in the application.
    /// </summary>
    /// <remarks>Resolved lazily through the view model locator on first use.</remarks>
    private TemplateManagerViewModel _templateManagerViewModel;

    /// <summary>
    /// The registry used to store and retrieve project metadata for the active environment.
    /// </summary>
    /// <remarks>This field is resolved lazily from the IoC container the first time it is needed.</remarks>
    private IProjectRegistry? _projectRegistry;

    private Galsanex.Subscription.IAccountManager? _accountManager;
    /// <summary>
    /// Initializes a new instance of the ProjectImportService class, enabling project import operations and navigation
    /// within the application.
    /// </summary>
    /// <param name="viewModelLocator">The view model locator used to resolve and locate view models for projects and related views.</param>
    /// <param name="viewNavigation">The view navigation service used to navigate between application views during project import operations.</param>
    /// <param name="application">The application instance representing the current application context and providing access to application-level services.</param>
    public ProjectImportService(IViewModelLocator viewModelLocator,
        IViewNavigation viewNavigation,
        IApplication application,
        Model.ILocations locations, ILogger logger
        )
    {
        _viewModelLocator = viewModelLocator ?? throw new ArgumentNullException(nameof(viewModelLocator));
        _viewNavigation = viewNavigation ?? throw new ArgumentNullException(nameof(viewNavigation));
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _locations = locations ?? throw new ArgumentNullException(nameof(locations));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private HomeScreenViewModel HomeScreenViewModel =>
        _homeScreenViewModel ??= _viewModelLocator.GetViewModel<HomeScreenViewModel>(ViewContext.Application, false, null);

    private TemplateManagerViewModel TemplateManagerViewModel =>
        _templateManagerViewModel ??= _viewModelLocator.GetViewModel<TemplateManagerViewModel>(ViewContext.Application, false, null);

    /// <inheritdoc/>
    public IProjectContext? ActiveProject
    {
        get
        {
            // The most recent WorkspaceHostMessage on the navigation stack is treated as the open
            // project. If the stack has none, there is no active project.
            var projectHost = _viewNavigation?.Stack.OfType<WorkspaceHostMessage>().Reverse().FirstOrDefault();
            return projectHost == null ? null : new ProjectContext(_viewNavigation, projectHost);
        }
    }


    /// <summary>
    /// Imports a project from the specified file path after navigating to the home screen, and launches it when it
    /// is a project file.
    /// </summary>
    /// <param name="filePath">The path to the file to import.</param>
    /// <returns>A task that represents the asynchronous import operation.</returns>
    public async Task<LocalStorageInfo?> ImportProjectFromFile(FilePath filePath)
    {
        // The import starts only from the home screen. If navigation home is refused, the import
        // is abandoned and null is returned.
        var didNavigateToRoot = await _viewNavigation.NavigateHome().ConfigureAwait(false);

        if (!didNavigateToRoot)
        {
            return null;
        }
        // Project files are imported into the folder currently shown on the home screen and then
        // launched. Any other file type is passed to the home screen's own importer.
        if (FilePickerFilter.ProjectFile.MatchesExtension(filePath.Name))
        {
            var project = await ImportProjectFile(filePath, projectFolderPath: HomeScreenViewModel.CurrentFolder.FormattedPath).ConfigureAwait(false);
            if (project != null)
            {
                // The list is refreshed before launching so that the newly registered project can
                // be found.
                await HomeScreenViewModel.Refresh(true).ConfigureAwait(false);

                await HomeScreenViewModel.LaunchProject(project).ConfigureAwait(false);
            }
            return project;
        }

        return await HomeScreenViewModel.ImportNewProject(filePath).ConfigureAwait(false);
    }

    /// <summary>
    /// Silently imports a project from the specified file path without triggering any user interface notifications or
    /// prompts.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Unlike <see cref="ImportProjectFromFile"/> (used for onboarding via the file-picker UI), this method shows no
    /// progress or success messages (e.g. when the app is launched via an OS file handler such as a double-click or URL launch).
    /// It copies or converts the selected file into the current user's projects database folder, registers the project, and returns.
    /// It deliberately does NOT navigate to the project screen.
    /// </para>
    /// <para>
    /// If the source database does not have a complete operations queue, the queue is recreated during the copy.
    /// </para>
    /// </remarks>
    /// <param name="filePath">The path to the project file to import.</param>
    /// <returns>
    /// A task that completes when the import is done.
    /// </returns>
    public Task<LocalStorageInfo?> SilentImportProjectFromFile(FilePath filePath, string? projectFolderPath = null)
    {
        return ImportProjectFile(filePath, true, projectFolderPath: projectFolderPath);
    }

    /// <summary>
    /// Imports a template from the specified file path using the service's underlying import context.
    /// </summary>
    /// <param name="filePath">The path to the template file to import.</param>
    /// <returns>A task that represents the asynchronous import operation.</returns>
    public async Task<TemplateDescriptor?> ImportTemplateFromFile(FilePath filePath)
    {
        // Templates are imported from the template root. If that navigation fails, the import is
        // abandoned and null is returned.
        var didNavigateToRoot = await _viewNavigation.GoToTemplatesRoot().ConfigureAwait(false);

        if (!didNavigateToRoot)
        {
            return null;
        }

        return await TemplateManagerViewModel.ImportNewTemplate(filePath).ConfigureAwait(false);
    }

    /// <summary>
    /// Imports a project to the cloud using the specified local storage information and old tenant ID, updating the
    /// project for compatibility with the cloud workspace.
    /// </summary>
    /// <param name="info">The local storage information containing the details of the project to be imported.</param>
    /// <param name="oldTenantId">The identifier of the tenant from which the project is being migrated. If not specified, an empty string is
    /// used.</param>
    /// <returns>A task that represents the asynchronous import operation. The task result contains the updated LocalStorageInfo
    /// for the imported project.</returns>
    public async Task<LocalStorageInfo?> ImportProjectToCloud(LocalStorageInfo info, string oldTenantId = "")
    {
        _logger.LogInformation($"Beginning import of cloud project {info.ProjectId}");
        var createProjectMessage = await ProgressMessage.ShowAsync(StringResources.ProjectImport_CreatingProjectOnline).ConfigureAwait(false);

        // An empty oldTenantId is still sent with the tracking event, as an empty value.
        _application.TrackEvent("import-to-cloud", new Dictionary<string, string> { { "tenantID", oldTenantId } });

        var storageManager = _application.Ioc.Get<IProjectManager>();

        try
        {
            await _application.RunOffMainThread(async () =>
            {
                await CreateProjectToCloudAndRefreshHomeScreen(false);
            });
        }
        catch (CreateCloudProjectException ex)
        {
            _logger.LogWarning(ex, "Failed to import project to cloud");
            // A Conflict means a cloud project with this ID already exists. The create is retried
            // with retry set to true, which routes it through the exists check and the new-ID or
            // cancel prompt. This retry runs on the calling thread, not through RunOffMainThread,
            // and any exception from it propagates to the caller.
            if (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                await CreateProjectToCloudAndRefreshHomeScreen(true);
            }
            else
            {
                await UserNotification.ShowError(ex.Message, StringResources.ProjectImport_CloudProjectCreationFailed);
                return null;
            }
        }
        finally
        {
            // The progress message is hidden on every path, including the Conflict retry and the
            // error return.
            await createProjectMessage.Hide().ConfigureAwait(false);
        }

        var cloudInfo = info;

        // Users are read from the active storage, which SetActiveProject has just switched to the
        // new cloud project.
        var users = await storageManager.ActiveStorage.GetUsers().ToListAsync();

        var message = new SelectProjectUserRolesMessage(cloudInfo, users);
        message.IsNewlyUploadedProject = true;


        // The success message is shown only after the role dialog completes.
        await message.ShowDialog(async _ =>
        {
            await ShowSuccessMessage();
        });

        return cloudInfo;

        async Task CreateProjectToCloudAndRefreshHomeScreen(bool retry = false)
        {
            var storageInspector = await Galsanex.ViewModel.DataStorageInspector.GetProjectDatabaseInfo(new FileInfo(info.Filepath));

            // A retry after a Conflict always goes through recreation. This gives the user the
            // chance to pick a new project ID in place of the one that already exists in the
            // cloud.
            if (storageInspector.OperationsTableIsComplete != true || retry)
            {
                //The database needs to be either the older format and/or be missing its operations queue
                info = await RecreateProjectForCloudImport(storageInspector, info, storageManager, createProjectMessage);
            }

            var name = info.Name;

            var newInfo = await storageManager.CreateCloudProjectFromImportAsync(info.ProjectId, name, info.Color, info.Icon, info.FolderPath, oldTenantId);

            await HomeScreenViewModel.Refresh(true).ConfigureAwait(false);

            createProjectMessage.Status = StringResources.Project_Finalizing;

            await storageManager.SetActiveProject(newInfo);
            // Reassigns the captured info so that the caller's cloudInfo, read after this local
            // function returns, refers to the created cloud project.
            info = newInfo;
        }
    }

    /// <summary>
    /// Recreates the specified project in preparation for importing it to the cloud. If a cloud project with the same
    /// ID already exists, the user may choose to create a new project or cancel.
    /// </summary>
    /// <param name="databaseInfo">The database information for the project, used to guide the recreation process.</param>
    /// <param name="info">The local storage information for the project that needs to be recreated.</param>
    /// <param name="storageManager">The project storage manager responsible for handling project storage operations.</param>
    /// <param name="progress">An optional progress message to report the status of the recreation process to the user.</param>
    /// <returns>A task representing the asynchronous recreation operation. The task result contains the updated local storage
    /// information for the recreated project.</returns>
    private async Task<LocalStorageInfo> RecreateProjectForCloudImport(Galsanex.ViewModel.DataStorageInspector.ProjectDatabaseInfo databaseInfo, LocalStorageInfo info, IProjectManager storageManager, ProgressMessage progress)
    {
        try
        {
            var cloudProjectManager = _application.Ioc.Get<ICloudProjectManager>();
            var existingProject = await cloudProjectManager.GetProject(info.ProjectId);

            if (existingProject != null)
            {
                _application.TrackEvent("upload-existing-cloud", null);

                var message = string.Format(StringResources.ProjectImport_CloudProjectExistsMessage, existingProject.CreatedAt.ToLocalTime().ToString("g"), existingProject.OwnerEmail);

                // The outer await waits for the warning to close. The inner await waits for the
                // chosen action itself to finish, so CreateNewProject completes, or AbortCloudPush
                // throws, before the code continues.
                await await BlockingUserNotification.ShowWarning(message, StringResources.ProjectImport_CloudProjectExists,
                    NotificationAction.ForAction(CreateNewProject, StringResources.CreateNew, true),
                    NotificationAction.ForAction(AbortCloudPush, StringResources.Cancel, true)).ConfigureAwait(false);
            }
            else
            {
                _application.TrackEvent("upload-previous-deleted", null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check if cloud project exists");
            // Rethrown so that a failed existence check, or a cancellation raised by
            // AbortCloudPush, stops the push before any file is moved.
            throw;
        }

        _logger.LogInformation("Operations queue needs to be re-created to push to cloud");

        await RecreateProjectWithFullOperationsQueue(databaseInfo, info, storageManager, progress);

        return info;

        async Task CreateNewProject()
        {
            _logger.LogInformation("Updating cloud project ID " + info.ProjectId);

            var oldInfo = info;

            // Imports the same file again under a new ID. This replaces the captured info, and the
            // outer method returns the replacement.
            info = await ImportProjectFile(new FilePath(info.Filepath), projectId: FirebaseIDGenerator.GenerateID());

            //Clean up old project
            await storageManager.DeleteProject(oldInfo, false);
        }

        async Task AbortCloudPush()
        {
            _logger.LogWarning("Aborting cloud project push");

            await progress.TryHide();

            // Thrown from inside the notification action so that it travels up through
            // RecreateProjectForCloudImport and cancels the whole cloud import.
            throw new OperationCanceledException("Push to cloud aborted");
        }
    }

    private async Task RecreateProjectWithFullOperationsQueue(Galsanex.ViewModel.DataStorageInspector.ProjectDatabaseInfo databaseInfo, LocalStorageInfo info, IProjectManager storageManager, ProgressMessage progress)
    {
        // Derives the backup path by replacing the file name inside the full path, so for
        // "C:/p/abc/site.db" the backup becomes "C:/p/abc/site-backup.db". Every occurrence of the
        // name in the path is replaced, including a directory segment that happens to contain the
        // same text.
        var name = Path.GetFileNameWithoutExtension(info.Filepath);
        var dbBackupPath = info.Filepath.Replace(name, name + "-backup");

        // The project has to be closed before its file is moved. The active project and background
        // projects are closed through different calls, so the current active project ID decides
        // which one applies.
        if (storageManager.ActiveStorage?.StorageInfo?.ProjectId == info.ProjectId)
        {

            await storageManager.CloseActiveProject(true);
        }
        else
        {
            await storageManager.CloseBackgroundProject(info);
        }
        

        // The original database is moved aside rather than copied. The recreated database is then
        // written back to the original path, so info.Filepath keeps pointing at the rebuilt file.
        File.Move(info.Filepath, dbBackupPath);

        if (_accountManager == null)
        {
            _accountManager = _application.Ioc.Get<Galsanex.Subscription.IAccountManager>();
        }

        var account = await _accountManager.RefreshActiveUserAccount();

        // Recreating the queue for a cloud push requires an authenticated account. Unlike a local
        // import, there is no fallback to the local user here.
        var user = account ?? throw new InvalidOperationException("Need to have a user for this to work");

        // The queue is rebuilt with the current account as Administrator, so the recreated
        // operations are attributed to that user.
        var projectUser = new AuthenticatedProjectUser(user, Galsanex.Storage.Role.Admin);

        await RecreateOperationsTableAndNotifyProgress(progress, databaseInfo, dbBackupPath, info.Filepath, projectUser).ConfigureAwait(false);
    }

    /// <summary>
    /// Imports a project from the specified file path into the current user's project databases folder and
    /// registers it.
    /// </summary>
    /// <param name="filePath">The path to the project file to import. Must be a valid, accessible file location.</param>
    /// <returns>A task that represents the asynchronous import operation.</returns>
    private async Task<LocalStorageInfo> ImportProjectFile(FilePath filePath, bool silent = false, string projectId = null, string projectFolderPath = null, CancellationToken? token = null)
    {
        if (_accountManager == null)
        {
            _accountManager = _application.Ioc.Get<Galsanex.Subscription.IAccountManager>();
        }
        var activeUser = await _accountManager.RefreshActiveUserAccount();
        var selectedAssignment = activeUser?.LicenseAssignments?.FirstOrDefault(x => x.IsSelected);
        // A user who is not signed in imports as the local user. A signed-in user becomes
        // Administrator of the imported project.
        var projectUser = activeUser == null ? Galsanex.Storage.Model.ProjectUser.LocalUser as Galsanex.Storage.IProjectUser : new AuthenticatedProjectUser(activeUser, Galsanex.Storage.Role.Admin);

        // A null or empty ID gets a freshly generated one. CreateNewProject passes an explicit ID
        // so that the re-import does not collide with the existing cloud project.
        if (string.IsNullOrEmpty(projectId))
        {
            projectId = DorneBex.DataSync.FirebaseIDGenerator.GenerateID();
        }

        var projectDatabasePath = await _locations.GetCurrentUserProjectDatabasesDirectory(_accountManager);

        var projectFolder = Path.Combine(projectDatabasePath, projectId);

        // The destination keeps the source file name but sits in a folder named after the project
        // ID.
        var srcFileInProjectFolder = filePath.WithParent(new DirectoryPath(projectFolder));

        // An earlier file with the same name is moved aside with a timestamp suffix such as
        // "site20240101_120000" rather than overwritten.
        if (srcFileInProjectFolder.Exists)
        {
            _logger.LogWarning("Project import path already existed: " + srcFileInProjectFolder);
            await srcFileInProjectFolder.MoveToAsync(srcFileInProjectFolder.Parent, $"{srcFileInProjectFolder.NameWithoutExtension}{DateTime.Now:yyyyMMdd_HHmmss}");
        }

        Directory.CreateDirectory(projectFolder);

        // A linked source is used so that both the caller's token and the progress message's
        // cancel button can stop the import.
        var tokenSource = token == null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(token.Value);

        ProgressMessage? msg = null;
        if (!silent)
        {
            msg = await ProgressMessage.ShowAsync(string.Format(StringResources.ProjectImport_Importing, filePath.NameWithoutExtension), cancellationTokenSource: tokenSource).ConfigureAwait(false);
        }

        try
        {
            var databaseInfo = await Galsanex.ViewModel.DataStorageInspector.GetProjectDatabaseInfo(new FileInfo(filePath));

            if (_projectRegistry == null)
            {
                _projectRegistry = _application.Ioc.Get<IProjectRegistry>();
            }

            // The project name comes from the destination file name. Color and icon are taken from
            // the old database info first, then from the template info, and stay null if neither
            // has them.
            var cloudInfo = new LocalStorageInfo(
                Path.GetFileNameWithoutExtension(srcFileInProjectFolder),
                selectedAssignment?.SubscriptionId ?? LocalStorageInfo.UnlicensedSubscriptionId,
                projectId,
                true,
                srcFileInProjectFolder,
                projectUser.Id,
                databaseInfo.OldDatabaseInfo?.Color ?? databaseInfo.TemplateInfo?.Color,
                databaseInfo.OldDatabaseInfo?.Icon ?? databaseInfo.TemplateInfo?.Icon,
                projectFolderPath
            );
            cloudInfo.StorageType = databaseInfo.DatabaseType;

            // Legacy formats (V1 queue layout) are converted record by record. V2 files are copied
            // as-is when their operations queue is complete, and rebuilt otherwise. Sqlite2 is rejected.
            if (databaseInfo.DatabaseType is StorageType.SqliteLegacy or StorageType.V1)
            {
                await ConvertDataStorageToGalsanexProject(filePath, cloudInfo, projectUser, msg, tokenSource.Token);
            }
            else if (databaseInfo.DatabaseType == StorageType.Sqlite2)
            {
                throw new NotSupportedException("The project is not supported");
            }
            else if (databaseInfo.DatabaseType == StorageType.V2)
            {
                _logger.LogInformation($"Copying database file {filePath.Name}");

                if (databaseInfo.OperationsTableIsComplete == true)
                {
                    await filePath.CopyToAsync(srcFileInProjectFolder).ConfigureAwait(false);
                }
                else
                {
                    await RecreateOperationsTableAndNotifyProgress(msg, databaseInfo, filePath, srcFileInProjectFolder, projectUser, tokenSource.Token).ConfigureAwait(false);
                }
            }


            if (_projectRegistry == null)
            {
                _projectRegistry = _application.Ioc.Get<IProjectRegistry>();
            }

            // The storage is opened so that the registry receives the StorageInfo as the opened
            // database reports it. The using declaration closes it when the method exits.
            using var dataStorage = new Galsanex.Storage.DataStorage(_logger.ToDebugLogger());

            await dataStorage.Open(cloudInfo, projectUser).ConfigureAwait(false);

            await _projectRegistry.AddOrReplaceStorageInfo(dataStorage.StorageInfo, true);

            if (!silent)
            {
                await ToastNotification.ShowSuccess(string.Format(StringResources.ProjectImport_ImportedSuccessfully, filePath.NameWithoutExtension));
            }
            return cloudInfo;
        }
        catch (OperationCanceledException)
        {
            // On cancellation only the copied file is removed and the project folder is kept.
            // Other failures remove the whole folder.
            srcFileInProjectFolder.TryDelete();

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to import project {filePath.Name}");

            try
            {
                // Deletes the entire ID-named folder. Because the folder name is the project ID,
                // it holds only this import's files unless the ID was passed in and already in
                // use.
                Directory.Delete(projectFolder, true);
            }
            catch (Exception cleanupEx)
            {
                _logger.LogWarning(cleanupEx, $"Failed to clean up import folder {projectFolder} after a failed import");
            }

            // Cleanup failures are logged but never replace the original exception.
            throw;
        }
        finally
        {
            if (msg != null)
            {
                await msg.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Converts a data storage project to a Galsanex project format and imports it into the Galsanex workspace associated
    /// with the specified storage information.
    /// </summary>
    /// <param name="filePath">The file path to the data storage project that will be converted.</param>
    /// <param name="storageInfo">An object containing information about the target Galsanex project storage location and identification.</param>
    /// <param name="projectUser">The user performing the storage operation, used for authorization and project association.</param>
    /// <param name="msg">An optional progress message to receive update messages during the conversion and to observe for cancellation.</param>
    /// <param name="token">A cancellation token to observe while waiting for the task to complete. If cancellation is requested, the
    /// operation will be stopped and an exception will be thrown.</param>
    /// <returns>A task that represents the asynchronous import operation. The task completes when the project has been
    /// successfully converted and imported.</returns>
    private async Task ConvertDataStorageToGalsanexProject(FilePath filePath, LocalStorageInfo storageInfo, Galsanex.Storage.IProjectUser projectUser, ProgressMessage? msg, CancellationToken token)
    {
        _logger.LogInformation($"Converting data storage to galsanex project");
        var importer = new Galsanex.Data.Import.ImportOrchestrator(new DataObjectImporterFactory(), new MicrosoftLoggerAdapter(_logger));
        // The provider builds its transforms from the spatial reference directory.
        using var importProvider = await Galsanex.Data.Import.DataStorageImportableSourceProvider.Create(filePath, new MicrosoftLoggerAdapter(_logger), _application.Ioc.Get<GARRINIX.CoordinateSystems.ISpatialReferenceDirectory>());

        // _accountManager has already been resolved by ImportProjectFile, which is the only
        // caller, so the null-forgiving operator holds here.
        using var destination = new Galsanex.Model.ProjectStorage(_application, _accountManager!, _logger);
        await destination.Create(storageInfo, projectUser);

        var operation = await importer.CreateOperation(importProvider, destination, new(Galsanex.Data.Import.ImportMode.Create)
        {
            ProgressNotifier = msg,
            CancellationToken = token,
            Interceptor = new ProjectImportInterceptor(destination.App)
        });
        var result = await operation.Complete();

        // A non-empty result carries warnings from a conversion that otherwise completed. It is
        // shown as a toast rather than treated as a failure.
        if (!string.IsNullOrEmpty(result))
        {
            await ToastNotification.ShowWarning(result);
        }

        destination.Close();
    }

    /// <summary>
    /// Recreates the operations table in the specified project database and reports progress of the operation.
    /// </summary>
    /// <param name="progressMessage">An optional progress message that will be updated to indicate progress during the operations table recreation.</param>
    /// <param name="sourceDBInfo">The information about the source database whose operations table needs to be recreated.</param>
    /// <param name="sourceDbPath">The path to the source database file.</param>
    /// <param name="destinationDBPath">The path where the modified database will be saved.</param>
    /// <param name="projectUser">The user performing the operation.</param>
    /// <param name="token">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task that represents the asynchronous operations table recreation.</returns>
    private async Task RecreateOperationsTableAndNotifyProgress(ProgressMessage? progressMessage,
        Galsanex.ViewModel.DataStorageInspector.ProjectDatabaseInfo sourceDBInfo,
        string sourceDbPath,
        string destinationDBPath,
        Galsanex.Storage.IProjectUser projectUser,
        CancellationToken token = default)
    {
        // Reports progress for each table copied. Progress is the ratio Completed/Total, so 250 of
        // 1000 rows shows as 25%.
        Action<DatabaseCopyProgressInformation>? updateProgress = progressInfo =>
        {
            progressMessage?.UpdateStatus($"Copying {progressInfo.TableName}s table");
            progressMessage?.UpdateProgress(Mvvm.Core.Progress.FromRatio(progressInfo.Completed, progressInfo.Total));
        };

        // Desktop copies 10000 rows per batch. Other platforms use 1000 to keep memory use lower.
        int batchSize = _application.Platform == Mvvm.Core.ApplicationPlatform.Desktop ? 10000 : 1000;
        // When the source has no template info, a fallback is built from the source file name with
        // 0 as its second argument.
        var databaseCopyInformation = new DatabaseCopyInformation(sourceDbPath, destinationDBPath, sourceDBInfo.TemplateInfo ?? new(Path.GetFileNameWithoutExtension(sourceDbPath), 0, null), projectUser);

        // The copy runs on the thread pool so that the database work does not block the calling
        // context. The token cancels it both before it starts and during the copy.
        await Task.Run(async () => { await DbCopyService.CopyDBAndRecreateTheOperationsQueue(databaseCopyInformation, batchSize, _logger.ToDebugLogger(), token, updateProgress); }, token);
    }

    private async Task ShowSuccessMessage() => await UserNotification.ShowSuccess(StringResources.ProjectImport_CloudProjectCreatedMessage, StringResources.ProjectImport_CloudProjectCreated, NotificationAction.NoOp(StringResources.OK));

    /// <summary>
    /// Implements project context operations used by the import service to start imports in the open project.
    /// </summary>
    private sealed class ProjectContext : IProjectContext
    {
        private readonly WorkspaceHostMessage _projectHost;
        private readonly IViewNavigation _viewNavigation;

        /// <summary>
        /// Initializes a new instance of the ProjectContext class for the specified view navigation and project host.
        /// </summary>
        /// <param name="viewNavigation">The view navigation service used to coordinate navigation between views.</param>
        /// <param name="projectHost">The host message containing project details to initialize the context.</param>
        public ProjectContext(IViewNavigation? viewNavigation, WorkspaceHostMessage projectHost)
        {
            _viewNavigation = viewNavigation;
            _projectHost = projectHost;
        }


        public async Task StartImport(FilePath filePath)
        {
            // First, navigate back to the root of the workspace stack
            var projectHostViewModel = _projectHost.ViewModel;

            if (projectHostViewModel is null)
                return;
            // Counts how many screens sit above the nearest workspace host, so that going back
            // that many times returns to it.
            var workspaceHostCount = _viewNavigation.Stack.Reverse().TakeWhile(m => m is not WorkspaceHostMessage).Count();

            // If the count equals the whole stack, there is no workspace host on the stack to
            // return to.
            if (workspaceHostCount == _viewNavigation.Stack.Count)
                return;

            for (var back = 0; back < workspaceHostCount; back++)
            {
                var didGoBack = await _viewNavigation.GoBack().ConfigureAwait(false);
                // Stops if any back step is refused, leaving navigation partway back.
                if (!didGoBack)
                    return;
            }
            // After going back, the current screen is checked again, since the host may have
            // changed or lost its view model.
            if (_viewNavigation.CurrentScreen is not WorkspaceHostMessage wsHost || wsHost.ViewModel is null)
                return;

            await wsHost.ViewModel.Import(filePath);
        }

    }
}
