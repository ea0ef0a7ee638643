#nullable enable
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

/// <summary>
/// ViewModel for showing recordTypes in context the <see cref="Origin"/> record
/// </summary>
public class ContextualRecordTypesViewModel : ViewModelBase
{
    public ContextualRecordTypesViewModel(Record origin, IProjectStorage storage, ILogger logger) : this(storage, logger)
    { Origin = origin; }

    public ContextualRecordTypesViewModel(IProjectStorage storage, ILogger logger) : base(logger)
    {
        Storage = storage;
        // The storage is assumed to already have an App when this view model is built.
        App = storage.App!;
        Storage.DataChanged += OnDataChanged;
    }

    public Record? Origin { get; }
    protected IProjectStorage Storage { get; }
    protected IApplication App { get; }

    public RecordType? OriginRecordType => Origin?.RecordType;

    public bool LimitToGeoSpatialForms { get; set; }
    public bool LimitToTaskForms { get; set; }

    private AsyncRelayCommand? _addRelatedCommand;
    public AsyncRelayCommand AddRelatedCommand => _addRelatedCommand ??= new(ShowAddRelatedDialog);

    private Dictionary<string, Trait>? _geoSpatialTraits;
    private DateTime _lastTraitFetch;
    private IList<RecordType>? _relatedRecordTypes;
    private List<RecordType>? _relatedGeoSpatial;
    private ICollection<RelatedRecordTypeViewModel>? _relatedViewModels;

    /// <summary>
    /// Three-state result. True means related types are known to exist, false means it is
    /// definitely known there are none, and null means this cannot be told yet because the caches
    /// are not filled.
    /// </summary>
    public bool? HasRelatedRecordTypes
    {
        get
        {
            // If we know any are related, no need to check anything else
            if (_relatedRecordTypes?.Count > 0)
                return true;
            // Geospatial types are counted too, since they may be filled through their own fetch.
            if (_relatedGeoSpatial?.Count > 0)
                return true;

            // If we're adding something new at the top-level of storage, we know there's always plenty of recordTypes to add
            if (Origin is null && _relatedRecordTypes is null)
                return true;

            if (_relatedRecordTypes?.Count > 0)
                return true;

            // If the view model hasn't been fully initialized yet and there are no record types found, that doesn't necessarily mean there are no relationships
            if (_relatedViewModels?.Count == 0)
            {
                // If there are no record types at all in the project, that's definitive
                if (_relatedRecordTypes?.Count == 0)
                    return false;
            }
            return null;
        }
    }

    private void OnDataChanged(object? sender, DataObjectChangedEventArgs e)
    {
        // Only record type changes affect the cached lists. Other data changes keep them.
        if (e.ChangedTypesInclude<RecordType>())
        {
            InvalidateRecordTypeCaches();
        }
    }

    private void InvalidateRecordTypeCaches()
    {
        // The related view models are owned by this instance, so they are disposed before the
        // reference is dropped.
        if (_relatedViewModels is not null)
        {
            foreach (var model in _relatedViewModels)
                model.Dispose();
        }
        _relatedRecordTypes = null;
        _relatedGeoSpatial = null;
        _relatedViewModels = null;

        // Listeners re-query HasRelatedRecordTypes, which now returns null or true until the lists
        // are fetched again.
        OnPropertyChanged(nameof(HasRelatedRecordTypes));
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // Unsubscribing keeps the long-lived storage from holding this view model alive and
            // calling it after disposal.
            Storage.DataChanged -= OnDataChanged;

            if (_relatedViewModels is not null)
            {
                foreach (var model in _relatedViewModels)
                    model.Dispose();
            }
        }
    }

    /// <summary>
    /// Shows a window that allows the user to select which recordTypes to add from a list of related recordTypes
    /// </summary>
    /// <returns></returns>
    public Task ShowAddRelatedDialog() => ShowRelatedFormSelector(LimitToGeoSpatialForms, LimitToTaskForms);

    /// <summary>
    /// Shows a window that allows the user to select which recordTypes to add from a list of related recordTypes
    /// </summary>
    /// <param name="limitToGeoSpatial">True to limit the selection to only geo-spatial recordTypes, otherwise false</param>
    /// <param name="limitToTaskRecordTypes">True to limit the selection to only task recordTypes, otherwise false</param>
    /// <returns></returns>
    public async Task ShowRelatedFormSelector(bool limitToGeoSpatial, bool limitToTaskRecordTypes)
    {
        ICollection<RecordType> forms;
        if (limitToGeoSpatial)
        {
            forms = await FetchRelatedGeoSpatialRecordTypes()
                ;
        }
        else
        {
            forms = await FetchRelatedRecordTypes();
        }

        if (limitToTaskRecordTypes)
        {
            // Record types without MetaData are excluded, because only an explicit IsTask of true
            // passes.
            List<RecordType> fixedList = new();
            foreach (var form in forms)
            {
                if (form.MetaData?.IsTask != true)
                    continue;
                fixedList.Add(form);
            }
            forms = fixedList;
        }

        if (forms.Count == 0)
        {
            // When filtering leaves nothing but related view models exist, those view models'
            // record types are offered instead of showing the warning. This applies only to a
            // non-subsection origin.
            if (_relatedViewModels?.Count > 0 && Origin is not null && !OriginRecordType!.IsSubsection)
            {
                // There's only a single recordType and it's the origin recordType, so there's just no relationships exist if it can't be a subsection
                // instead of showing an error message that could give the wrong impression, just show the option for the only form
                forms = _relatedViewModels
                    .Select(f => f.RecordType)
                    .ToArray();

            }
            else
            {
                Logger.LogWarning("Could not find any related recordTypes");
                await ToastNotification.ShowWarning(StringResources.ContextualRecordTypes_NoRelevantRecordTypesFound);
                return;
            }
        }
        await ShowRecordTypeSelector(forms.ToArray());
    }

    /// <summary>
    /// Event that allows the viewControl to handle showing the form instead of the viewModel
    /// This is useful for opening recordTypes in other panels, such as opening a new window to the side of the current window
    /// Using this event allows the view model to still process the form, such as saving changes and raising events, but not
    /// need to directly open the form.
    /// </summary>
    public event EventHandler<PreviewRecordTypeSelectorEventArgs>? PreviewRecordTypeSelection;

    /// <summary>
    /// Uses the <see cref="PreviewRecordTypeSelection"/> event when a form is selected if the event was configured,
    /// otherwise saves changes and raises events
    /// </summary>
    /// <param name="forms">Which form(s) to choose from</param>
    /// <returns></returns>
    private Task ShowRecordTypeSelector(params RecordType[] forms) => ShowRecordTypeSelector(true, forms);

    protected internal async Task ShowRecordTypeSelector(bool allowTemplateEditing, params RecordType[] forms)
    {
        // Copy of the offered forms, so entries can be removed below without changing the array
        // that was passed in.
        var form = forms.ToList();

        if (forms.Length == 1)
        {
            // If there's only 1 form to load, show it directly instead of forcing the user to select it from a list
            var formToLoad = forms.First();
            if (OriginRecordType != null)
            {
                // Child record types related to the origin's type stand in for the single form, so
                // the user can choose among them.
                var childForms = (await Storage!.GetChildRecordTypesWithRelationship(formToLoad, OriginRecordType)).ToArray();
                if (childForms.Length != 0)
                {
                    // If this recordType has a relationship to itself (so sub sections) let the user
                    // choose which one to show
                    forms = childForms;
                    form = childForms.ToList();
                }
                else if (!allowTemplateEditing)
                {
                    // If there aren't anymore subsection forms and the user can't edit the recordTypes and it already created
                    // one new record for this form, we know the user has selected all the subsections they can from this recordType
                    // So we're finished
                    Logger.LogDebug($"Only 1 record type {formToLoad.Name} exists but still showing record selector");
                    // With no child types and no template editing, there is nothing left to
                    // choose, so the form opens directly and the selector and its events are
                    // skipped.
                    await ShowNewFormScreen(formToLoad);
                    return;
                }
            }
        }


        if (_relatedViewModels is not null)
        {
            // Each related view model must be loaded before CanAddRelationships is meaningful.
            // Types it rejects are removed by RecordType from the offered list. Types with no view
            // model are kept.
            foreach (var child in _relatedViewModels!)
            {
                if (!child.IsLoaded)
                    await child.LoadAsync();
                if (!child.CanAddRelationships)
                    form.Remove(child.RecordType);
            }
        }

        if (form.Count == 0)
        {
            // None of the record types allow adding new relationships
            await UserNotification.ShowWarning(
                string.Format(StringResources.ContextualRecordTypes_TypeDoNotSupportAddingNewRelationships, OriginRecordType?.Name),
                StringResources.ContextualRecordTypes_CannotCreateNewRelatedRecord);

            // Listeners of RecordTypeSelectionCompleted are still told the selection finished,
            // with no record type, so they are not left waiting.
            await RaiseRecordTypeSelected(new(null, false));
        }
        else
        {
            var msg = new RecordTypeSelectorMessage(form, false)
            {
                Origin = Origin,
                IncludeSubsectionForms = forms.All(f => f.IsSubsection),
                AllowTemplateEditing = true,
                AllowQuickCapture = true
            };

            // Subscribe to the hidden event to know when the form was selected
            var arg = new PreviewRecordTypeSelectorEventArgs(msg);

            // Requires named function so it can be unsubscribed
            // This function opens the selected record type and raises events for us, even if a preview event is subscribed
            async void localHiddenFunction(object? o, AsyncEventArgs args)
            {
                // If no record type was selected, the selector may only be hidden
                // while another view is shown, so keep listening in that case
                var recordTypeMsg = arg.Msg;
                // Hidden can fire more than once for the same selector. The handler unsubscribes
                // only once the outcome is final: a selection was made, or the selector closed
                // with no pending new or edit record type message.
                if (recordTypeMsg.Selected is not null)
                {
                    recordTypeMsg.Hidden -= localHiddenFunction;
                    // If the quick capture form was selected, push to the viewControl to open
                    // the recordType immediately right here instead of the view model
                    if (recordTypeMsg.QuickCaptureSelected)
                    {
                        // Quick capture is handed to the view through ShortcutRecordTypeSelected.
                        // The new-record screen is not opened here in that case.
                        ShortcutRecordTypeSelected?.Invoke(this, new(recordTypeMsg.Selected, false));
                        return;
                    }

                    // Listeners of RecordTypeSelectionCompleted (the map starts capture) may take
                    // the selection; otherwise the form opens. Inside HandleAsync, whoever raised
                    // Hidden waits for it.
                    await args.HandleAsync(async () =>
                    {
                        var selected = new RecordTypeSelectionCompletedEventArgs(recordTypeMsg.Selected!, false);
                        await RaiseRecordTypeSelected(selected).ConfigureAwait(false);
                        if (!selected.Handled)
                        {
                            await ShowNewFormScreen(recordTypeMsg.Selected!).ConfigureAwait(false);
                        }
                    }).ConfigureAwait(false);
                }
                else if (recordTypeMsg.EditRecordTypeMessage is null && recordTypeMsg.NewRecordTypeMsg is null)
                {
                    recordTypeMsg.Hidden -= localHiddenFunction;
                    Logger.LogDebug("No record type selected when selector was hidden");
                    await RaiseRecordTypeSelected(new(null, false));
                }
                else
                {
                    Logger.LogWarning("Record type selector was hidden preliminarily");
                }
            }
            msg.Hidden += localHiddenFunction;

            // A subscriber may take over the selector. It can set Handled, swap in its own
            // message, or supply a HandlingTask that is awaited before Handled is read.
            RaisePreviewRecordTypeSelection(arg);
            if (arg.HandlingTask is not null)
            {
                // Wait for the event's subscriber to signal they're finished.
                await arg.HandlingTask;
            }

            if (arg.Handled)
            {
                Logger.LogInformation("Record Type selector was handled externally");
            }
            else
            {
                // A message replaced by the subscriber is the one shown. The Hidden handler reads
                // arg.Msg, so it follows the replacement as well.
                if (arg.Msg is not null)
                {
                    msg = arg.Msg;
                }

                // No handler subscribed to the event to do something special with the form - just open it
                await msg.Show().ConfigureAwait(false);
            }
        }

    }

    /// <summary>
    /// Raised when a recordType is selected for use within the selector to add a child record
    /// </summary>
    public event EventHandler<RecordTypeSelectionCompletedEventArgs>? RecordTypeSelectionCompleted;

    public event EventHandler<RecordTypeSelectionCompletedEventArgs>? ShortcutRecordTypeSelected;

    public async Task<ICollection<RecordType>> FetchRelatedGeoSpatialRecordTypes()
    {
        // This cache is cleared only in InvalidateRecordTypeCaches, which runs on record type
        // changes. Trait-only changes leave a previously computed list in place.
        if (_relatedGeoSpatial is not null)
            return _relatedGeoSpatial;

        var all = await FetchRelatedRecordTypes();

        Logger.LogDebug($"Determining which related {OriginRecordType?.Name} recordTypes are geospatial");
        // The full related list is filtered, so the geospatial result is always a subset of
        // FetchRelatedRecordTypes plus any qualifying child record types.
        var geospatialFormsOnly = all;
        var geospatialTraits = await GetGeoSpatialTraits();
        var data = await GetGeospatialRecordTypes(geospatialFormsOnly, geospatialTraits);

        _relatedGeoSpatial = data;
        Logger.LogDebug($"{data.Count} geospatial recordTypes relate to {OriginRecordType?.Name}");
        return _relatedGeoSpatial;
    }

    private async Task<IReadOnlyDictionary<string, Trait>> GetGeoSpatialTraits()
    {
        // The trait cache is keyed on Storage.LastLocalChange, so any local change to storage, not
        // only a record type change, makes the next call query the geospatial traits again.
        if (_geoSpatialTraits is not null && Storage.LastLocalChange == _lastTraitFetch)
            return _geoSpatialTraits;

        _lastTraitFetch = Storage.LastLocalChange;

        var traits = await Storage.GetTraits(new TraitQuery() { DataType = DataType.GeoSpatial });

        // Traits are keyed by Id so that GetGeoSpatialType can look up each record type trait's
        // TraitId directly. Duplicate Ids would make ToDictionary throw.
        _geoSpatialTraits = traits.ToDictionary(t => t.Id);
        Logger.LogDebug($"Fetched {_geoSpatialTraits.Count} geospatial traits");
        return _geoSpatialTraits;
    }

    private async Task<List<RecordType>> GetGeospatialRecordTypes(IEnumerable<RecordType> relatedRecordTypes, IReadOnlyDictionary<string, Trait> geoSpatialTraits)
    {
        var relatedGeoSpatial = new List<RecordType>();

        // We can short circuit everything's we don't have traits on our end, so nothing in the remote could be geospatial
        if (geoSpatialTraits.Count == 0)
            return relatedGeoSpatial;

        foreach (var form in relatedRecordTypes)
        {
            var isGeoSpatial = await HasGeoSpatialTraits(form, geoSpatialTraits);

            if (isGeoSpatial)
            {
                relatedGeoSpatial.Add(form);
            }
            else
            {
                // A record type that is not geospatial itself can still contribute its child
                // record types that relate to the origin's type. Each of those is checked the same
                // way, so the search goes down level by level.
                if (Origin != null)
                {
                    // Check the child record types related to the origin as well
                    var childForms = await Storage.GetChildRecordTypesWithRelationship(form, Origin.RecordType);
                    if (childForms.Count > 0)
                    {
                        var geoForms = await GetGeospatialRecordTypes(childForms, geoSpatialTraits);
                        relatedGeoSpatial.AddRange(geoForms);
                    }
                }
            }
        }

        return relatedGeoSpatial;
    }

    public async Task<GeoSpatialValueTypes?> GetGeoSpatialType(RecordType recordType,
        IReadOnlyDictionary<string, Trait>? geoSpatialTraits = null)
    {
        // Callers that loop over many record types pass the dictionary in, so the trait query and
        // cache check run once rather than once per record type.
        geoSpatialTraits ??= await GetGeoSpatialTraits();

        var allTraitsForForm = await Storage.GetRecordTypeTraits(recordType);

        foreach (var trait in allTraitsForForm)
        {
            if (geoSpatialTraits.ContainsKey(trait.TraitId))
                return (GeoSpatialValueTypes)(geoSpatialTraits[trait.TraitId].ValueType ?? 0);
        }

        return null;
    }

    private async Task<bool> HasGeoSpatialTraits(RecordType recordType, IReadOnlyDictionary<string, Trait> geoSpatialTraits)
    {
        return (await GetGeoSpatialType(recordType, geoSpatialTraits)) is not null;
    }

    /// <summary>
    /// Shows a new form to the user for editing for data entry
    /// </summary>
    /// <param name="recordType">The recordType to open to</param>
    /// <returns></returns>
    private async Task ShowNewFormScreen(RecordType recordType)
    {
        EditRecordMessage msg = GetNewRecordTypeScreenMessage(recordType);

        await msg.Show().ConfigureAwait(false);
    }

    public EditRecordMessage GetNewRecordTypeScreenMessage(RecordType recordType, Record? recordToEdit = null)
    {
        // Only a brand-new record from a context with an origin gets the origin prefilled as a
        // relationship field.
        var msg = new EditRecordMessage(recordType, recordToEdit);
        if(Origin is not null)
        {
            msg.PrepopulatedRecords = new List<EditRecordMessage.PrepopulatedRelationshipField?>()
            {
                new EditRecordMessage.PrepopulatedRelationshipField(Origin, null)
            };
        }

        // Requires named function so it can be unsubscribed
        async void localHiddenFunction(object? o, AsyncEventArgs args)
        {
            // The handler unsubscribes on the first Hidden, so the follow-up work below runs at
            // most once per message.
            msg.Hidden -= localHiddenFunction;
            if (msg.Saved && msg.SavedRecord is not null)
            {
                // If we're editing a subsection record, that's done by the
                // user, so don't address the parent at all unless assumptions have been made

                bool saveOriginAfter = false;
                void AssumeSaveOrigin() => saveOriginAfter = true;

                // Subsection types always trigger an origin save. Other types trigger one only if
                // some link trait on the origin accepts this record type or its descendants.
                if (recordType.IsSubsection)
                {
                    // Subsection records generally should be linked to their parent subsections, but
                    // link traits between subsections may require the origin record to also be saved
                    // again to refresh UI views of its relationship data
                    AssumeSaveOrigin();
                }
                else if (Origin != null)
                {
                    var recordData = await Origin!.FetchRecordData();
                    var link = recordData.OfType<RecordData<LinkTraitData>>().FirstOrDefault(d => d.TraitData.AllowsAnyOfTraitRecordTypesOrDescendants(recordType));
                    if (link is not null)
                        AssumeSaveOrigin();
                }

                // Edits of existing records never touch the origin. Only a newly created record
                // with an origin saves it again.
                if ((Origin is not null && recordToEdit is null) && saveOriginAfter)
                {
                    // If this record is linked to a subsection link on the origin, save
                    // it to update that link
                    // (When a record links itself using a subsection link, we have to save the origin record again to
                    //  ensure the UI is properly refreshed. Do that here)
                    // So just "update" the origin record to reload it
                    await args.HandleAsync(() => SaveSubsectionLinkToOrigin(msg.SavedRecord).AsTask());
                }
                // AddComplete is raised for every saved close, edits included. RecordCreated is
                // raised only for new records.
                AddComplete?.Invoke(this, EventArgs.Empty);
                if (!msg.IsEdit)
                    RecordCreated?.Invoke(this, recordType);
            }
        }

        msg.Hidden += localHiddenFunction;

        return msg;
    }

    private async ValueTask SaveSubsectionLinkToOrigin(Record linkedRecord)
    {
        // If we added a subsection link record, it's being populated from a link
        // on the origin record - we need to save into that link still

        if (linkedRecord.SubsectionParentId == null)
        {
            // First, need to mark the parent subsection record id so the origin record will find this
            // record as a subsection after it's saved (due to an oddity with trait data not updating its values
            // this won't be corrected until the record is loaded again from the storage, but that doesn't refresh the UI
            // It will error and require manual sync to fix that upon next startup).
            // So set the linkedRecord value to the origin id, if this is an edit and that's already set
            // we don't need to call update on it
            await Storage.Update(linkedRecord with { SubsectionParentId = Origin!.Id });
        }

        // Only the first subsection link trait on the origin's type is considered.
        var subsectionTrait = (await OriginRecordType!.FetchRecordTypeTraits()).FirstOrDefault(t => (LinkValueTypes?)t.Trait.ValueType is LinkValueTypes.Subsection or LinkValueTypes.Subsections);
        if (subsectionTrait is not null)
        {
            switch ((LinkValueTypes?)subsectionTrait.Trait.ValueType)
            {
                case LinkValueTypes.Subsection:
                    // If it was an 'All' subsection link, the parent record will only use
                    // one trait and we know what it is and can update it directly
                    await Storage!.Update(Origin!.With(subsectionTrait, new LinkTraitData(subsectionTrait.Trait)));
                    break;

                case LinkValueTypes.Subsections:
                    // If it was a 'visible' subsection link, the parent record will use two traits
                    // and we don't know which one to update since it was the link itself that's not part of this subsection
                    break;
                default: break;
            }
        }
    }

    /// <summary>
    /// Raised when the screen to add a new record is closed
    /// </summary>
    public event EventHandler? AddComplete;

    /// <summary>
    /// Raised when a record record is created
    /// This allows the subsection selector to track which subsections were created while it's open to
    /// validate how many to allow and to open additional screens if necessary
    /// if the new record wasn't one of the ones we're listening for, it can be ignored
    /// </summary>
    public event EventHandler<RecordType>? RecordCreated;

    public async Task<ICollection<RelatedRecordTypeViewModel>> FetchRelatedFormViewModels(ScreenChangeMessage? host = null)
    {
        if (_relatedViewModels is not null)
            return _relatedViewModels;

        var newlyCreatedRelatedViewModels = new List<RelatedRecordTypeViewModel>();
        if (OriginRecordType is not null)
        {
            // New RecordTypes could be either
            // 1 - Sub Sections of the Origin, or
            // 2 - another forms pointed at Origin

            // For optimization, load all the subsection links in one shot since we only need the
            // RecordType, not the record itself
            var subsectionTraits = await Storage.GetRecordTypeTraits(OriginRecordType);
            // Subsection traits come from one query on the origin's type and are shared by every
            // related view model's context.
            var subsections = subsectionTraits.Where(t => t.IsSubSection()).ToList();

            // And all the relationship's that exist
            var relationshipResults = await Storage.GetRelationships(OriginRecordType);

            if (relationshipResults.RelatedForms is null)
                return null!;

            foreach (var linkedRecordType in relationshipResults.RelatedForms)
            {
                // Because of relationship constraints, multiple fields could
                // successfully link two RecordTypes, so collect every field
                // whose RecordType descends from the linked RecordType
                var relevantLinks = new List<RecordTypeTrait>();
                // A linked trait counts when its record type descends from the linked record type.
                // For example, two traits on different descendants would give relevantLinks.Count
                // of 2, which is only logged.
                foreach (var link in relationshipResults.ReferencedFormTraits)
                {
                    if (await Storage.IsDescendent(link.RecordType, linkedRecordType.Id))
                        relevantLinks.Add(link);
                }

                if (relevantLinks.Count == 0)
                {
                    Logger.LogWarning($"No relationship fields found linking {OriginRecordType.Name} to {linkedRecordType.Name}");
                }
                else if (relevantLinks.Count > 1)
                {
                    Logger.LogDebug($"{relevantLinks.Count} fields relate {linkedRecordType.Name} to {OriginRecordType.Name}");
                }

                // A view model is still created when no relevant links are found; only a warning
                // is logged.
                var ctx = new RelatedRecordTypeContext(Origin, subsections, linkedRecordType, relevantLinks);
                newlyCreatedRelatedViewModels.Add(new RelatedRecordTypeViewModel(linkedRecordType, Storage, this, host, ctx));
            }
        }
        else
        {
            // Without an origin, every root record type gets a view model with no context.
            var forms = await FetchRelatedRecordTypes();
            foreach (var form in forms)
            {
                newlyCreatedRelatedViewModels.Add(new RelatedRecordTypeViewModel(form, Storage, this, host, null));
            }
        }

        // The cached list is returned as is to later callers until InvalidateRecordTypeCaches
        // clears it.
        _relatedViewModels = newlyCreatedRelatedViewModels;
        return newlyCreatedRelatedViewModels;
    }
    
    public async Task<IList<RecordType>> FetchRelatedRecordTypes()
    {
        if(_relatedRecordTypes is not null)
            return _relatedRecordTypes;

        if (OriginRecordType == null)
        {
            // Assume we're creating a new project from a blank form/project, so all forms are related
            var forms = await Storage.GetRootRecordTypes();
            // With no origin, every root record type is treated as related. This result is cached
            // like the related list.
            return _relatedRecordTypes = [.. forms];
        }
        else
        {
            var relatedForms = await Storage.GetRelatedRecordTypes(OriginRecordType);

            _relatedRecordTypes = new List<RecordType>();
            foreach (var form in relatedForms)
            {
                // IsSubsection is not part of the record type table, so have to query another table
                if (form.IsSubsection && await IsSubsectionOf(form, Origin))
                    continue;

                _relatedRecordTypes.Add(form);
            }

            OnPropertyChanged(nameof(HasRelatedRecordTypes));
            return _relatedRecordTypes;
        }
    }

    public static Task<bool> IsSubsectionOf(RecordType recordType, Record? origin)
    {
        // Origin must be set. This is only reached when OriginRecordType is non-null, which
        // implies Origin is non-null.
        return Task.FromResult(recordType.SubsectionParentId == origin!.RecordTypeId);
    }


    protected virtual async Task RaiseRecordTypeSelected(RecordTypeSelectionCompletedEventArgs e)
    {
        RecordTypeSelectionCompleted?.Invoke(this, e);
        // Subscribers may attach a HandlingTask while being invoked. It is awaited so the caller
        // resumes only after they finish.
        if (e.HandlingTask is not null)
            await e.HandlingTask;
    }

    protected virtual void RaisePreviewRecordTypeSelection(PreviewRecordTypeSelectorEventArgs e)
    {
        PreviewRecordTypeSelection?.Invoke(this, e);
    }
}
