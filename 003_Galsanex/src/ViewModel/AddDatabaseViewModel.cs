/*
 * Backs the add-database screen, where the user either starts a new project or picks a file to
 * import. ImportDatabase sorts the picked file. Project files go straight to IProjectImportService
 * and need no access check. Other record files need Premium access, become _importSource and
 * continue through CreateProject. CreateProject puts a NewDatabaseSetupMessage on the owning
 * message as ContinuationResult, hides this screen and then shows the setup screen. When an import
 * source is set, ShowImport turns false and Title changes to an "Import <name>" label built by
 * GetImportMessage.
 */
using CommunityToolkit.Mvvm.Input;

using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

using Microsoft.Extensions.Logging;

using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class AddDatabaseViewModel : ScreenViewModel<AddDatabaseMessage>
{
    private readonly IApplication _application;
    private readonly IFilePickerService _fileService;
    private readonly IProjectImportService _projectImportService;
    private readonly IUserAccessService _userAccessService;
    private AsyncRelayCommand? _closeCommand;
    private AsyncRelayCommand? _createProjectCommand;
    private AsyncRelayCommand? _importDatabaseCommand;

    private FilePath? _importSource;
    private bool _showImport;

    /// <summary>
    /// True means add-project mode, false means import mode. Title is derived from this flag, so
    /// its change notice is raised on every set, even when the value is unchanged.
    /// </summary>
    public bool ShowImport
    {
        get => _showImport;
        set
        {
            SetProperty(ref _showImport, value);
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// When ShowImport is false, the title shows the shortened import file name; otherwise it shows
    /// the add-project text.
    /// </summary>
    public string Title
    {
        get
        {
            if (!ShowImport) return GetImportMessage();

            return StringResources.AddProject;
        }
    }

    public AddDatabaseViewModel(
        IApplication application,
        IDataStorage storage,
        IFilePickerService fileService,
        IProjectImportService projectImportService,
        IUserAccessService userAccessService,
        ILogger logger)
        : base(logger)
    {
        _application = application;
        // Only the file picker is null-checked; the other services are stored as given.
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _projectImportService = projectImportService;
        _userAccessService = userAccessService;

        Storage = storage;

        // The screen starts in add-project mode; OnAppearing or a picked record file switches it
        // to import mode.
        ShowImport = true;
    }

    /// <summary>
    /// Each command is created on first access and reused for the life of the view model.
    /// </summary>
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public AsyncRelayCommand CreateProjectCommand =>
        _createProjectCommand ??= new AsyncRelayCommand(CreateProject);

    public AsyncRelayCommand ImportDatabaseCommand =>
        _importDatabaseCommand ??= new AsyncRelayCommand(ImportDatabase);

    public IDataStorage Storage { get; }

    private Task Close() => Message.TryHide();

    public override async Task OnAppearing(AddDatabaseMessage message)
    {
        // An import source on the message switches the screen to import mode. Without one, any
        // earlier _importSource and mode are left as they are.
        if (message.ImportSource != null)
        {
            _importSource = message.ImportSource;

            ShowImport = false;
        }

        await base.OnAppearing(message).ConfigureAwait(false);
    }

    private async Task CreateProject()
    {
        // The new project takes its name from the import file without its extension and its folder
        // from the message. CreateEmpty is true exactly when an import source exists.
        var msg = new NewDatabaseSetupMessage(_importSource?.NameWithoutExtension, Message.FolderPath)
        {
            CreateEmpty = _importSource != null,
            ImportSource = _importSource,
        };

        // Both values are set on the message before Hide, so they are already in place when this
        // screen closes.
        Message.ContinuationResult = msg;
        Message.Result = NewDatabaseResult.NewLocalDatabase;

        await Message.Hide().ConfigureAwait(false);

        // The setup screen is shown only after this screen's Hide has completed.
        await msg.Show().ConfigureAwait(false);
    }

    private async Task ImportDatabase()
    {
        var filePath = await _fileService.PickFile(
            "Import",
            FilePickerFilter.ProjectFile,
            FilePickerFilter.KeyholeMarkup,
            FilePickerFilter.Shp,
            FilePickerFilter.Csv,
            FilePickerFilter.GeoPackage,
            FilePickerFilter.Dxf,
            FilePickerFilter.GeoJson);

        // A null result means nothing was picked, and the method stops without a notice.
        if (filePath is null)
            return;

        // Outside Windows, a picked .shp file is rejected with an error before any other check.
        if (_application.Platform != ApplicationPlatform.Windows
            && filePath.HasExtension("shp"))
        {
            await UserNotification.ShowError(StringResources.LooseShapefileMessage, null);
            return;
        }

        // Project files are imported directly and skip the Premium check below.
        if (FilePickerFilter.ProjectFile.MatchesExtension((string)filePath))
        {
            await ImportDbFile(filePath);
            return;
        }

        // Any access level ordered below Premium gets an upgrade notice and stops here.
        if (_userAccessService.UserAccessLevel < UserAccessLevel.Premium)
        {
            await _userAccessService.ShowUserAccessNotification(
                _userAccessService.UserAccessLevel, 
                UserAccessLevel.Premium, 
                StringResources.Import_FromHomeScreen);
            return;
        }

        // Record files become the import source and flow into CreateProject in import mode. Any
        // other extension falls through to the not-supported error.
        if (FilePickerFilter.Record.MatchesExtension((string)filePath))
        {
            _importSource = filePath;
            ShowImport = false;

            await CreateProject();

            return;
        }

        await UserNotification.ShowError(StringResources.ImportFileNotSupported, null);
    }

    private async Task ImportDbFile(FilePath filePath)
    {
        try
        {
            // The screen is hidden before the import starts, so any failure notice appears after
            // it has closed; the catch blocks call TryHide again.
            await Message.TryHide().ConfigureAwait(false);

            await _projectImportService.ImportProjectFromFile(filePath).ConfigureAwait(false);
        }
        catch (ProjectExistsException ex)
        {
            // A duplicate project is logged and shown as a warning, not an error. This catch must
            // stay above the general one, or it would never be reached.
            Logger.LogWarning(ex, "Adding project would result in duplicate");

            await UserNotification.ShowWarning(
                StringResources.AddProject_FileAlreadyExists,
                StringResources.AddProject_AlreadyExistsTitle);

            await Message.TryHide().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any other failure is logged as an error and reported with a generic failure message.
            Logger.LogError(ex, "The project import was not successful");

            await UserNotification.ShowError(
                StringResources.AddProject_ImportFailed,
                StringResources.Oops);

            await Message.TryHide().ConfigureAwait(false);
        }
    }

    private string GetImportMessage()
    {
        // Names longer than max are cut. For example, a 25-character name becomes its first 20
        // characters plus "...", 23 characters in all.
        var max = 20;
        var importName = "";

        if (!string.IsNullOrWhiteSpace(_importSource?.Name))
        {
            importName = _importSource.Name.Length <= max
                ? _importSource.Name
                : _importSource.Name[..max] + "...";
        }

        return StringResources.Import + " " + importName;
    }
}
