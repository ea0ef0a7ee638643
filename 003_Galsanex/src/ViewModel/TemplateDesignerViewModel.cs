/*
 * A screen view model for editing the tree of record types in a project template or database
 * design, shown as the flat, depth-ordered list AllRecordTypes with at most one selected item.
 * OnAppeared loads the design for the incoming message, subscribes to template data changes and
 * loads the hierarchy tab; OnDisappeared removes those subscriptions, and a reshow with a template
 * already loaded re-subscribes without loading again. Outdent, move up and move down give the
 * selected item a new parent and then recompute which tree buttons are visible. Unsaved changes
 * come from a flag raised by non record type data changes or from comparing the serialized
 * template with a stored snapshot, and back navigation offers save, discard or cancel when there
 * are any. Saving closes a database edit, writes a template file, or exports the storage as a new
 * named template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.ViewModel.RecordTypeDesign;
using APP = Galsanex.Properties.StringResources;

namespace Galsanex.ViewModel;

public partial class TemplateDesignerViewModel : ScreenViewModel<TemplateDesignerMessage>, IRecordTypeTreeEditor, ITabItem
{
    readonly IAnalytics _analytics;
    readonly IUserAccessService _userAccessService;
    /// <summary>
    /// Second tab of the screen, created in the constructor and listed in TabViewModels; it is
    /// loaded after this view model's own Load and disposed along with it.
    /// </summary>
    readonly ProjectHierarchyViewModel _projectHierarchyTab;

    AsyncRelayCommand? _addCommand;
    ObservableCollection<RecordTypeTreeItemViewModel>? _allRecordTypes;
    /// <summary>
    /// While set, record type delete notifications from the template manager skip the tree refresh
    /// in OnTemplateDataChanged.
    /// </summary>
    bool _deleteInProgress;
    /// <summary>
    /// Set by TryBeginDeleteRequest, so another delete request is refused while one is starting.
    /// </summary>
    bool _deleteRequestInFlight;
    /// <summary>
    /// A confirmation that is still showing blocks new delete requests until it is dismissed;
    /// OnAppeared clears it.
    /// </summary>
    UserNotification? _pendingDeleteConfirmation;
    AsyncRelayCommand? _deselectCommand;
    AsyncRelayCommand? _editCommand;
    AsyncRelayCommand? _editFieldsCommand;
    AsyncRelayCommand? _exportCommand;
    AsyncRelayCommand? _saveTemplateCommand;
    Dictionary<string, RecordTypeTreeItemViewModel>? _formDictionary;
    string? _headerText;
    AsyncRelayCommand? _importCommand;
    bool _isBusy;
    /// <summary>
    /// Indented JSON of the template as last saved; HasUnsavedChanges compares the current
    /// serialization with it.
    /// </summary>
    string? _savedTemplate;
    RecordTypeTreeItemViewModel? _selected;
    List<MenuItem> _selectedItemOptions;
    string? _subHeaderText;
    ProjectTemplate? _template;
    /// <summary>
    /// Raised by any template data change that does not involve record types; once true,
    /// HasUnsavedChanges reports true unless data storage is active.
    /// </summary>
    bool _hasUnsavedChanges;
    /// <summary>
    /// Premium preview banner, shown in OnAppeared for users below Premium and cleared by
    /// DismissUserAccessNotificationIfAvailable.
    /// </summary>
    BannerNotification? _userAccessBannerNotification;

    /// <summary>
    /// Upper bound on the names BuildAffectedRecordTypeList writes out; any further names are
    /// summarized as a count.
    /// </summary>
    internal const int MaxAffectedRecordTypeNamesToDisplay = 5;

    /// <summary>
    /// Cleared and rebuilt on the UI thread by BuildOverflowMenu each time the screen appears.
    /// </summary>
    public ObservableCollection<MenuItem> OverflowMenuItems { get; } = [];

    public TemplateDesignerViewModel(ITemplateManager templateManager, IAnalytics analytics, ILocations locations, IApplication app, IUserAccessService userAccessService, ILogger logger)
        : base(logger)
    {
        _analytics = analytics;
        _userAccessService = userAccessService;
        TemplateManager = templateManager;
        Locations = locations;

        // The four tree buttons are kept as properties so InvalidateSelectedItemOptions can switch
        // their visibility; the deselect entry has no visibility rule.
        IndentButton = new MenuItem(_ => Indent(), APP.TemplateDesigner_Group, AppIcon.indent_b);
        OutdentButton = new MenuItem(_ => Outdent(), APP.TemplateDesigner_Ungroup, AppIcon.outdent_b);
        UpButton = new MenuItem(_ => MoveUp(), APP.TemplateDesigner_MoveUp, AppIcon.Up);
        DownButton = new MenuItem(_ => MoveDown(), APP.TemplateDesigner_MoveDown, AppIcon.Down);
        MenuItem deselectButton = new(_ => Deselect(), APP.TemplateDesigner_Deselect, AppIcon.cancel_b);
        SelectedItemOptions = [OutdentButton, IndentButton, UpButton, DownButton, deselectButton];

        // The hierarchy tab uses the same template manager, locations, app, analytics and logger
        // as this screen.
        _projectHierarchyTab = new ProjectHierarchyViewModel(templateManager, locations, app, analytics, Logger);

        // This view model is itself the first tab, supplying the Text, Icon and IsBetaFeature
        // values defined below.
        TabViewModels = [this, _projectHierarchyTab];

        App = app;
    }

    /// <summary>
    /// Each command is created on first access and then reused, so the property returns the same
    /// instance every time.
    /// </summary>
    public AsyncRelayCommand AddCommand => _addCommand ??= new AsyncRelayCommand(Add);

    /// <summary>
    /// Gets or sets a value indicating whether advanced form features are allowed.
    /// </summary>
    /// <remarks>
    /// Advanced form features in the context of templates allow changing audio, attachment, camera,
    /// list, media and signature behavior. Since some forms the user may be interested in are created
    /// by a third party, there might not be a safe, predictable way to change this behavior depending
    /// on whether any preexisting data collection has already come in.
    /// 
    /// This flag exists in case we at some point want to override this at the application level
    /// and try and make it safe to edit.
    /// </remarks>
    public static bool AllowAdvancedFormFeatures { get; set; } = false;

    public IApplication App { get; }

    public ICommand DeselectCommand => _deselectCommand ??= new AsyncRelayCommand(Deselect);

    public AsyncRelayCommand EditFieldsCommand => _editFieldsCommand ??= new AsyncRelayCommand(EditSelectedFields);

    public AsyncRelayCommand EditTemplateDetailsCommand => _editCommand ??= new AsyncRelayCommand(EditDetails);

    public MenuItem IndentButton { get; }

    public MenuItem OutdentButton { get; }

    public MenuItem UpButton { get; }

    public MenuItem DownButton { get; }

    public bool HasUnsavedChanges
    {
        // Order matters: with active data storage the answer is false whatever the flag or
        // snapshot say; otherwise the flag wins, and only then is the template serialized and
        // compared.
        get
        {
            if (TemplateManager.IsDataStorageActive)
            {
                return false;
            }
            else if (_hasUnsavedChanges)
            {
                return true;
            }

            // Example: after a rename the indented JSON differs from the snapshot and the result
            // is true; with no template and no snapshot both sides are null and the result is
            // false.
            var currentTemplate = Template?.Serialize(Newtonsoft.Json.Formatting.Indented);

            return currentTemplate != _savedTemplate;
        }
    }

    public bool HasSelectedItems => Selected is not null;

    public string HeaderText
    {
        // Falls back to the localized editor title while no header has been set.
        get => _headerText ?? APP.TemplateDesigner_TemplateEditor;
        set => SetProperty(ref _headerText, value);
    }

    public AsyncRelayCommand ImportCommand => _importCommand ??= new AsyncRelayCommand(Import);

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public bool IsNew { get; private set; }

    public ILocations Locations { get; }

    /// <summary>
    /// Backed by the field _exportCommand, but the command runs Save.
    /// </summary>
    public AsyncRelayCommand SaveCommand => _exportCommand ??= new AsyncRelayCommand(Save);

    public AsyncRelayCommand SaveTemplateCommand => _saveTemplateCommand ??= new AsyncRelayCommand(ShowTemplateNamePrompt);

    public RecordTypeTreeItemViewModel? Selected
    {
        get => _selected;
        set
        {
            // The previous item is captured first so that it can be unmarked once the change is
            // accepted.
            var prior = _selected;

            // Only a real change touches the items: the old one is unmarked, the new one marked
            // and the button visibility recomputed. Setting null, as Deselect does, leaves the
            // buttons as they were.
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelectedItems));

                if (prior is not null)
                {
                    prior.IsSelected = false;
                }

                if (value is not null)
                {
                    value.IsSelected = true;

                    InvalidateSelectedItemOptions(value);
                }
            }
        }
    }

    public List<MenuItem> SelectedItemOptions
    {
        get => _selectedItemOptions;
        set { SetProperty(ref _selectedItemOptions, value); }
    }

    /// <summary>
    /// Gets a value indicating whether the overflow menu should be shown in the user interface.
    /// </summary>
    /// <seealso cref="AllowAdvancedFormFeatures"/>
    public bool ShowTemplateOverflowMenu =>
        Message?.DatabaseToEdit is not null
        || Message?.TemplateToEdit is not null
        || AllowAdvancedFormFeatures;

    /// <summary>
    /// Only a database edit offers saving its design as a template.
    /// </summary>
    public bool ShowSaveAsTemplateLink => Message?.DatabaseToEdit is not null;

    public string? SubHeaderText
    {
        get => _subHeaderText;
        set => SetProperty(ref _subHeaderText, value);
    }

    public ViewModelBase[] TabViewModels { get; }

    public ProjectTemplate? Template
    {
        get => _template;
        private set => SetProperty(ref _template, value);
    }

    public ITemplateManager TemplateManager { get; }

    public IReadOnlyDictionary<string, RecordTypeTreeItemViewModel>? RecordTypeDictionary => _formDictionary;

    public ObservableCollection<RecordTypeTreeItemViewModel>? AllRecordTypes
    {
        get => _allRecordTypes;
        set => SetProperty(ref _allRecordTypes, value);
    }

    public bool AllowMissingParents => false;

    /// <summary>
    /// The template manager doubles as the template storage that ShowTemplateNamePrompt exports
    /// from.
    /// </summary>
    public ITemplateStorage Storage => TemplateManager;

    /// <summary>
    /// Refuses a delete while one is running, while another request is starting, or while a
    /// confirmation is still open; on success it drops any old, dismissed confirmation and marks a
    /// request as starting.
    /// </summary>
    bool TryBeginDeleteRequest(RecordTypeTreeItemViewModel item)
    {
        // A confirmation that exists but has been dismissed does not block a new request.
        if (_deleteInProgress || _deleteRequestInFlight || _pendingDeleteConfirmation is { IsDismissed: false })
        {
            Logger.LogWarning("Ignoring delete of {ItemText}; a delete is already running or awaiting confirmation", item?.Text);
            return false;
        }

        _pendingDeleteConfirmation = null;
        _deleteRequestInFlight = true;
        return true;
    }

    public string? Text => APP.TemplateDesigner_RecordTypes;
    public AppIcon Icon => AppIcon.forms_general;
    public bool IsBetaFeature => false;

    /// <summary>
    /// Gets the EditTemplateDetailsMessage from the user.
    /// </summary>
    /// <remarks>
    /// This Message should be sent for either new projects or new templates.
    /// </remarks>
    /// <param name="isNewTemplate">if true, template name must be unique in data collection</param>
    /// <returns>The message, or null if it was aborted or dismissed</returns>
    public async Task<EditTemplateDetailsMessage?> ShowEditTemplateDetailsDialog(bool isNewTemplate = false)
    {
        // The second argument is the inverse of isNewTemplate; Template must already be loaded,
        // since it is passed with the null-forgiving operator.
        var dialog = new EditTemplateDetailsMessage(Template!, !isNewTemplate);

        await dialog.ShowDialog();
        // Cancelling or dismissing the dialog yields null, so callers treat null as "no change".
        bool updated = !dialog.Cancelled;

        return updated ? dialog : null;
    }

    public event EventHandler<BrowseFileEventArgs>? ImportRequested;

    public override bool CanNavigateBack()
    {
        return true;
    }

    /// <summary>
    /// The base handling runs first; if it consumed the back navigation nothing more happens.
    /// Otherwise, with unsaved changes, the navigation is held and the user chooses Save (save,
    /// then close), Don't Save (close) or Cancel (stay).
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        await base.OnNavigateBack(args).ConfigureAwait(false);

        if (args.Handled)
        {
            return;
        }

        if (HasUnsavedChanges && !TemplateManager.IsDataStorageActive)
        {
            args.Handled = true;

            await UserNotification.ShowWarning(
                APP.TemplateDesigner_WantToSaveChanges,
                APP.TemplateDesigner_UnsavedChanges,
                NotificationAction.ForAction(SaveAndClose, APP.Save),
                NotificationAction.ForAction(AbortChanges, APP.DontSave),
                NotificationAction.NoOp(APP.Cancel));
        }
    }

    public override Task OnAppearing(TemplateDesignerMessage message)
    {
        // Busy is raised before the screen appears and cleared again at the end of OnAppeared.
        IsBusy = true;
        return base.OnAppearing(message);
    }

    public override Task OnDisappeared(TemplateDesignerMessage message)
    {
        // If we have a template loaded up, we need to remove it from the Object Store
        // because it's just a template and not a Project Database.
        if (message.TemplateToEdit is not null)
        {
            // Closing the active template happens only for template edits, not for database edits.
            TemplateManager.CloseActiveTemplate();
        }

        _userAccessService.UserAccessUpdated -= OnUserAccessUpdated;

        DismissUserAccessNotificationIfAvailable();

        // Pairs with the subscription made in OnAppeared after a load or on reshow.
        TemplateManager.DataChanged -= OnTemplateDataChanged;

        return base.OnDisappeared(message);
    }

    public override async Task OnAppeared(TemplateDesignerMessage message)
    {
        IsBusy = true;

        await base.OnAppeared(message).ConfigureAwait(false);

        // A confirmation left from an earlier showing no longer blocks deletes.
        _pendingDeleteConfirmation = null;
        _userAccessService.UserAccessUpdated += OnUserAccessUpdated;

        // The null check keeps the banner to one at a time; the screen change handler subscribed
        // alongside it removes the banner when another screen is about to be shown.
        if (_userAccessService.UserAccessLevel < UserAccessLevel.Premium && _userAccessBannerNotification is null)
        {
            _userAccessBannerNotification = await BannerNotification.ShowWarning(
                APP.License_TemplateEditPreview,
                NotificationAction.NoOp("Dismiss"),
                null,
                NotificationPriority.Medium);
            ScreenChangerHub.PreviewShowScreenRequested += PreviewShowScreenRequested;
        }

        // The overflow menu depends on the current message, so its visibility is announced again
        // and the menu rebuilt on the UI thread.
        OnPropertyChanged(nameof(ShowTemplateOverflowMenu));
        await App.InvokeOnUIAsync(BuildOverflowMenu).ConfigureAwait(false);

        // When the screen is shown again with a template already loaded, the load and analytics
        // are skipped; the data change subscription that OnDisappeared removed is made again, once.
        if (message.IsReshow && Template is not null)
        {
            Logger.LogDebug("Template was already loaded previously");
            // Removing the handler before adding it leaves exactly one subscription even if one
            // was still attached.
            TemplateManager.DataChanged -= OnTemplateDataChanged;
            TemplateManager.DataChanged += OnTemplateDataChanged;
            IsBusy = false;
            return;
        }

        // A failed load of either kind leaves DataChanged unsubscribed and skips the hierarchy tab
        // and analytics.
        try
        {
            await Load(message).ConfigureAwait(false);
            // Subscribed only after Load completes, so no refresh is triggered by changes made
            // while loading.
            TemplateManager.DataChanged += OnTemplateDataChanged;
            await _projectHierarchyTab.Load();

            App.TrackEvent("TemplateDesign", new Dictionary<string, string>
            {
                { "Active Project", TemplateManager.IsDataStorageActive.ToString() },
                { "Template Name", Template?.TemplateInfo.Name },
            });
        }
        catch (CorruptTemplateException corrupt)
        {
            Logger.LogWarning(corrupt, "Failed to load template designer");

            // A corrupt template offers Repair, which runs RepairTemplate with the caught
            // exception, or Cancel, which hides the screen.
            await UserNotification.ShowWarning(
                APP.TemplateDesigner_CorruptTemplateMessage,
                APP.TemplateDesigner_FailedToLoadTemplate,
                NotificationAction.ForAction(() => RepairTemplate(corrupt), APP.TemplateDesigner_Repair),
                NotificationAction.ForAction(CancelLoad, APP.Cancel));
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to load template designer");

            await UserNotification.ShowError($"{APP.TemplateDesigner_TemplateFailedToLoad}{Environment.NewLine}{e.Message}", APP.TemplateDesigner_FailedToLoadTemplate);

            // Any other failure shows the exception message, then hides the screen when a message
            // is present.
            if (base.Message is not null)
            {
                await base.Message.Hide();
            }
        }
        finally
        {
            // Busy is cleared on every path through the load, including both error paths.
            IsBusy = false;
        }
    }

    void PreviewShowScreenRequested(object? sender, PreviewScreenRequestEventArgs e)
    {
        // Any request to show another screen removes the premium banner together with this
        // subscription.
        DismissUserAccessNotificationIfAvailable();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _projectHierarchyTab.Dispose();
            // The data change handler is removed here as well, since OnDisappeared may not have
            // run before disposal.
            TemplateManager.DataChanged -= OnTemplateDataChanged;
        }
    }

    protected virtual async Task RaiseImportRequestAsync(BrowseFileEventArgs e)
    {
        // Handlers are expected to fill in Filepath or set Canceled on the arguments, which Import
        // reads once they have finished.
        await ImportRequested.InvokeAsync(this, e);
    }

    void OnTemplateDataChanged(object? sender, DataObjectChangedEventArgs e)
    {
        // Record type changes rebuild the tree; every other change only marks the design as
        // unsaved.
        if (e.ChangedTypesInclude<RecordType>())
        {
            // Record type deletes made while this screen's own delete is in progress are ignored.
            if (_deleteInProgress && e.ChangeType == ChangeType.Delete)
            {
                // Skip redundant refreshes for internal deletes
                return;
            }
            Logger.LogDebug($"Refershing record type tree after record type {e.ChangeType}");
            // The template is read again: the tree is built from it, and it holds no record type
            // added or changed since it was loaded.
            e.AddHandlingTask(() => Refresh(true));
        }
        else
        {
            _hasUnsavedChanges = true;
        }
    }

    void OnUserAccessUpdated(object? sender, EventArgs e)
    {
        if (_userAccessService.UserAccessLevel == UserAccessLevel.Premium)
        {
            DismissUserAccessNotificationIfAvailable();
        }
    }

    static async Task<(int Records, IReadOnlyList<string> AffectedRecordTypeNames)> CountRecordsDestroyedByDelete(IDataStorage storage, IReadOnlyList<RecordTypeTreeItemViewModel> group)
    {
        // Counts the records of each group member in the given storage, one member after another,
        // and names only the members that have records. Example: counts 3, 0 and 2 give (5, [first
        // name, third name]).
        int totalRecords = 0;
        List<string> affectedRecordTypeNames = [];

        foreach (var member in group)
        {
            var memberRecordCount = await storage.GetRecords(member.Key).CountAsync().ConfigureAwait(false);
            if (memberRecordCount > 0)
            {
                totalRecords += memberRecordCount;
                affectedRecordTypeNames.Add(member.Text);
            }
        }

        return (totalRecords, affectedRecordTypeNames);
    }

    /// <summary>
    /// Example: seven names give the first five joined by ", ", then ", " and the "more" format
    /// filled with 2. Five or fewer names are simply joined, and an empty list gives an empty
    /// string.
    /// </summary>
    internal static string BuildAffectedRecordTypeList(IReadOnlyList<string> affectedRecordTypeNames)
    {
        var displayedRecordTypeNames = affectedRecordTypeNames.Take(MaxAffectedRecordTypeNamesToDisplay).ToList();
        var affectedRecordTypeList = string.Join(", ", displayedRecordTypeNames);
        var remainingRecordTypeCount = affectedRecordTypeNames.Count - displayedRecordTypeNames.Count;
        if (remainingRecordTypeCount > 0)
        {
            affectedRecordTypeList = $"{affectedRecordTypeList}, {string.Format(APP.Project_MasterTemplateInUseMoreFormat, remainingRecordTypeCount)}";
        }

        return affectedRecordTypeList;
    }

    Task EditDetails()
    {
        // Details are edited as for a new template only when neither a template nor a database is
        // being edited; Message must be set here.
        return ShowEditTemplateDetailsDialog(Message.TemplateToEdit is null && Message.DatabaseToEdit is null);
    }

    void BuildOverflowMenu()
    {
        OverflowMenuItems.Clear();

        if (!ShowTemplateOverflowMenu)
        {
            return;
        }

        // A template or new design gets Save and a database edit gets Save as template; Edit
        // template details is added in both cases.
        if (Message?.DatabaseToEdit is null)
        {
            OverflowMenuItems.Add(new(_ => SaveCommand.ExecuteAsync(default), APP.Save, AppIcon.Save));
        }
        else
        {
            OverflowMenuItems.Add(new(_ => SaveTemplateCommand.ExecuteAsync(default), APP.RecordTypeSelector_SaveAsTemplate, AppIcon.Save));
        }

        OverflowMenuItems.Add(new(_ => EditTemplateDetailsCommand.ExecuteAsync(default), APP.TemplateDesigner_EditTemplateDetails, AppIcon.Info));
    }

    void InvalidateSubHeaderText()
    {
        // Only a template edit shows a sub header; a database edit or a new design clears it.
        if (Message?.DatabaseToEdit is not null)
        {
            SubHeaderText = null;
        }
        else if (Message?.TemplateToEdit is not null)
        {
            SubHeaderText = APP.TemplateDesigner_SubHeaderTemplate;
        }
        else
        {
            SubHeaderText = null;
        }

        // The save-as-template link depends on the same message, so its visibility is announced
        // again here.
        OnPropertyChanged(nameof(ShowSaveAsTemplateLink));
    }

    async Task Import()
    {
        var e = new BrowseFileEventArgs(FileFormats.Json) { Title = APP.TemplateDesigner_SelectTemplateFileToImport };
        await RaiseImportRequestAsync(e);

        // Nothing happens when the picker was cancelled or no path came back.
        if (!e.Canceled && e.Filepath is not null)
        {
            try
            {
                // A read failure, a parse failure and a failure inside ImportTemplateData all end
                // in the same error notification.
                var templateData = ProjectTemplate.Deserialize(await System.IO.File.ReadAllTextAsync(e.Filepath));
                await ImportTemplateData(templateData);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Failed to import template");
                await UserNotification.ShowError($"{APP.TemplateDesigner_FailedToImport}\r\n\r\n{exception.Message}", APP.TemplateDesigner_ImportFailed);
            }
        }
    }

    /// <summary>
    /// Upserts the imported record types, traits and record type trait links into the active
    /// DataStorage, in that order, treating null lists as empty. It then re-exports the storage as
    /// the current Template and refreshes the tree. Without active data storage it throws, which
    /// Import reports as a failed import.
    /// </summary>
    async Task ImportTemplateData(ProjectTemplate importData)
    {
        if (TemplateManager.IsDataStorageActive)
        {
            if (TemplateManager.GetDataStorage() is not DataStorage dataStorage)
            {
                throw new InvalidOperationException("Backing DataStorage must exist to import template data");
            }
            await dataStorage.BatchUpsert(importData.Forms ?? new List<RecordType>());
            await dataStorage.BatchUpsert(importData.Traits ?? new List<Trait>());
            await dataStorage.BatchUpsert(importData.FormTraits ?? new List<RecordTypeTrait>());
            // Template is taken from the storage rather than from importData, so it holds what the
            // storage contains after the merge.
            var template = await dataStorage.ExportTemplate();
            Template = template;
        }
        else
        {
            throw new NotSupportedException("Template data can only be imported into an active data storage");
        }

        await Refresh();
    }

    Task EditSelectedFields()
    {
        // With nothing selected there are no fields to edit and the command completes at once.
        if (Selected is null)
        {
            return Task.CompletedTask;
        }

        var message = new EditRecordTypeMessage(Selected.Key);
        return message.Show();
    }

    async Task SaveAndClose()
    {
        await Save();
        // The screen closes only when HasUnsavedChanges is false after saving, so the user stays
        // on the screen if changes are still pending.
        if (!HasUnsavedChanges) await Message.Hide();
    }

    Task AbortChanges()
    {
        return Message.Hide();
    }

    async Task Save()
    {
        // With active data storage, or with no message, Save does nothing.
        if (TemplateManager.IsDataStorageActive)
        {
            return;
        }

        if (Message is null)
        {
            return;
        }

        if (Message.DatabaseToEdit is not null)
        {
            // A database's design is edited in the database itself, so there is nothing left to
            // write; the screen closes.
            await Message.Hide();
            App.TrackEvent("Apply Template", new Dictionary<string, string> { { "Template Name", Template?.TemplateInfo.Name ?? "" } });
        }
        else if (Message.TemplateToEdit is not null)
        {
            // The template is written to the templates folder under its name (SaveTemplateChanges
            // reports a failed write itself), and the screen closes after a save that succeeded.
            await SaveTemplateChanges();
            SubHeaderText = $"Template: {Template?.TemplateInfo.Name}";

            if (!HasUnsavedChanges) await Message.Hide();
            App.TrackEvent("Save Template", new Dictionary<string, string> { { "Template Name", Template?.TemplateInfo.Name ?? "" } });
        }
        else
        {
            // A new design is written as a template but the screen stays open.
            await SaveTemplateChanges();
            SubHeaderText = $"Template: {Template?.TemplateInfo.Name}";

            App.TrackEvent("Save New Template", new Dictionary<string, string> { { "Template Name", Template?.TemplateInfo.Name ?? "" } });
        }
    }

    (RecordTypeTreeItemViewModel?, RecordTypeTreeItemViewModel?, int, RecordTypeTreeItemViewModel?, RecordTypeTreeItemViewModel?) GetNeighbors(RecordTypeTreeItemViewModel value)
    {
        // IndexOf returns -1 for an absent item, making prev null and next the first item;
        // InvalidateSelectedItemOptions checks membership before calling.
        var index = AllRecordTypes!.IndexOf(value);
        var prevIndex = index - 1;
        var nextIndex = index + 1;
        RecordTypeTreeItemViewModel? prev = null;
        RecordTypeTreeItemViewModel? next = null;

        if (prevIndex >= 0)
        {
            prev = AllRecordTypes[prevIndex];
        }

        if (nextIndex < AllRecordTypes.Count)
        {
            next = AllRecordTypes[nextIndex];
        }

        // Find parent

        RecordTypeTreeItemViewModel? parentNext = null;

        for (int i = index + 1; i < AllRecordTypes.Count; i++)
        {
            // The depth compared is Selected's, not value's.
            if (AllRecordTypes[i].Depth == Selected?.Depth)
            {
                parentNext = AllRecordTypes[i];
                break;
            }
            else if (AllRecordTypes[i].Depth < Selected?.Depth)
            {
                break;
            }
        }

        RecordTypeTreeItemViewModel? parentPrevious = null;

        for (int i = index - 1; i >= 0; i--)
        {
            if (AllRecordTypes[i].Depth == Selected?.Depth)
            {
                parentPrevious = AllRecordTypes[i];
                break;
            }
            else if (AllRecordTypes[i].Depth < Selected?.Depth)
            {
                break;
            }
        }

        return (prev, next, index, parentPrevious, parentNext);
    }

    Task Deselect()
    {
        Selected = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the selected item out of its group, so it sits beside the group it was in.
    /// </summary>
    async Task Outdent()
    {
        // The selection is captured before the await, so a change of Selected during the update
        // does not redirect the move.
        var selected = Selected;
        if (selected?.Parent is null)
        {
            return;
        }

        try
        {
            // The item moves to its grandparent, which is null for an item one level deep, making
            // it top level.
            await selected.UpdateParent(selected.Parent.Parent).ConfigureAwait(false);
            InvalidateSelectedItemOptions(selected);
        }
        catch (Exception ex)
        {
            // A failed update is passed to the shared failure handler with the operation name
            // rather than thrown to the command.
            await HandleRecordTypeOperationFailureAsync(ex, "outdent").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The tree is ordered by name inside each group, so an item changes place only by changing
    /// group: up joins the group of the item shown above it.
    /// </summary>
    Task MoveUp()
    {
        var selected = Selected;
        // Item1 of the tuple is the item directly above in the flat list.
        return selected is null ? Task.CompletedTask : MoveToGroupOf(selected, GetNeighbors(selected).Item1, "move up");
    }

    /// <summary>
    /// Down joins the group of the first item shown below the selected item's own group.
    /// </summary>
    Task MoveDown()
    {
        var selected = Selected;
        return selected is null ? Task.CompletedTask : MoveToGroupOf(selected, GetItemBelowGroup(selected), "move down");
    }

    /// <summary>
    /// Does nothing when there is no neighbor, when the neighbor is the item's own parent, or when
    /// it already shares the item's parent; otherwise the item takes the neighbor's parent.
    /// Example: with A(0), B under A, and C(0) selected, up finds B, whose parent A differs from
    /// C's null parent, so C moves under A.
    /// </summary>
    async Task MoveToGroupOf(RecordTypeTreeItemViewModel selected, RecordTypeTreeItemViewModel? neighbor, string operation)
    {
        if (neighbor is null || neighbor == selected.Parent || neighbor.Parent == selected.Parent)
        {
            return;
        }

        try
        {
            await selected.UpdateParent(neighbor.Parent).ConfigureAwait(false);
            // Button visibility is recomputed for the moved item, because its neighbors and parent
            // have changed.
            InvalidateSelectedItemOptions(selected);
        }
        catch (Exception ex)
        {
            await HandleRecordTypeOperationFailureAsync(ex, operation).ConfigureAwait(false);
        }
    }

    RecordTypeTreeItemViewModel? GetItemBelowGroup(RecordTypeTreeItemViewModel item)
    {
        // Skips to item, then past it, and returns the first later item that is not in item's
        // group; null when there is no list or no such item follows.
        var group = item.GetGroup().ToList();
        return AllRecordTypes?.SkipWhile(r => r != item).Skip(1).FirstOrDefault(r => !group.Contains(r));
    }

    /// <summary>
    /// Shows only the options that would change something for <paramref name="item"/>.
    /// </summary>
    void InvalidateSelectedItemOptions(RecordTypeTreeItemViewModel item)
    {
        // An item that is no longer in the list leaves the buttons unchanged.
        if (AllRecordTypes?.Contains(item) != true)
        {
            return;
        }

        var (previous, _, _, parentPrevious, _) = GetNeighbors(item);
        var below = GetItemBelowGroup(item);

        // Indent shows when any item lies above; outdent when the item has a parent. Up and down
        // use the same tests as the early return in MoveToGroupOf, so they show only when that
        // method would go on to reparent.
        IndentButton.IsVisible = parentPrevious is not null || previous is not null;
        OutdentButton.IsVisible = item.Parent is not null;
        UpButton.IsVisible = previous is not null && previous != item.Parent && previous.Parent != item.Parent;
        DownButton.IsVisible = below is not null && below.Parent != item.Parent;
    }

    /// <summary>
    /// True when another item in the list shares item's parent; false for null or with no list.
    /// </summary>
    bool HasSiblings(RecordTypeTreeItemViewModel? item)
        => item is not null && AllRecordTypes?.Any(r => r != item && r.Parent == item.Parent) == true;

    /// <summary>
    /// Opens the record type wizard for a new record type, inside the selected group when there is
    /// a selection.
    /// </summary>
    Task Add()
    {
        var msg = RecordTypeCreationWizardMessage.New(Selected?.Key);
        return msg.Show();
    }

    /// <summary>
    /// Asks for the new template's details and saves the design as a template file under that name.
    /// </summary>
    async Task ShowTemplateNamePrompt()
    {
        // The dialog is opened as for a new template, and cancelling it ends the prompt with
        // nothing written.
        var details = await ShowEditTemplateDetailsDialog(true);
        if (details is null)
        {
            return;
        }

        try
        {
            // The templates folder is created if it is missing. The exported design takes its
            // TemplateInfo from the dialog, and the file is named after that template name plus
            // the template extension.
            System.IO.Directory.CreateDirectory(Locations.TemplatesDirectory);
            var template = await Storage.ExportTemplate();
            template.TemplateInfo = details.Template.TemplateInfo;
            await template.SaveFile(System.IO.Path.Combine(Locations.TemplatesDirectory, $"{template.TemplateInfo.Name}{ProjectTemplate.Extension}"));
            // The name is recorded on the message only after the file has been written.
            Message.SavedTemplateName = template.TemplateInfo.Name;
        }
        catch (Exception e)
        {
            // Failures in creating the folder, exporting or writing are all logged and reported to
            // the user instead of being thrown.
            Logger.LogError(e, e.Message);
            await UserNotification.ShowError($"{APP.TemplateDesigner_FailedToSaveTemplate}{Environment.NewLine}{Environment.NewLine}{e.Message}", APP.TemplateDesigner_SaveFailed);
        }
    }

    /// <summary>
    /// Used by the corrupt-template prompt; cancelling hides the screen.
    /// </summary>
    Task CancelLoad() => Message.Hide();

    void DismissUserAccessNotificationIfAvailable()
    {
        // The handler is removed first, and the null-conditional skips Dismiss when there is no
        // banner, so this can be called whether or not a banner is showing.
        ScreenChangerHub.PreviewShowScreenRequested -= PreviewShowScreenRequested;
        _userAccessBannerNotification?.Dismiss();
        _userAccessBannerNotification = null;
    }
}
