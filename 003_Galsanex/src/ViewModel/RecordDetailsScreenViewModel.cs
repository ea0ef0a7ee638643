/*
 * Drives a record-details screen. Loading builds renderers for the record's trait data and puts
 * attachments in a list bound on the UI thread. It also collects related entries (subsection
 * parent, subsection and linked records), map geometries, relationship fields that can still be
 * linked, and task-completion editors. Load runs behind a one-permit semaphore and can skip work
 * when nothing changed. The context record's Updated event triggers a forced reload, or hides the
 * screen once the record is disposed. Commands navigate back, close, edit or open the record's
 * workspace, and Dispose unhooks events, disposes child view models and marks the screen cleaned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using Galsanex.ViewModel.Workspaces;
using RecordViewModel = Galsanex.Model.RecordViewModel;

namespace Galsanex.ViewModel;

public partial class RecordDetailsScreenViewModel : ScreenViewModel<RecordDetailsScreenMessage>
{
    /// <summary>
    /// Attachment renderers taken from attachment lists during a load; cleared at the start of each
    /// load and nulled in Dispose, after which HasAttachments reads false because the
    /// null-conditional count is null.
    /// </summary>
    private SourceList<AttachmentTraitDataRenderer> ?_attachmentsSource = new();
    /// <summary>
    /// UI-thread view of _attachmentsSource, filled by the Bind call in the constructor.
    /// </summary>
    private ReadOnlyObservableCollection<AttachmentTraitDataRenderer> ?_attachments;
    private AsyncRelayCommand ?_backCommand;
    private AsyncRelayCommand ?_closeCommand;
    /// <summary>
    /// Completion-task view models behind the editors added to the trait data; reset to null on
    /// each setup and created on first add.
    /// </summary>
    private List<RelatedCompletionTaskViewModel> ?_completionTasks;
    /// <summary>
    /// When null, ContextCaption falls back to RecordName.
    /// </summary>
    private string ?_contextCaption;
    /// <summary>
    /// Set when the record is disposed while this screen is not showing; a later InternalLoad then
    /// hides the message instead of loading.
    /// </summary>
    private bool _deleted;
    private string ?_description;
    private AsyncRelayCommand ?_editCommand;
    private RecordViewModel ?_contextRecord;
    private ObservableCollection<GeoSpatialDetailsViewModel> ?_geospatialTraits;
    private GeoTraitsMapViewModel ?_geoTraitsMapViewModel;
    /// <summary>
    /// One permit, so overlapping Load calls (from OnAppeared and from storage-change reloads) run
    /// one after another rather than building the lists at the same time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private bool _isCleaned;
    /// <summary>
    /// Storage.LastLocalChange as read at the end of the last InternalLoad; an equal value lets the
    /// next load skip rebuilding.
    /// </summary>
    private DateTime _lastLoadChangeTimestamp;
    private ObservableCollection<RelatedDataViewModel> ?_linkableRecords;
    private bool _loaded;
    private bool _loading;
    private string ?_name;
    private ObservableCollection<RelatedDataViewModel> ?_relatedData;
    private ContextualRecordTypesViewModel ?_contextualRecordTypes;
    private bool _showContextCaption;
    private bool _showEditIcon;
    /// <summary>
    /// On by default; InternalLoad turns it off when a relationship-filtered screen ends up with no
    /// trait data.
    /// </summary>
    private bool _showRecordTraitData = true;
    private ObservableCollection<ITraitDataRenderer> ?_traitData;
    private string ?_userName;
    private AsyncRelayCommand ?_viewCommand;
    /// <summary>
    /// Named from the class name plus a new GUID, so each instance has its own context; handed to
    /// the map view model and cleaned in Dispose.
    /// </summary>
    private readonly ViewContext _viewContext;

    public RecordDetailsScreenViewModel(
        IApplication app,
        Model.IProjectStorage storage,
        ILogger logger) : base(logger)
    {
        _viewContext = new ViewContext($"{nameof(RecordDetailsScreenViewModel)}{Guid.NewGuid()}");
        App = app;
        Storage = storage;
        // Changes to the source list are observed on the UI thread and bound into _attachments;
        // the subscription is disposed together with this view model.
        _attachmentsSource
            .Connect()
            .ObserveOnUI(app)
            .Bind(out _attachments, 25)
            .Subscribe()
            .DisposeWith(this);
    }

    /// <summary>
    /// Reloads the view model data from storage. Use only if the data has changed since the screen was loaded.
    /// </summary>
    private async Task Reload()
    {
        // Passing true bypasses Load's already-loaded shortcut, though InternalLoad can still skip
        // when storage has not changed since the last load.
        if (Message is not null)
        {
            Logger.LogDebug($"Reloading record details for {RecordName}");
            await Load(Message, true).ConfigureAwait(false);
        }
    }

    public IApplication App { get; }
    public ReadOnlyObservableCollection<AttachmentTraitDataRenderer>? Attachments => _attachments;

    public AsyncRelayCommand BackCommand =>
        _backCommand ??= new AsyncRelayCommand(GoBack, CanGoBack);

    public AsyncRelayCommand CloseCommand =>
        _closeCommand ??= new AsyncRelayCommand(Close);

    /// <summary>
    /// Optional caption for the record when it is presented as context to a task or location.
    /// Does not need to be the same as the Record.Name.
    /// </summary>
    public string? ContextCaption
    {
        // Example: with no caption set and a record named "Site A", the caption reads "Site A".
        get => _contextCaption ?? RecordName;
        set => SetProperty(ref _contextCaption, value);
    }

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public AsyncRelayCommand EditCommand =>
        _editCommand ??= new AsyncRelayCommand(ShowEdit);

    public Record? Record => ContextRecord?.Record;

    public string? RecordName => ContextRecord?.RecordName;

    public RecordViewModel? ContextRecord
    {
        // Built lazily from the message's record and stored straight into the field, so this path
        // raises no change notification and subscribes to nothing; while there is no message or
        // record the null result is not cached and the next read tries again.
        get => _contextRecord ??= Message?.Record is not null ? new RecordViewModel(Message?.Record, Storage) : null;
        set
        {
            // The old value is captured before SetProperty replaces it, so its Updated handler can
            // still be removed.
            var oldValue = _contextRecord;
            if (SetProperty(ref _contextRecord, value))
            {
                if (oldValue is not null) oldValue.Updated -= OnStorageDataChanged;
                OnPropertyChanged(nameof(ContextCaption));
                // A cleaned screen (its record unhooked, its lists dropped) is never hooked again.
                if (value is not null && !IsCleaned) value.Updated += OnStorageDataChanged;
            }
        }
    }

    public ObservableCollection<GeoSpatialDetailsViewModel>? GeospatialTraits
    {
        get => _geospatialTraits;
        protected set
        {
            // Only refreshes a map view model that already exists; otherwise the getter creates
            // one later from the current traits.
            if (SetProperty(ref _geospatialTraits, value) && _geoTraitsMapViewModel is not null)
            {
                _geoTraitsMapViewModel.Load(value);
            }
        }
    }

    private GeoTraitsMapViewModel? CreateGeoTraitsMapViewModel()
    {
        // Returning null leaves the field null, so the ??= in the getter tries again on the next
        // read, once geometries exist.
        if (_geospatialTraits is null || IsCleaned) return null;
        var vm = App.Ioc.Get<GeoTraitsMapViewModel>();
        vm.ViewContext = _viewContext;
        vm.Load(_geospatialTraits);
        return vm;
    }

    public GeoTraitsMapViewModel? GeoTraitsMapViewModel
    {
        get => _geoTraitsMapViewModel ??= CreateGeoTraitsMapViewModel();
        private set => SetProperty(ref _geoTraitsMapViewModel, value);
    }

    /// <summary>
    /// Reads the source list rather than the bound view, so the count does not wait for the
    /// UI-thread binding.
    /// </summary>
    public bool HasAttachments => _attachmentsSource?.Count > 0;

    /// <summary>
    /// Counts only visible entries, while HasMultipleLinkableRecords counts all of them.
    /// </summary>
    public bool HasLinkableRecords => LinkableRecords?.Count(r => r.IsVisible) > 0;

    public bool HasMultipleAttachments => Attachments?.Count > 1;

    public bool HasMultipleLinkableRecords => LinkableRecords?.Count > 1;

    public bool HasMultipleRelatedData => RelatedData?.Count > 1;

    public bool HasRelatedData => RelatedData?.Count > 0;

    public AppIcon Icon => ContextRecord?.Icon ?? AppIcon.Record;

    public bool IsBackVisible => CanGoBack();

    public bool IsCleaned
    {
        get => _isCleaned;
        private set => SetProperty(ref _isCleaned, value);
    }

    public bool IsClosed { get; private set; }

    /// <summary>
    /// A dialog is a screen shown with a modal request.
    /// </summary>
    public bool IsDialog => Message?.Type == ScreenRequestType.Modal;

    public bool IsEdit { get; set; }

    /// <summary>
    /// Records that can be assigned to this trait.
    /// </summary>
    public ObservableCollection<RelatedDataViewModel>? LinkableRecords
    {
        get => _linkableRecords;
        set
        {
            if (SetProperty(ref _linkableRecords, value))
            {
                OnPropertyChanged(nameof(HasLinkableRecords));
                OnPropertyChanged(nameof(HasMultipleLinkableRecords));
            }
        }
    }

    /// <summary>
    /// Whether or not the trait data has been loaded from storage.
    /// </summary>
    public bool Loaded
    {
        get => _loaded;
        private set => SetProperty(ref _loaded, value);
    }

    public bool Loading
    {
        get => _loading;
        private set => SetProperty(ref _loading, value);
    }

    public string? Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public ObservableCollection<RelatedDataViewModel>? RelatedData
    {
        get => _relatedData;
        set
        {
            if (SetProperty(ref _relatedData, value))
            {
                OnPropertyChanged(nameof(HasMultipleRelatedData));
                OnPropertyChanged(nameof(HasRelatedData));
            }
        }
    }

    /// <summary>
    /// Created once from whatever Record is at first access and disposed in Dispose.
    /// </summary>
    private ContextualRecordTypesViewModel ContextualRecordTypes => _contextualRecordTypes ??= new ContextualRecordTypesViewModel(Record, Storage, Logger);

    public bool ShowContextCaption
    {
        get => _showContextCaption;
        set => SetProperty(ref _showContextCaption, value);
    }

    public bool ShowEditIcon
    {
        get => _showEditIcon;
        set => SetProperty(ref _showEditIcon, value);
    }

    public bool ShowRecordTraitData
    {
        get => _showRecordTraitData;
        set => SetProperty(ref _showRecordTraitData, value);
    }

    public Model.IProjectStorage Storage { get; }
    public ObservableCollection<ITraitDataRenderer>? TraitData
    {
        get => _traitData;
        set => SetProperty(ref _traitData, value);
    }

    public string? UserName
    {
        get => _userName;
        set => SetProperty(ref _userName, value);
    }

    public AsyncRelayCommand ViewCommand =>
        _viewCommand ??= new AsyncRelayCommand(View);

    /// <summary>
    /// Teardown order: stop intercepting screen requests, dispose the base, then the child view
    /// models, then the map and the context record. The finally block cleans the view context even
    /// if one of these disposals throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
                base.Dispose(disposing);
                if (TraitData is not null)
                {
                    foreach (var viewModel in TraitData)
                    {
                        viewModel.Dispose();
                    }
                }

                _contextualRecordTypes?.Dispose();
                if (_relatedData is not null)
                {
                    foreach (var viewModel in _relatedData)
                    {
                        viewModel.Dispose();
                    }
                }

                if (_linkableRecords is not null)
                {
                    foreach (var viewModel in _linkableRecords)
                    {
                        viewModel.Dispose();
                    }
                    // Nulled so that a later LoadLinkableRecords starts from a new collection and
                    // no disposed entries are reachable.
                    _linkableRecords = null;
                }

                // IsClosed is set only by the close command; going back keeps the back-stack
                // screen alive.
                if (IsClosed)
                {
                    // Dispose the view model of the back stack message. This is because we closed the screen entirely.
                    Message?.BackStackMessage?.ViewModel?.Dispose();
                }

                if (_geoTraitsMapViewModel is not null)
                {
                    _geoTraitsMapViewModel.Dispose();
                    _geoTraitsMapViewModel = null;
                }

                if (_contextRecord is not null)
                {
                    // Unhooked before disposal so a late Updated event cannot start a reload on a
                    // disposed screen.
                    _contextRecord.Updated -= OnStorageDataChanged;
                    _contextRecord.Dispose();
                }

                _attachments = null;
                _attachmentsSource = null;
                // Once set, the ContextRecord setter no longer hooks Updated, no new map view
                // model is created and a deletion is no longer recorded.
                IsCleaned = true; // We've done all the cleaning. Use this to prevent infinite loop.
            }
            finally
            {
                ViewContextHub.CleanViewContext(this, _viewContext);
            }
        }
        else base.Dispose(disposing);
    }

    public event EventHandler? EditComplete;

    /// <summary>
    /// Determines if the trait data has no "value" that should be displayed.
    /// </summary>
    public bool IsItemEmptyString(TraitDataBase traitData) => string.IsNullOrWhiteSpace(traitData.DisplayText) && traitData.ValuesCount <= 0;

    public async Task Load(RecordDetailsScreenMessage message) => await Load(message, false).ConfigureAwait(false);

    /// <summary>
    /// Hooks the screen-request preview only for a modal message before the first load; Loaded
    /// stays true afterwards, so later loads do not add the handler again.
    /// </summary>
    private async Task Load(RecordDetailsScreenMessage message, bool forceReload)
    {
        if (message.Type == ScreenRequestType.Modal && !Loaded)
        {
            ScreenChangerHub.PreviewShowScreenRequested += OnPreviewShowScreen;
        }

        // The wait comes after the hook and before any state change, so only one caller at a time
        // sets Loading and rebuilds the lists.
        await _loadLock.WaitAsync();
        Loading = true;
        try
        {
            // In this case, a user clicked on the previous screen, then came back here too quickly. We have already loaded this data into a view model.
            if (!forceReload && Loaded && TraitData is not null && Name is not null)
            {
                // Returning here still runs the finally block, so the lock is released and Loading
                // reset.
                return;
            }

            // A different message is only logged; the load goes on and InternalLoad switches to
            // the new message.
            if (Message is not null && Message != message)
            {
                Logger.LogWarning("Re-loading the record details view with a different message");
            }
            await InternalLoad(message).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when InternalLoad throws, so Loaded becomes true after a failed load as
            // well.
            Loaded = true;
            Loading = false;
            _loadLock.Release();
        }
    }
    
    /// <summary>
    /// While this dialog is showing, a request for any non-modal screen first hides the dialog,
    /// through the request's async handling.
    /// </summary>
    private async void OnPreviewShowScreen(object sender, PreviewScreenRequestEventArgs e)
    {
        if (e.Request.Message.Type != ScreenRequestType.Modal
            && Message?.Type == ScreenRequestType.Modal
            && Message?.IsShowing == true)
        {
            await e.HandleAsync(async () => await Message.TryHide());
        }
    }

    public override Task OnDisappearing(RecordDetailsScreenMessage? message, CancelEventArgs cancelEventArgs)
    {
        // Stops hiding the dialog for other screens once this screen is going away.
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;
        return base.OnDisappearing(message, cancelEventArgs);
    }

    public override async Task OnAppeared(RecordDetailsScreenMessage? message)
    {
        // The base appearance handling finishes before the data load starts.
        await base.OnAppeared(message).ConfigureAwait(false);
        await Load(message).ConfigureAwait(false);
    }

    protected override void OnMessageChanged(RecordDetailsScreenMessage? oldValue, RecordDetailsScreenMessage? newValue)
    {
        base.OnMessageChanged(oldValue, newValue);
        if (newValue is not null)
        {
            // Goes through the ContextRecord setter, which unhooks the previous record and hooks
            // Updated on the new one.
            ContextRecord = newValue.Record.ToViewModel(Storage);;
        }

        OnPropertyChanged(nameof(IsDialog));
        OnPropertyChanged(nameof(Icon));
        OnPropertyChanged(nameof(RecordName));
        OnPropertyChanged(nameof(IsBackVisible));
        // The back command's availability depends on the new message's back stack, so it is
        // re-evaluated here.
        _backCommand?.InvalidateCanExecute();
    }

    /// <summary>
    /// Routes one renderer: attachments go to the attachment source, relationships get click
    /// handling, and a one-value relationship list is swapped for its single link. Attachment lists
    /// are never added to the trait list, whether or not they have items.
    /// </summary>
    private void AddTraitDataAndSetupClickCommands(ICollection<ITraitDataRenderer> traitDataViewModels, ITraitDataRenderer viewModel)
    {
        if (viewModel is AttachmentListRenderer fileGroup && fileGroup.Attachments.Count > 0)
        {
            // Attachment renderers are shown in their own section, so they are moved out of the
            // trait list.
            _attachmentsSource.AddRange(fileGroup.Attachments);
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(HasMultipleAttachments));
        }
        else
        {       
            if (viewModel is IRelationshipRenderer related)
            {
                ConfigureViewDetailsCommandForRelationship(related);
            }
            else if (viewModel is RelationshipListRenderer relationshipList &&
                    Message?.Record != null &&
                    relationshipList.Values.Length > 0)
            {
                // Example: one linked record shows as a single clickable link; three linked
                // records keep the list renderer, which opens a filtered screen when clicked.
                if (relationshipList.Values.Length == 1)
                {
                    // Special display - just show the relationship as a single trait (link).
                    var link = relationshipList.Links[0];
                    ConfigureViewDetailsCommandForRelationship(link);
                    viewModel = link;
                }
                else
                {
                    // Clicking a multi-value list opens this same record again, filtered to that
                    // relationship. The current dialog goes on the back stack only if it is modal
                    // and showing.
                    viewModel.PreviewViewDetails += async (sender, args) =>
                    {
                        // Marked handled before the async work starts, so the event's raiser sees
                        // it as handled right away.
                        args.Handled = true;
                        await args.HandleAsync(async () =>
                        {
                            var message = new RecordDetailsScreenMessage(Message!.Record)
                            {
                                BackStackMessage = Message?.Type == ScreenRequestType.Modal && Message?.IsShowing == true ? Message : null,
                                FilteredRelationships = relationshipList.TraitData
                            };
                            await message.Show();
                        });
                    };
                }
            }
        }

        if (viewModel is not AttachmentListRenderer)
        {
            // The swapped-in link from a one-value relationship list is what gets added here, not
            // the list itself.
            traitDataViewModels.Add(viewModel);
        }
    }

    /// <summary>
    /// Back is only possible when the message carries a back-stack message.
    /// </summary>
    private bool CanGoBack() => Message?.BackStackMessage is not null;

    private async Task Close()
    {
        // Set before hiding so that Dispose also disposes the back-stack screen's view model.
        IsClosed = true;
        await Message.TryHide().ConfigureAwait(false);
    }

    private void ConfigureViewDetailsCommandForRelationship(IRelationshipRenderer related)
    {
        // Modal screens get click handling only when they show geometry on an editable workspace
        // map; other modal screens keep the renderer's own behaviour. Non-modal screens open the
        // linked record's workspace.
        if (Message.Type is ScreenRequestType.Modal)
        {
            if (Message is RecordGeometryDetailsMessage rgdm
                && rgdm.ScreenGeometry?.Map is Workspaces.EditableWorkspaceMap)
            {
                related.PreviewViewDetails += OnRelatedRecordValueClickedFromMap;
            }
        }
        else related.PreviewViewDetails += OnViewRelationshipValue;
    }

    private async void OnViewRelationshipValue(object? sender, HandledAsyncEventArgs args)
    {
        // The user preview clicked a linkable related data trait under the "Relationships" header.
        if (sender is IRelationshipRenderer clicked)
        {
            // With no target the args stay unhandled, so nothing here navigates.
            if (clicked.TargetRecord is null)
            {
                Logger.LogWarning("Target record missing for {recordName} link", Record!.Name);
                return;
            }

            args.Handled = true;
            await args.HandleAsync(async () =>
            {
                // Opens the linked record's workspace on its details tab.
                var message = new WorkspaceHostMessage(clicked.TargetRecord)
                {
                    DefaultWorkspace = WorkspaceType.Details
                };
                await message.Show().ConfigureAwait(true);
            });
        }
    }

    private async void OnRelatedRecordValueClickedFromMap(object? sender, HandledAsyncEventArgs args)
    {
        // The user preview clicked a linkable related data trait under the "Relationships" header.
        if (Message is RecordGeometryDetailsMessage rgdm
            && rgdm.ScreenGeometry?.Map is Workspaces.EditableWorkspaceMap map
            && sender is IRelationshipRenderer related)
        {
            args.Handled = true;
            // Handled before awaiting, as in the other click handlers, so the map handling
            // replaces the default navigation.
            await args.HandleAsync(async () => await UpdateMapSelectedItem(map, related));
        }
    }

    private async Task UpdateMapSelectedItem(Workspaces.EditableWorkspaceMap workspaceMap, IRelationshipRenderer related)
    {
        // Matches map geometry by the linked record's Id to see whether the record is already
        // drawn on this map.
        var existingGeometry = workspaceMap.ScreenGeometry.OfType<RecordScreenGeometry>().FirstOrDefault(f => f.Data?.Id == related.TargetRecord?.Id);
        if (existingGeometry is not null)
        {
            // We can just select the clicked record on the map without navigating.
            await App.InvokeOnUIAsync(() => workspaceMap.SelectedRecord = existingGeometry);
        } 
        else
        {
            related.PreviewViewDetails -= OnRelatedRecordValueClickedFromMap; // Unhook this event since it is no longer the same record, and let normal navigation happen
            await related.ViewDetailsCommand.ExecuteAsync(); // Then run as if the user had clicked "view detail" from details screen following the normal navigation flow
        }
    }

    /// <summary>
    /// For an open task, each relationship field marked as completing the task gets an editor:
    /// linking a record there completes the task.
    /// </summary>
    private async Task SetupTaskCompletionOptions(IReadOnlyCollection<RecordTypeTrait>? traits, List<ITraitDataRenderer> traitDataViewModels)
    {
        // Reset first, so a reload does not keep editors from the previous load.
        _completionTasks = null;
        // The != false test also returns when there is no context record, since IsComplete is then
        // null; only an open task gets editors.
        if (traits is null || ContextRecord?.IsComplete != false)
        {
            return;
        }

        // Adds one editor per relationship field whose metadata marks it as completing the task,
        // in the traits' order.
        foreach (var completionTaskRelationship in traits.Where(t => t.GetRelationshipMetaData()?.CompletesTask == true))
        {
            traitDataViewModels.Add(await CreateCompletionTaskViewModel(completionTaskRelationship).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Renderers for a related record's summary (label) fields, which stand for that record in
    /// the related data.
    /// </summary>
    private async Task<List<ITraitDataRenderer>> GetRecordSummaryTraits(Record record)
    {
        var summaryTraits = new List<ITraitDataRenderer>();
        var recordData = await record.FetchRecordData().ConfigureAwait(false);
        // Only label traits are used; renderers that CreateAndLoad returns as null are left out.
        foreach (var data in recordData.Where(d => d.RecordTypeTrait.IsLabel))
        {
            if (await TraitDataRenderer.CreateAndLoad(data, Storage).ConfigureAwait(false) is { } renderer)
            {
                summaryTraits.Add(renderer);
            }
        }

        return summaryTraits;
    }

    /// <summary>
    /// One card for each relationship field of the record that links nothing yet, so a record can
    /// be added or linked from the details. Fields with links are shown with the trait data.
    /// </summary>
    private async Task LoadLinkableRecords()
    {
        // Collected in a local list and assigned once at the end, so the bound list changes in a
        // single step.
        var linkableRecords = new ObservableCollection<RelatedDataViewModel>();
        var traits = await ContextRecord!.GetRecordTypeTraits().ConfigureAwait(false);
        var traitData = await ContextRecord.Record.FetchTraitData().ConfigureAwait(false);
        foreach (var relationField in traits ?? [])
        {
            // Skips non-link fields, subsection fields and hidden fields.
            if (relationField.Trait?.DataType != DataType.Link || relationField.Trait.IsSubsection() || relationField.Hidden)
            {
                continue;
            }

            var links = traitData.TryGetValue(relationField, out var data) ? data as LinkTraitData : null;
            var relatedRecordTypeId = relationField.GetRelationshipRecordTypeId();
            // A field with at least one link, or with no related record type, gets no card; the
            // field's own trait data shows existing links.
            if (links?.ValuesCount > 0 || relatedRecordTypeId is null)
            {
                continue;
            }

            var relatedRecordType = await Storage.LookupAsync<RecordType>(relatedRecordTypeId).ConfigureAwait(false);
            if (relatedRecordType is not null)
            {
                // The current message is passed only for dialogs, so that navigation from the card
                // can return to this dialog.
                linkableRecords.Add(new RelatedListViewModel(ContextRecord, relationField, relatedRecordType, links, Storage, IsDialog ? Message : null));
            }
        }

        LinkableRecords = linkableRecords;
    }

    private async Task<ITraitDataRenderer> CreateCompletionTaskViewModel(RecordTypeTrait completionTaskRelationship)
    {
        var viewModel = await RelatedCompletionTaskViewModel
                    .Create(completionTaskRelationship, ContextRecord!, App, Message)
                    .ConfigureAwait(false);
        // Created on the first completion editor and filled in order.
        _completionTasks ??= new();
        _completionTasks.Add(viewModel);
        // Only the relationship editor goes into the trait list; the completion view model is kept
        // in _completionTasks.
        return viewModel.RelationshipEditor;
    }

    private async Task GoBack()
    {
        // The back-stack message is read before hiding; the command's CanGoBack check means it is
        // present when run from BackCommand.
        var previous = Message!.BackStackMessage;
        await Message!.Hide();
        await previous!.Show();
    }

    /// <summary>
    /// Setting Message here runs OnMessageChanged, which replaces ContextRecord before any data is
    /// read.
    /// </summary>
    private async Task InternalLoad(RecordDetailsScreenMessage message)
    {
        Message = message;
        if (_deleted)
        {
            Logger.LogWarning("Record details screen cannot be loaded because record was deleted");
            if (message is not null) await message.Hide().ConfigureAwait(false);
            return;
        }

        // Skips only when a load has already filled TraitData and storage's last local change
        // equals the value stored at the end of that load.
        if (TraitData?.Count > 0 && Loaded && _lastLoadChangeTimestamp == Storage.LastLocalChange)
        {
            Logger.LogDebug("No changes since the last time this view model loaded");
            return;
        }

        // Clear our attachments list.
        _attachmentsSource.Clear();

        var traitDataViewModels = new List<ITraitDataRenderer>();
        var relatedViewModels = new List<RelatedDataViewModel>();
        ShowContextCaption = true;
        Name = Message?.Record?.Name;
        // The creation date uses the short date pattern "d" of the current culture.
        Description = string.Format(StringResources.RecordDetails_CreatedFormat, Message?.Record?.LocalCreated.LocalDateTime.ToString("d"));
        Logger.LogDebug("Loading {Name} details", Name);
        if (IsDialog)
        {
            // Subsection records cannot be edited from a dialog, so the edit icon is hidden for
            // them.
            ShowEditIcon = ContextRecord?.RecordType?.IsSubsection != true;
        }

        try
        {
            // Only InvalidOperationException is caught here; any other exception goes up to Load,
            // whose finally still releases the lock.
            await PopulateRecordDetails(relatedViewModels, traitDataViewModels).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // No specific error message is needed - but notify the user we can't seem to display this screen
            Logger.LogError(ex, "Failed to load record details for {recordId}", message.Record.Id);
            await ToastNotification
                .ShowError(StringResources.RecordDetails_FailedToLoad);
        }

        // Assigned even after a failed populate, so the screen shows whatever was collected before
        // the error.
        TraitData = new ObservableCollection<ITraitDataRenderer>(traitDataViewModels);
        RelatedData = new ObservableCollection<RelatedDataViewModel>(relatedViewModels);
        var geoTraits = traitDataViewModels.OfType<IGeospatialGeometryRenderer>().ToList();

        // Eagerly load the geospatial groups and add their renderers.
        var geoGroups = traitDataViewModels.OfType<GeoSpatialListRenderer>().ToArray();
        if (geoGroups.Length > 0)
        {
            foreach (var geoListRenderer in geoGroups)
            {
                // A group is replaced by its child renderers; if the group was not picked up as a
                // geometry renderer, Remove does nothing.
                geoTraits.Remove(geoListRenderer);
                // Groups that have not loaded yet are loaded here, so their children are known
                // before the map is built.
                if (geoListRenderer.IsLoaded == false) await geoListRenderer.LoadAsync().ConfigureAwait(false);
                if (geoListRenderer.Renderers.Count > 0) geoTraits.AddRange(geoListRenderer.Renderers);
            }
        }
        
        if (geoTraits.Any())
        {
            // Setting this refreshes an existing map view model through the GeospatialTraits
            // setter.
            GeospatialTraits = new ObservableCollection<GeoSpatialDetailsViewModel>(geoTraits.Select(f => new GeoSpatialDetailsViewModel(f)));
        }
        else GeospatialTraits = null;

        if (Message?.FilteredRelationships is not null)
        {
            // In a filtered view the linked records go to RelatedData, so an empty trait section
            // is hidden rather than shown blank.
            if (TraitData.Count == 0) ShowRecordTraitData = false;
        }
        else
        {
            // Linkable records are loaded only in the unfiltered view.
            await LoadLinkableRecords().ConfigureAwait(false);
        }

        // Recorded last, so an early return or an exception leaves the old timestamp and the next
        // load does not skip.
        _lastLoadChangeTimestamp = Storage.LastLocalChange;
    }

    private void OnEditScreenHide(object? sender, EventArgs e)
    {
        // Sender is the edit message this handler was attached to in ShowEdit.
        var message = (ScreenChangeMessage)sender!;
        // Unhooked first, so each edit screen raises EditComplete once.
        message.Hidden -= OnEditScreenHide;
        EditComplete?.Invoke(this, e);
    }

    private async void OnStorageDataChanged(object? sender, EventArgs e)
    {
        // A disposed record is treated as deleted: a showing screen hides, a hidden one is flagged
        // so its next load hides instead of loading.
        if (Record?.IsDisposed == true)
        {
            if (Message?.IsShowing == true)
            {
                Logger.LogInformation("Hiding record edit screen because record was deleted");
                await Message!.Hide().ConfigureAwait(false);
            }
            else if (!IsCleaned)
            {
                _deleted = true;
                Logger.LogWarning($"{RecordName} was deleted but the view associated with screen cannot be automatically hidden");
            }
        }
        else await Reload().ConfigureAwait(false);
    }

    private async Task PopulateRecordDetails(
        List<RelatedDataViewModel> relatedViewModels,
        List<ITraitDataRenderer> traitDataViewModels)
    {
        // A reshown screen or a second load reads fresh values from the database instead of the
        // cached record.
        if (Message?.IsReshow == true || Loaded)
        {
            // Re-fetch the values from the database.
            Logger.LogDebug("Refreshing {RecordName} on screen re-load", RecordName);
            await ContextRecord!.Refresh().ConfigureAwait(false);
        }

        // The subsection parent is listed as related data unless this screen was opened from that
        // parent, which the back-stack record's Id shows.
        if (Record.SubsectionParentId is not null && Message?.BackStackMessage?.Record.Id != Record.SubsectionParentId)
        {
            var subsectionParent = await Record.FetchSubsectionParent().ConfigureAwait(false);
            if (subsectionParent is not null)
            {
                // Every parent trait is rendered and loaded, not only its labels.
                var subsectionParentTraits = new List<TraitDataRenderer>();
                var traitData = await subsectionParent.FetchRecordData().ConfigureAwait(false);
                foreach (var renderer in traitData.Select(d => TraitDataRenderer.Create(d, Storage)))
                {
                    await renderer.LoadAsync().ConfigureAwait(false);
                    subsectionParentTraits.Add(renderer);
                }

                relatedViewModels.Add(new RelatedSubsectionParentViewModel(subsectionParent, subsectionParentTraits, IsDialog ? Message : null));
            }
        }

        // Fetch our record's values
        var traitDataValues = (await ContextRecord!.GetTraitData().ConfigureAwait(false)).ToList();
        // A null SortOrder on the left compares equal; on the right it counts as 1. Example:
        // orders 3 and null compare as 3 against 1, so the first sorts after.
        traitDataValues.Sort((t1, t2) => t1.RecordTypeTrait.SortOrder?.CompareTo(t2.RecordTypeTrait.SortOrder ?? 1) ?? 0);
        foreach (var data in traitDataValues)
        {
            // With a relationship filter only link data whose Id matches the filter survives;
            // non-link data casts to null and is dropped. Empty values are always skipped.
            if ( (Message?.FilteredRelationships is not null && (data.TraitData as LinkTraitData)?.Id != Message.FilteredRelationships.Id) || IsItemEmptyString(data.TraitData)) continue;
            var recordTypeTrait = data.RecordTypeTrait;
            var viewModel = await TraitDataRenderer.CreateAndLoad(data, Storage)
                .ConfigureAwait(false);

            // Special handling of subsections
            if (recordTypeTrait.Trait.IsSubsection() ||
                viewModel is SubsectionTraitDataRenderer ||
                viewModel is RelationshipListRenderer)
            {
                // A subsection with a target record becomes a related entry summarised by that
                // record's label traits.
                if (viewModel is SubsectionTraitDataRenderer subsection &&
                        subsection.TargetRecord is not null)
                {
                    var linkedResults = await GetRecordSummaryTraits(subsection.TargetRecord).ConfigureAwait(false);
                    relatedViewModels.Add(new RelatedRecordDataViewModel(subsection, linkedResults, Message));
                }
                else if (viewModel is RelationshipListRenderer relationship &&
                    relationship.Links.Any(f => f.TargetRecord is not null))
                {
                    // When filtered to a relationship, show each linked record scoped to this relationship
                    if (Message?.FilteredRelationships is not null)
                    {
                        // The filtered relationship's description replaces the creation date,
                        // preferring the metadata override, then the trait description, then the
                        // trait name.
                        Description = relationship.RecordTypeTrait?.MetaData?.DescriptionOverride ?? relationship.Trait?.Description ?? relationship.TraitName;
                        foreach (var link in relationship.Links)
                        {
                            if (link.TargetRecord is not null)
                            {
                                var linkedResults = await GetRecordSummaryTraits(link.TargetRecord).ConfigureAwait(false);
                                relatedViewModels.Add(new RelatedRecordDataViewModel(link, linkedResults, Message));
                            }
                        }
                    }
                    else AddTraitDataAndSetupClickCommands(traitDataViewModels, viewModel);
                }

                // Subsections without a target and relationship lists without any target record
                // are dropped here.
                continue;
            }

            // Renderers with no display value are left out of the details.
            if (viewModel.DisplayValue is not null)
            {
                AddTraitDataAndSetupClickCommands(traitDataViewModels, viewModel);
            }
            else
            {
                Logger.LogDebug($"{viewModel} will not be included in traitdata details because it does not have a display value");
            }
        }

        // Second sort over the renderers; here a null SortOrder on the right counts as
        // int.MaxValue. Example: 5 against null compares 5 with int.MaxValue, so the ordered item
        // comes first.
        traitDataViewModels.Sort((v1, v2) => v1.RecordTypeTrait.SortOrder?.CompareTo(v2.RecordTypeTrait.SortOrder ?? int.MaxValue) ?? 0);

        if (Record.OwnedById is not null)
        {
            var owner = await Record.FetchOwnedBy().ConfigureAwait(false);
            // Only records with an owner get a user name; otherwise UserName keeps its previous
            // value.
            UserName = owner.Name;
        }

        var traits = await ContextRecord!.GetRecordTypeTraits().ConfigureAwait(false);
        // Added after the sort, so completion editors always come at the end of the trait list.
        await SetupTaskCompletionOptions(traits, traitDataViewModels).ConfigureAwait(false);
    }

    private async Task ShowEdit()
    {
        // A dialog hides itself before the edit screen opens.
        if (IsDialog && Message is not null)
        {
            await Message.Hide();
        }

        var message = new EditRecordMessage(Record!.RecordType, Record);
        // Lets listeners of EditComplete know when the edit screen closes.
        message.Hidden += OnEditScreenHide;
        await message.Show();
    }

    private async Task View()
    {
        // A non-dialog screen whose message is missing or not showing opens the edit screen
        // instead.
        if (!IsDialog && (Message is null || Message?.IsShowing == false))
        {
            await ShowEdit();
            return;
        }

        // A dialog whose message forbids non-modal navigation does nothing.
        if (IsDialog && (Message?.PreventNonModalNavigation ?? false)) return;

        // Dialogs other than workspace-details and geometry-details dialogs open the workspace as
        // a dialog; everything else opens the full workspace host.
        IWorkspaceMessage msg = IsDialog && Message is not WorkspaceDetailsMessage and not RecordGeometryDetailsMessage and not null
            ? new WorkspaceHostDialogMessage(Record)
            : new WorkspaceHostMessage(Record);

        if (App.Platform != ApplicationPlatform.Windows && msg is WorkspaceHostMessage hostMessage)
        {
            // Off Windows the full workspace host opens without animation.
            hostMessage.Animation = AnimationType.None;
        }

        if (Message is not null)
        {
            // The current screen is hidden before the workspace is shown.
            await Message.Hide();
        }

        await msg.Show();
    }
}
