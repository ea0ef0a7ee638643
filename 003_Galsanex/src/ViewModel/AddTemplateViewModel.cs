/*
 * Backs a screen where the user picks a project template and hands it back through Message.Result,
 * then hides the screen. The template can come from the built-in samples, from online templates
 * merged into those samples, from project database templates, or from an imported file. Each
 * option's PreviewSelect event, like SelectItemCommand, ends in OnItemSelected. Setting
 * SelectableTemplateOptions rebuilds VisibleTemplateOptions, which the UI binds to, and FilterText
 * then narrows it. When the screen appears, a background fetch merges online templates into a copy
 * of the samples. That copy replaces the sample list on the UI thread.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel;

public class AddTemplateViewModel : ScreenViewModel<AddTemplateMessage>
{
    private readonly IApplication _app;
    private readonly IFilePickerService _filePickerService;
    /// <summary>
    /// The list behind "create new". It is not edited in place but swapped whole on the UI thread.
    /// A reference comparison with SelectableTemplateOptions can therefore tell whether the samples
    /// are on show.
    /// </summary>
    private List<TemplateOption> _sampleTemplateOptions;

    private RelayCommand? _backCommand;

    private AsyncRelayCommand? _closeCommand;

    private RelayCommand? _createNewCommand;

    private string? _filterText;

    private AsyncRelayCommand? _importTemplateCommand;

    private bool _isTemplateSelectorVisible;

    /// <summary>
    /// Project database options, fetched on first request and then reused. Null means they are not
    /// loaded yet.
    /// </summary>
    private IList<TemplateOption>? _projectTemplateOptions;

    private RelayCommand? _sampleTemplateCommand;

    private IList<TemplateOption>? _selectableTemplateOptions;

    private AsyncRelayCommand<TemplateOption>? _selectItemCommand;

    private string? _selectionListHelpText = StringResources.Template_SelectSample;

    private ITemplateLoader _templateLoader;

    private IAppSettings _appSettings;

    /// <summary>
    /// The list that is displayed. The setters of SelectableTemplateOptions and FilterText keep it
    /// in step with the selectable list.
    /// </summary>
    public ObservableCollection<TemplateOption> VisibleTemplateOptions { get; } = [];

    /// <summary>
    /// Only filePickerService is checked for null. Each sample is subscribed to PreviewSelect, so a
    /// selection raised by the option itself also ends in OnItemSelected.
    /// </summary>
    public AddTemplateViewModel(IFilePickerService filePickerService, ILocations locations, IApplication app, ILogger logger, ITemplateLoader templateLoader, IAppSettings appSettings)
        : base(logger)
    {
        Locations = locations;
        _appSettings = appSettings;
        _filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));
        _app = app;
        _templateLoader = templateLoader;
        _sampleTemplateOptions =
        [
            new PredefinedTemplate(ReservedTemplates.GetBasicTemplate()),
            new PredefinedTemplate(TemplateLoader.GetUtilitySample()),
            new PredefinedTemplate(TemplateLoader.GetIrrigationSample()),
            new PredefinedTemplate(TemplateLoader.GetWaterUtilitiesSample()),
            new PredefinedTemplate(TemplateLoader.GetTreeSample()),
            new PredefinedTemplate(ReservedTemplates.GetVetTemplate().Item1),
            new PredefinedTemplate(ReservedTemplates.GetBasicRelationshipTemplate())
        ];

        foreach (var option in _sampleTemplateOptions)
        {
            option.PreviewSelect += OnTemplateOptionSelected;
        }
    }

    /// <summary>
    /// Back is enabled only while the selector is visible. The IsTemplateSelectorVisible setter
    /// refreshes this state.
    /// </summary>
    public RelayCommand BackCommand => _backCommand ??= new RelayCommand(GoBack, CanGoBack);

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    public RelayCommand CreateNewCommand => _createNewCommand ??= new RelayCommand(ShowCreateNew);

    /// <summary>
    /// Backed by _sampleTemplateCommand, but it opens the project database templates, not the
    /// samples.
    /// </summary>
    public RelayCommand ExistingProjectCommand => _sampleTemplateCommand ??= new RelayCommand(ShowExistingProjectSelection);

    public string? FilterText
    {
        get => _filterText;
        set
        {
            if (SetProperty(ref _filterText, value))
            {
                if (SelectableTemplateOptions != null)
                {
                    // An empty filter writes each selectable option back by index. It overwrites
                    // slots that exist and appends past the end, so the first positions follow the
                    // source order again.
                    if (string.IsNullOrEmpty(value))
                    {
                        for (int i = 0; i < SelectableTemplateOptions.Count; i++)
                        {
                            if (VisibleTemplateOptions.Count > i)
                            {
                                VisibleTemplateOptions[i] = SelectableTemplateOptions[i];
                            }
                            else
                            {
                                VisibleTemplateOptions.Add(SelectableTemplateOptions[i]);
                            }
                        }
                    }
                    else
                    {
                        foreach (var option in SelectableTemplateOptions)
                        {
                            // The match is a case-insensitive substring test. For example, the
                            // filter "tree" matches an option with the text "Tree Sample". The
                            // result is also stored on the option's IsVisible.
                            option.IsVisible = option.Text.ToLowerInvariant().Contains(value.ToLowerInvariant());

                            if (option.IsVisible)
                            {
                                // A match is appended only if it is absent, and a non-match is
                                // removed. Options that reappear therefore go to the end of the
                                // list rather than back to their source position.
                                if (!VisibleTemplateOptions.Contains(option))
                                {
                                    VisibleTemplateOptions.Add(option);
                                }
                            }
                            else
                            {
                                VisibleTemplateOptions.Remove(option);
                            }
                        }
                    }
                }
                else
                {
                    // With no selectable list there is nothing to show.
                    VisibleTemplateOptions.Clear();
                }
            }
        }
    }

    /// <summary>
    /// The search is offered only for more than four options. A null list compares as null, which
    /// is false.
    /// </summary>
    public bool HasSearchableTemplates => SelectableTemplateOptions?.Count > 4;

    public AsyncRelayCommand ImportFileCommand => _importTemplateCommand ??= new AsyncRelayCommand(Import);

    public bool IsTemplateSelectorVisible
    {
        get => _isTemplateSelectorVisible;
        set
        {
            if (SetProperty(ref _isTemplateSelectorVisible, value))
            {
                // CanGoBack reads this flag, so the command must be told to re-query its state.
                BackCommand.InvalidateCanExecute();
            }
        }
    }

    public ILocations Locations { get; }

    public IList<TemplateOption>? SelectableTemplateOptions
    {
        get => _selectableTemplateOptions;
        set
        {
            // A new list raises the change for HasSearchableTemplates and refills
            // VisibleTemplateOptions with every option, in its order.
            if (SetProperty(ref _selectableTemplateOptions, value))
            {
                OnPropertyChanged(nameof(HasSearchableTemplates));
                VisibleTemplateOptions.Clear();

                if (value != null)
                {
                    {
                        foreach (var templateOption in value)
                        {
                            VisibleTemplateOptions.Add(templateOption);
                        }
                    }
                }
            }
        }
    }

    public string? SelectionListHelpText
    {
        get => _selectionListHelpText;
        set => SetProperty(ref _selectionListHelpText, value);
    }

    public AsyncRelayCommand<TemplateOption> SelectItemCommand => _selectItemCommand ??= new AsyncRelayCommand<TemplateOption>(OnItemSelected);

    /// <summary>
    /// The importer is chosen by extension: project files are read as a database and anything else
    /// as JSON. The method checks the destination name and creates the templates folder, but writes
    /// no template file itself.
    /// </summary>
    public async static Task<ProjectTemplate> GetTemplateFromFile(FilePath filepath,
        ILocations locations,
        IApplication application)
    {
        ProjectTemplate template;

        if (FilePickerFilter.ProjectFile.MatchesExtension(filepath.Name))
        {
            template = await ImportProjectDatabaseTemplate(filepath, application).ConfigureAwait(false);
        }
        else
        {
            template = await ImportJsonTemplate(filepath).ConfigureAwait(false);
        }

        // For example, a template named "Trees" maps to "Trees.json". An empty name falls back to
        // the picked file's own name.
        var name = template.TemplateInfo.Name + ".json";

        if (string.IsNullOrEmpty(template.TemplateInfo.Name))
        {
            name = Path.GetFileName(filepath);
        }

        var nativePath = new DirectoryPath(locations.TemplatesDirectory);
        var fileDest = nativePath.CombineWithFilePath(name);

        // A file of the same name in the templates directory stops the import. Import turns this
        // into a warning.
        if (fileDest.Exists)
        {
            throw new TemplateExistsException(StringResources.Template_AlreadyExists);
        }

        fileDest.Parent.Touch();

        // The stored name drops the extension, so importing "survey.json" with an empty name
        // yields the Name "survey".
        template.TemplateInfo = template.TemplateInfo with { Name = Path.GetFileNameWithoutExtension(name) };
        return template;
    }

    /// <summary>
    /// Known template errors become warnings, and other failures are logged and shown as errors. On
    /// success the template becomes the result, and nothing is returned when there is no Message.
    /// </summary>
    public async Task Import(FilePath filepath)
    {
        try
        {
            var template = await GetTemplateFromFile(filepath,
                Locations,
                _app).ConfigureAwait(false);

            if (Message != null)
            {
                Message.Result = template;
                await Message.TryHide().ConfigureAwait(false);
            }
        }
        catch (TemplateExistsException ex)
        {
            await UserNotification.ShowWarning(StringResources.Template_NameExistsMessage,
                StringResources.Template_NameExists).ConfigureAwait(false);
        }
        catch (TemplateObsoleteException ex)
        {
            await UserNotification.ShowWarning(StringResources.Template_IsObsoleteMessage,
                StringResources.Template_IsObsolete).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await UserNotification.ShowError(ex.Message,
                StringResources.Template_FailedToImport).ConfigureAwait(false);
        }
    }

    public override async Task OnAppearing(AddTemplateMessage message)
    {
        await base.OnAppearing(message).ConfigureAwait(false);
        // The online fetch runs without being awaited, so the screen opens at once. Failures go to
        // Logger.
        AddOnlineTemplateOptions().SafeFireAndForget(Logger);
    }

    private async Task AddOnlineTemplateOptions()
    {
        try
        {
            Logger.LogDebug("Fetching online template options");
            // Null means no backend URL is set or the fetch gave nothing. In that case the samples
            // stay as they are.
            var templates = (await FetchOnlineTemplates(_appSettings, Logger).ConfigureAwait(false))?.ToList();

            if (templates == null)
            {
                Logger.LogWarning("No online templates found. Device may be offline");
                return;
            }

            // A copy is changed here, off the UI thread, as the shown list may be the samples.
            var sampleTemplates = _sampleTemplateOptions.ToList();
            foreach (var option in templates)
            {
                // Online options replace samples that have the same display text. The replaced
                // option is unsubscribed so it no longer calls back into this view model.
                var template = sampleTemplates.FirstOrDefault(t => t.Text == option.Text);

                if (template != null)
                {
                    Logger.LogDebug($"Replacing existing template {template.Text} with online version");
                    template.PreviewSelect -= OnTemplateOptionSelected;
                    sampleTemplates.Remove(template);
                }
                // This guards against adding the same option twice when the online list repeats an
                // entry.
                if (!sampleTemplates.Contains(option))
                {
                    Logger.LogDebug($"Adding online template {option.Text}");
                    option.PreviewSelect += new System.EventHandler<HandledEventArgs>(OnTemplateOptionSelected);
                    sampleTemplates.Add(option);
                }
            }
            // The merged list is ordered by NaturalSort.Compare on the display text.
            sampleTemplates.Sort((t1, t2) => NaturalSort.Compare(t1.Text, t2.Text));

            // On the UI thread the copy takes the samples' place, and the selector, if it shows
            // the samples, shows it.
            await _app.InvokeOnUIAsync(() =>
            {
                // The swap happens only if the selector is showing the old sample list, so a
                // project list on show is left untouched.
                if (SelectableTemplateOptions == _sampleTemplateOptions)
                {
                    SelectableTemplateOptions = sampleTemplates;
                }
                _sampleTemplateOptions = sampleTemplates;
            }).ConfigureAwait(false);

            Logger.LogInformation($"Found {templates.Count} template options for a total of {_sampleTemplateOptions.Count} sample templates");
        }
        catch (Exception e)
        {
            // Any failure, including a failed download, is logged and shown as a toast. The
            // samples are left unchanged.
            Logger.LogError(e, "Failed to load online templates");
            await ToastNotification.ShowWarning(StringResources.Template_OnlineNotAvailable, null, null, null);
        }
    }

    // Get the online templates from the Galsanex backend
    private async static Task<IEnumerable<TemplateOption>?> FetchOnlineTemplates(IAppSettings appSettings, ILogger logger)
    {
        // With no backend configured, null is returned and the caller treats it as offline.
        if (string.IsNullOrWhiteSpace(appSettings.GalsanexBackendUrl))
        {
            return null;
        }

        // The path is joined by plain concatenation, so the configured base URL must already end
        // with its separator.
        string address = appSettings.GalsanexBackendUrl + "Content/Templates/templates.xml";

        var onlineTemplates = await OnlineTemplateOption.GetOnlineTemplates(
            new HttpClient(),
            new Uri(address),
            logger);
        return onlineTemplates;
    }

    private bool CanGoBack()
    {
        if (IsTemplateSelectorVisible)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The screen is hidden without setting a result.
    /// </summary>
    private async Task Close()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    private void GoBack()
    {
        IsTemplateSelectorVisible = false;
    }

    // Load a template from a file that has already been picked
    private async static Task<ProjectTemplate> ImportJsonTemplate(string filepath)
    {
        // Reading and parsing run on the thread pool, so file input and output stay off the
        // caller's thread.
        var template = await Task.Run(() =>
        {
            var text = File.ReadAllText(filepath);
            var template = ProjectTemplate.Deserialize(text);

            // A file with no TemplateInfo that mentions "SeedForms" is rejected as obsolete.
            // Import shows a dedicated warning for it.
            if (template.TemplateInfo == null && text.Contains("SeedForms"))
            {
                throw new TemplateObsoleteException();
            }

            return template;
        }).ConfigureAwait(false);

        return template;
    }

    private async static Task<ProjectTemplate> ImportProjectDatabaseTemplate(string filepath, IApplication application)
    {
        // The project database is opened read-only, and the second item of the returned pair is
        // discarded.
        var (storage, _) = LocalStorageInfo.GetLocalReadonlyInfo(filepath);
        var databaseTemplate = new DatabaseTemplate(storage, application);

        return await databaseTemplate.GetTemplate().ConfigureAwait(false);
    }

    private async Task Import()
    {
        // The picker allows template files and project files. A cancelled pick or a missing file
        // does nothing.
        var file = await _filePickerService.PickFile(StringResources.Template_SelectTemplate,
            GalsanexFilePickerFilters.TemplateFile,
            FilePickerFilter.ProjectFile);

        if (file?.Exists == true)
        {
            await Import(file).ConfigureAwait(false);
        }
    }

    private async Task OnItemSelected(TemplateOption selected)
    {
        if (Message != null)
        {
            // The option supplies its template asynchronously. Hide is awaited only after the
            // result is set.
            Message.Result = await selected.GetTemplate();
            await Message.Hide().ConfigureAwait(false);
        }
    }

    private void OnTemplateOptionSelected(object? sender, HandledEventArgs e)
    {
        // Marking the event handled and queuing OnItemSelected lets the option's raiser run the
        // selection. The sender must be a TemplateOption.
        e.Handled = true;
        e.AddHandlingTask(() => OnItemSelected((TemplateOption)sender!));
    }

    private void ShowCreateNew()
    {
        // The current sample list is shown, including online entries if the merge has already
        // finished.
        SelectableTemplateOptions = _sampleTemplateOptions;
        IsTemplateSelectorVisible = true;
        SelectionListHelpText = StringResources.Template_PickSampleBase;
    }

    /// <summary>
    /// Declared async void, so exceptions here are not returned to the command. The help text
    /// changes before any loading starts.
    /// </summary>
    private async void ShowExistingProjectSelection()
    {
        SelectionListHelpText = StringResources.Template_PickProjectBase;
        // Only try to fetch the projects if needed
        if (_projectTemplateOptions == null)
        {
            _projectTemplateOptions = await _templateLoader.GetProjectDatabaseTemplateOptions();
            // Handlers are attached only on the first load, so reopening this list never
            // subscribes an option twice.
            foreach (var option in _projectTemplateOptions)
            {
                option.PreviewSelect += OnTemplateOptionSelected;
            }
        }
        SelectableTemplateOptions = _projectTemplateOptions;
        IsTemplateSelectorVisible = true;
    }
}
