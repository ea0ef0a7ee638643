/*
 * Tracks how many records of one record type relate to an origin record, and whether the user may
 * add a relationship by creating a new record or by linking existing ones. The constructor stores
 * the context and subscribes to storage data changes and bulk-operation messages. LoadAsync must
 * run first: it counts related records, loads the type's traits, and finds relationship fields
 * when the context gave none. It then decides linkability and visibility. Data-change handlers
 * stay idle until IsLoaded is set, then recount and recheck linkability. AddRelationship opens
 * either a multi-select search dialog or the create-new flow; search results come back through
 * OnSearchResultSelected, which picks a relationship field and adds the link.
 */
using CommunityToolkit.Mvvm.Input;
using GARRINIX.Geometry;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel.Messaging;
using Galsanex.ViewModel.Workspaces;
using Microsoft.Extensions.Logging;
using Mvvm.Core;
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Reactive.Disposables;
using Galsanex.ViewModel.Messaging;
using System.Globalization;
using Galsanex.ViewModel.Map;
using Mvvm.Core.Notification;
using Galsanex.Storage.Model.MetaData;
using DorneBex.DataSync.Model;

namespace Galsanex.ViewModel;

public partial class RelatedRecordTypeViewModel : RelatedDataViewModel, ISearchViewModelParent
{
    /// <summary>
    /// Null until LoadAsync fills it. Several methods treat null as "not loaded": GetGeometryType
    /// loads on null, and the first data-change scenario is skipped on null.
    /// </summary>
    private List<RecordTypeTrait>? _allRecordTypeTraits;
    private long _relatedDataCount;
    /// <summary>
    /// Created on the first linking dialog and reused by every later one, so its filter options
    /// persist between dialogs.
    /// </summary>
    private SearchViewModel? _linkedSearchViewModel;
    /// <summary>
    /// Null means linkability could not be determined, because no relationship fields were known.
    /// Most readers treat null as false.
    /// </summary>
    private bool? _isExistingItemLinkable;
    /// <summary>
    /// The search dialog shown most recently; it is set only by ShowLinkedSearchDialog and kept
    /// after that dialog closes. Its TargetRelationship is reused when prepopulating a new record
    /// and when matching a result to a field. It is null if no dialog was ever shown.
    /// </summary>
    private SearchDialogMessage? _searchMessage;
    private ICollection<RecordTypeTrait>? _relationshipFields;

    public RelatedRecordTypeViewModel(
        RecordType recordType,
        IProjectStorage storage,
        ContextualRecordTypesViewModel contextualRecordTypes,
        ScreenChangeMessage? hostedDialogMessage = null,
        RelatedRecordTypeContext? context = null)
        : base(recordType.Name.Pluralize(),
            recordType.GetIcon(),
            recordType.Color,
            null,
            null,
            hostedDialogMessage?.Type == ScreenRequestType.Modal)
    {
        Context = context;
        Storage = storage;
        OverrideLogger(Storage.Logger);
        RecordType = recordType;
        // The setter runs DetermineSubsectionState, which reads Context (through OriginRecord) and
        // RecordType. Both must therefore be assigned above this line.
        RelationshipFields = context?.ExternalRelationshipTraits;
        ContextualRecordTypes = contextualRecordTypes;
        HostedDialog = hostedDialogMessage;

        // Removed again in Dispose; the handler ignores events until LoadAsync has completed.
        Storage.DataChanged += OnStorageDataChanged;
        WeakReferenceMessenger.Default.RegisterSafe<BulkOperationCompletedMessage>(this, WhenBulkOperationCompletes);
        // Ties a disposable to this view model so that disposing it unregisters every messenger
        // registration made for this recipient, including the one above.
        Disposable.Create(() => WeakReferenceMessenger.Default.UnregisterAll(this)).DisposeWith(this);
    }

    #region Properties

    public ScreenChangeMessage? HostedDialog { get; }

    public Record? OriginRecord => Context?.Origin;

    public RelatedRecordTypeContext? Context { get; }

    public IProjectStorage Storage { get; }

    public override bool ShowRecordData => false;

    public RecordType RecordType { get; }

    public ICollection<RecordTypeTrait>? RelationshipFields
    {
        get => _relationshipFields;
        private set
        {
            if (!Equals(value, _relationshipFields))
            {
                _relationshipFields = value;
                OnPropertyChanged();
            }

            // Runs even when the value is unchanged, so assigning the same collection still
            // recomputes the subsection flags.
            DetermineSubsectionState();
        }
    }

    /// <summary>
    /// May be null; without it the create flow skips the record type selector and creates a record
    /// of RecordType directly.
    /// </summary>
    private ContextualRecordTypesViewModel? ContextualRecordTypes { get; }

    // Indicates whether there's an add button on the UI
    public override bool CanAddRelationships
    {
        get
        {
            // Can't modify relationships inherited from another form
            if (IsSubsectionParent) { return false; }

            // Tabs can only have relationships with lists
            if (IsSubsectionTab && !IsSubsectionList)
            {
                return false;
            }

            // Fields with NewOnly option can't be modified on existing records
            if (IsRelationshipLimitedToNewOnly())
            {
                // When every relationship field is new-only, adding is allowed only if linkability
                // is known to be true. An undetermined (null) linkability counts as false here.
                return IsExistingItemLinkable.GetValueOrDefault();
            }

            // Default to add relationship operation being allowed
            return true;
        }
    }

    public override string DisplayValue
    {
        get
        {
            string value;

            // Worked cases: a subsection parent with one related record shows the view-parent
            // text. A count of 0 that can be added to shows a click-to-add text, with the "or
            // link" variant when linkability is true. A count of 0 that cannot be added to falls
            // through to the plural text with 0. Seven records give the plural text formatted with
            // 7.
            if (IsSubsectionParent && RelatedDataCount == 1)
            {
                value = Properties.StringResources.Related_ViewParent;
            }
            else if (RelatedDataCount == 0 && CanAddRelationships)
            {
                value = IsExistingItemLinkable.GetValueOrDefault()
                    ? Properties.StringResources.Related_ClickToAddOrLink
                    : Properties.StringResources.Related_ClickToAdd;
            }
            else if (RelatedDataCount == 1)
            {
                value = string.Format(CultureInfo.CurrentCulture, Properties.StringResources.RecordMultiSelect_RecordText, RelatedDataCount);
            }
            else
            {
                value = string.Format(CultureInfo.CurrentCulture, Properties.StringResources.RecordMultiSelect_RecordsText, RelatedDataCount);
            }

            return value;
        }
    }

    /// <summary>
    /// Indicates whether the relationship to related records is limited to new records only.
    /// Is null until it has been determined.
    /// </summary>
    public bool? NewOnlyRelationship { get; private set; }

    public long RelatedDataCount
    {
        get => _relatedDataCount;
        private set
        {
            // DisplayValue depends on the count, so it is re-announced only when the count
            // actually changed.
            if (SetProperty(ref _relatedDataCount, value))
            {
                OnPropertyChanged(nameof(DisplayValue));
            }
        }
    }

    /// <summary>
    /// Set true only at the very end of LoadAsync. It gates data-change handling and lets
    /// IsNewOnlyRelationship and GetGeometryType load on demand.
    /// </summary>
    public bool IsLoaded { get; private set; }

    // Indicates if this record type is the parent of the open form - the form's drivers (which will chain previous drivers)
    public bool IsSubsectionParent { get; private set; }
    // Indicates if this record type's subsection is a tab on form
    public bool IsSubsectionTab { get; private set; }
    // Indicates if this record type's subsection is a list on form
    public bool IsSubsectionList { get; private set; }

    #endregion

    /// <summary>
    /// Works out from the context how this record type sits under the open form: as the form's
    /// subsection parent, or as a subsection the form shows as a tab, which is a list when it is a
    /// related table.
    /// </summary>
    private void DetermineSubsectionState()
    {
        // True when the origin record's type names this record type as its subsection parent. A
        // null origin or null record type compares as null, which gives false.
        IsSubsectionParent = OriginRecord?.RecordType?.SubsectionParentId == RecordType.Id;

        // A subsection trait matches when either it or its underlying trait relates to this record
        // type. A null context or null trait list yields an empty list, so both flags below become
        // false.
        var subsectionTraits = Context?.OriginSubsectionTraits?
            .Where(t => t.RelatedRecordTypeId == RecordType.Id || t.Trait?.RelatedRecordTypeId == RecordType.Id)
            .ToList() ?? [];
        IsSubsectionTab = subsectionTraits.Count > 0;
        // The list flag can only be true when the tab flag is, since both come from the same
        // filtered traits.
        IsSubsectionList = subsectionTraits.Any(t => t.Trait?.ValueType == (int)LinkValueTypes.RelatedTable);
    }

    /// <summary>
    /// True when every relationship field takes new records only, so existing records are never
    /// linked.
    /// </summary>
    private bool IsRelationshipLimitedToNewOnly()
        => RelationshipFields is { Count: > 0 } fields
           && fields.All(f => (f.MetaData?.RelationshipMetaData ?? f.Trait?.MetaData?.RelationshipMetaData)?.NewRecordsOnly == true);

    #region Methods

    protected override void Dispose(bool disposing)
    {
        // Messenger registrations are released by the disposable created in the constructor; only
        // the storage event is detached here.
        base.Dispose(disposing);

        if (disposing)
        {
            Storage.DataChanged -= OnStorageDataChanged;
        }
    }

    /// <summary>
    /// Linkability is recomputed before the count after a bulk operation. Being async void, any
    /// exception that HandleAsync lets through is not observed by the sender.
    /// </summary>
    private async void WhenBulkOperationCompletes(object recipient, BulkOperationCompletedMessage message)
    {
        await message.HandleAsync(async () =>
        {
            IsExistingItemLinkable = await DetermineIfExternalRelationshipsSupportLinking();

            await InvalidateRelatedDataCount();
        });
    }

    private void OnStorageDataChanged(object? sender, DataObjectChangedEventArgs e)
    {
        // Changes are ignored before LoadAsync completes and while storage reports a pending
        // transaction. Otherwise the work is queued on the event args instead of running inside
        // the event.
        if (!IsLoaded || Storage.HasPendingTransaction()) { return; }

        e.AddHandlingTask(() => InvalidateRelationStateOnDataChange(e));
    }

    /// <summary>
    /// Three scenarios are tried in order, and the first one that applies ends the method. Scenario
    /// 2 returns whenever all fields are new-only, so scenario 3 never runs in that case.
    /// </summary>
    private async Task InvalidateRelationStateOnDataChange(DataObjectChangedEventArgs e)
    {
        // Scenario 1: The data change may have made existing records linkable
        if (_allRecordTypeTraits != null &&
            !(_isExistingItemLinkable ?? false))
        {
            // Find a relationship field on the parent that is qualified by the data change
            var matchingField = _allRecordTypeTraits
                .Where(f => f.Trait.DataType == DataType.Link)
                .Where(f => e.DataObjects.OfType<RecordData>().Any(r =>
                    r.Trait.Id == f.TraitId &&
                    r.DisplayValue == OriginRecord?.Name))
                .FirstOrDefault();

            if (matchingField is { } &&
                await CountLinkableRecords(matchingField) > 0)
            {
                // Writes the field, not the property, so no change notification is raised and the
                // add button state is not recomputed here.
                _isExistingItemLinkable = true;
                Logger.LogDebug("Contextual form indicated behavior is linkable after data change. Field: {Field} ", matchingField.Trait.Name);
                return;
            }
        }

        // Scenario 2: New-Only was asserted and it got triggered by this data change
        if (IsRelationshipLimitedToNewOnly())
        {
            // A changed Record counts when it is of this type, or of a type whose group parent is
            // this type.
            var matchingNewRecords = e.DataObjects.OfType<Record>().Any(r => r.RecordTypeId == RecordType.Id || r.RecordType.GroupParentId == RecordType.Id);

            if (matchingNewRecords)
            {
                // Queues a second handling task on the same event args, which recounts only if one
                // of the changed links belongs to a descendant record of this type.
                e.AddHandlingTask(() => InvalidateRelatedDataCountIfNeeded(e.DataObjects.OfType<Link>()));
            }

            return;
        }

        // Scenario 3: Relationships were changed and the change is relevant
        foreach (var relationship in e.DataObjects.OfType<Link>())
        {
            if (await IsRelevantRelationship(relationship))
            {
                // Get a more accurate tally and toggle settings
                await InvalidateRelatedDataCount();
                IsExistingItemLinkable = await DetermineIfExternalRelationshipsSupportLinking();
                return;
            }
        }
    }

    private async Task<bool> IsRelevantRelationship(Link relationship)
    {
        var record = await Storage.LookupAsync<Record>(relationship.RecordId);
        // A link whose record can no longer be found is treated as irrelevant.
        if (record is null) { return false; }

        return await Storage.IsDescendent(record, RecordType.Id);
    }

    /// <summary>
    /// Uses the same relevance test as IsRelevantRelationship. It recounts at the first relevant
    /// link, then refreshes linkability once after the loop, and only if such a link was found.
    /// </summary>
    private async Task InvalidateRelatedDataCountIfNeeded(IEnumerable<Link> changedRelationships)
    {
        var isRelevantChange = false;

        foreach (var relationship in changedRelationships)
        {
            var record = await Storage.LookupAsync<Record>(relationship.RecordId);

            if (record is not null && await Storage.IsDescendent(record, RecordType.Id))
            {
                isRelevantChange = true;
                await InvalidateRelatedDataCount();
                break;
            }
        }

        if (isRelevantChange)
        {
            IsExistingItemLinkable = await DetermineIfExternalRelationshipsSupportLinking();
        }
    }

    private async Task<bool?> DetermineIfExternalRelationshipsSupportLinking()
    {
        // Only null fields give null; an empty collection reaches the loop and returns false.
        if (RelationshipFields == null)
        {
            Logger.LogDebug("Could not determine if related recordType is linkable");
            return null;
        }

        Logger.LogDebug($"Determining if {RecordType.Name} has linkable records");

        foreach (var relationField in RelationshipFields)
        {
            var linkedRecordsCount = await CountLinkableRecords(relationField);

            // Null counts, which come from new-only or required fields, fail this pattern and are
            // skipped. For example, fields counting null, 0 and 3 return true at the third; null
            // and 0 return false.
            if (linkedRecordsCount is > 0)
            {
                Logger.LogDebug($"{relationField.RecordType.Name} has {linkedRecordsCount} records missing links");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns null when the field needs no linking check: it is new-only, or it is required and
    /// its trait's value type is not 1. Otherwise it returns the count the count-only search writes
    /// into the metadata, which may itself be null.
    /// </summary>
    private async Task<long?> CountLinkableRecords(RecordTypeTrait field)
    {
        QueryMetaData? metaData;

        // If external relationships have a restriction towards new records then there's no linking requirement
        if ((field.MetaData?.RelationshipMetaData ?? field.Trait.MetaData?.RelationshipMetaData) is
            {
                NewRecordsOnly: true
            })
        {
            return null;
        }

        // For trait value type 1, every record of the field's record type is counted as a
        // candidate, with no trait filter.
        if (field.Trait.ValueType == 1)
        {
            metaData = new QueryMetaData
            {
                CountOnly = true
            };

            // Only the count written into the metadata is used; the returned records are
            // discarded.
            _ = await Storage.SearchRecords(new RecordQuery
            {
                RecordTypeFilters =
                [
                    field.RecordTypeId
                ],
                QueryMetaData = metaData
            }).ConfigureAwait(false);

            Logger.LogDebug($"{RecordType.Name} has {metaData.Count} linkable record candidates for {OriginRecord.Name}");

            return metaData.Count;
        }

        if (field.Required)
        {
            return null;
        }

        metaData = new QueryMetaData
        {
            CountOnly = true
        };

        // Counts records of the field's record type, filtered by a NotEqual link comparison on the
        // field's trait. Only the metadata count is used.
        _ = await Storage.SearchRecords(new RecordQuery
        {
            // Search for that field
            RecordTypeFilters =
            [
                field.RecordType.Id
            ],
            TraitFilters =
            [
                new TraitFilter(field.TraitId)
                {
                    Comparison = Comparison.NotEqual,
                    RecordTypeId = field.RecordTypeId,
                    TraitDataType = DataType.Link
                }
            ],
            QueryMetaData = metaData
        }).ConfigureAwait(false);

        return metaData.Count;
    }

    protected override async Task ViewDetails()
    {
        // Does nothing when the origin record no longer exists in storage.
        var record = await Storage.LookupAsync<Record>(OriginRecord.Id);

        if (record == null)
        {
            return;
        }

        // The records of this type related to the origin are shown; a single one opens directly.
        await ShowRelatedRecordDetails();
    }

    /// <summary>
    /// Prefers a Groups workspace and falls back to Search; returns false when neither exists.
    /// After loading the filter, a Map workspace stays current if this type can be drawn. Otherwise
    /// the chosen list workspace becomes current and true is returned.
    /// </summary>
    private async Task<bool> FilterWorkspaceToRelatedRecordType(IWorkspaceHost workspaceHost, params TraitFilter[] traitFilters)
    {
        var workspace = workspaceHost.SelectableWorkspaces.FirstOrDefault(t =>
                            t.Type == WorkspaceType.Groups) ?? // prefer child list view over column list
                        workspaceHost.SelectableWorkspaces.FirstOrDefault(t => t.Type == WorkspaceType.Search);

        if (workspace == null) { return false; }

        await Task.Run(async () =>
        {
            await workspaceHost.SharedFilterOptions.LoadFilter(new RecordQuery
            {
                RecordTypeFilters =
                [
                    RecordType.Id
                ],
                TraitFilters = traitFilters
            }).ConfigureAwait(false);
        }).ConfigureAwait(false);

        if (workspaceHost.CurrentWorkspace?.Type == WorkspaceType.Map)
        {
            if (workspaceHost.CurrentWorkspace is WorkspaceMapViewModel map)
            {
                // Clear the selected record in the map
                map.Map.SelectedRecord = null;
            }

            // Check for any geometry traits
            if (_allRecordTypeTraits != null)
            {
                foreach (var t in _allRecordTypeTraits)
                {
                    if (t.Trait.DataType == DataType.GeoSpatial)
                    {
                        // Map can show it
                        return true;
                    }
                }
            }
            else if (ContextualRecordTypes != null)
            {
                var geoSpatialType = await ContextualRecordTypes.GetGeoSpatialType(RecordType);

                if (geoSpatialType.HasValue)
                {
                    // Map can show it
                    return true;
                }
            }
        }

        // Map can't show it - use list
        Logger.LogDebug("Switching to list tab to filter to linked records");
        await workspaceHost.SetCurrentWorkspace(workspace).ConfigureAwait(false);

        return true;
    }

    private async Task ShowRelatedRecordDetails()
    {
        var query = new RecordQuery
        {
            RecordId = OriginRecord.Id,
            RecordTypeFilters =
            [
                RecordType.Id
            ]
        };

        var records = await Storage.SearchRecords(query);

        // Only an exact single match opens details; zero or several matches do nothing.
        if (records.Count == 1)
        {
            var message = new RecordDetailsScreenMessage(records[0]);
            await message.Show();
        }
    }

    protected override async Task AddRelationship()
    {
        // The hosting dialog is hidden before the next screen opens.
        if (HostedDialog?.IsShowing ?? false)
        {
            await HostedDialog.Hide()
                .ConfigureAwait(false);
        }

        // Null linkability is treated as false, so the create-new flow runs.
        if (IsExistingItemLinkable ?? false)
        {
            await ShowLinkedSearchDialog();
        }
        else
        {
            await ShowCreateNewRelatedRecord();
        }
    }

    private async Task ShowCreateNewRelatedRecord()
    {
        if (ContextualRecordTypes is { })
        {
            // Completed in the handler's finally block. The await below resumes only after the
            // selector raises its completion event, whether a type was chosen, none was, or an
            // error occurred.
            TaskCompletionSource<bool> taskSource = new();

            async void OnRecordTypeSelectionCompleted(object? sender, RecordTypeSelectionCompletedEventArgs args)
            {
                try
                {
                    if (args.SelectedRecordType is null)
                    {
                        Logger.LogDebug("Record type was not selected");
                        return;
                    }

                    // When hosted by a geometry details screen with an editable map, mapping the
                    // new feature is tried first; creation may then be deferred until capture
                    // completes.
                    if (HostedDialog is RecordGeometryDetailsMessage
                        {
                            ScreenGeometry.Map: EditableWorkspaceMap map
                        })
                    {
                        await TryMapRelatedFeatureGeometryFirst(map, args).ConfigureAwait(false);
                    }

                    // If nothing has marked the selection handled by now, the create screen opens
                    // here, and the args are marked handled first.
                    if (!args.Handled)
                    {
                        args.Handled = true;
                        await InternalShowCreateNewRelatedRecord(args.SelectedRecordType);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Failed to select related record type");
                }
                finally
                {
                    taskSource.SetResult(true);
                }
            }

            ContextualRecordTypes.RecordTypeSelectionCompleted += OnRecordTypeSelectionCompleted;

            await ContextualRecordTypes.ShowRecordTypeSelector(false,
                RecordType)
                .ConfigureAwait(false);
            await taskSource.Task.ConfigureAwait(false);

            // Detached after every selection, so repeated calls never stack handlers on the shared
            // selector.
            ContextualRecordTypes.RecordTypeSelectionCompleted -= OnRecordTypeSelectionCompleted;

            return;
        }

        await InternalShowCreateNewRelatedRecord(RecordType);
    }

    private async Task TryMapRelatedFeatureGeometryFirst(EditableWorkspaceMap map,
        RecordTypeSelectionCompletedEventArgs args)
    {
        await map.TryStartMapping(args)
            .ConfigureAwait(false);

        // If mapping did not start an active feature, the selected type is taken as not mappable,
        // and nothing is hooked.
        if (map.ActiveMapFeature is null)
        {
            Logger.LogDebug($"Selected record type {args.SelectedRecordType?.Name} must not support mapping");
            return;
        }

        Logger.LogInformation($"Mapping related {RecordType.Name} geometry prior to creating record");

        void EventHandler(object? a, CompleteCaptureEventArgs eventArgs)
        {
            // The handler removes itself on its first call, so it fires for only one capture.
            map.ActiveMapFeature.CaptureCompleting -= EventHandler;

            if (eventArgs.Aborted)
            {
                return;
            }

            Logger.LogInformation("Intercepting capture completion to pre-populate relationship");

            // Marking the capture handled and queuing the create screen on the event args lets the
            // record open with the captured geometry prepopulated.
            eventArgs.Handled = true;

            eventArgs.AddHandlingTask(() =>
            InternalShowCreateNewRelatedRecord(args.SelectedRecordType, eventArgs.PrepopulatedGeometry));
        }

        map.ActiveMapFeature.CaptureCompleting += EventHandler;
    }

    private async Task InternalShowCreateNewRelatedRecord(RecordType selectedRecordType,
        IList<Point2D>? prepopulatedGeometry = null)
    {
        // A null selected type falls back to RecordType. Mobile always navigates; other platforms
        // reuse the hosting dialog's request type, or modal when there is none.
        EditRecordMessage msg = new(selectedRecordType ?? RecordType)
        {
            Type = Storage.App.Platform == ApplicationPlatform.Mobile ?
                ScreenRequestType.Navigation : HostedDialog?.Type ?? ScreenRequestType.Modal,
            PrepopulatedRecords = [
                new EditRecordMessage.PrepopulatedRelationshipField(OriginRecord)
                {
                    // Null when no linking dialog was shown yet; otherwise it is the first
                    // relationship field's trait from the last dialog.
                    TargetTrait = _searchMessage?.TargetRelationship
                }
            ],
            PrePopulatedGeoSpatial = prepopulatedGeometry
        };

        await msg.Show()
            .ConfigureAwait(false);
    }

    private async Task ShowLinkedSearchDialog()
    {
        // The search lists this record type only; a chosen result comes back through
        // OnSearchResultSelected, and the create-new button runs OnCreateNewRequested.
        _linkedSearchViewModel ??= new SearchViewModel(this, Storage.App, Storage, Storage.Logger);
        // Limits the search to this record type on every showing.
        _linkedSearchViewModel.FilterOptions.AffixedFormFilters = [RecordType];

        // The target relationship is the first relationship field's trait, or null when there are
        // no fields. Results come back through OnSearchResultSelected.
        _searchMessage = new SearchDialogMessage(_linkedSearchViewModel, GroupName, OnCreateNewRequested,
            _relationshipFields?.FirstOrDefault()?.Trait)
        {
            Type = ScreenRequestType.MultiSelect
        };

        Logger.LogDebug("Prompting for existing record(s) to link with {Name}", OriginRecord.Name);

        await Task.Run(() => _searchMessage.Show());
    }

    private async Task OnCreateNewRequested(SearchDialogMessage msg)
    {
        // Hide search dialog
        await HandleCreateNewFromLinkedSearchDialog();
    }

    private async Task HandleCreateNewFromLinkedSearchDialog()
    {
        // Assumes the search dialog exists; it is only reached from the dialog's create-new
        // callback.
        await _searchMessage.Hide();
        await ShowCreateNewRelatedRecord();
    }

    // General programmatic load
    public async Task LoadAsync()
    {
        // A repeated call only logs and then reloads everything.
        if (IsLoaded)
        {
            Logger.LogDebug($"Related recordType {RecordType.Name} was loaded previously");
        }

        // The count is loaded before the traits, so visibility below can use it.
        await InvalidateRelatedDataCount().ConfigureAwait(false);

        _allRecordTypeTraits = (await Storage.GetRecordTypeTraits(RecordType).ConfigureAwait(false)).ToList();

        // If no relationship fields were provided by the context, use fallback logic of seeing if
        // this is a descendant of relationship field's allowed record types
        if (RelationshipFields is null)
        {
            List<RecordTypeTrait> linkedTraits = [];

            if (OriginRecord is not null)
            {
                foreach (var trait in _allRecordTypeTraits)
                {
                    if (trait.Trait.DataType == DataType.Link &&
                        trait.RelatedRecordTypeId is { } &&
                        await Storage.IsDescendent(OriginRecord.RecordType, trait.RelatedRecordTypeId).ConfigureAwait(false))
                    {
                        linkedTraits.Add(trait);
                    }
                }
            }

            // Assigning here also recomputes the subsection flags; context-supplied fields already
            // did so in the constructor.
            RelationshipFields = linkedTraits;
        }

        IsExistingItemLinkable = await DetermineIfExternalRelationshipsSupportLinking().ConfigureAwait(false);

        _allRecordTypeTraits.SortRecordTypeTraits();
        // Example: no related records and no add permission gives hidden. Three records give
        // visible even when adding is not allowed.
        IsVisible = CanAddRelationships || RelatedDataCount > 0;

        // Hide a single hidden relationship that has no related data
        if (RelationshipFields?.Count == 1 && RelatedDataCount == 0 && RelationshipFields.First().Hidden)
        {
            IsVisible = false;
        }

        InvalidateAddButtonVisibility();

        // A subsection parent is never shown
        if (IsSubsectionParent)
        {
            IsVisible = false;
        }

        IsLoaded = true;
    }

    public bool? IsExistingItemLinkable
    {
        get => _isExistingItemLinkable;
        set
        {
            // The add button is recomputed only when the value really changes.
            if (SetProperty(ref _isExistingItemLinkable, value))
            {
                InvalidateAddButtonVisibility();
            }
        }
    }

    private void InvalidateAddButtonVisibility()
    {
        if (!CanAddRelationships)
        {
            ShowAddButton = false;
            return;
        }

        // A link-box icon appears only when linkability is true; null or false shows the plain add
        // icon.
        AddButtonIcon = IsExistingItemLinkable ?? false
            ? AppIcon.AddLinkBox
            : AppIcon.Add;

        ShowAddButton = true;
    }

    private async Task InvalidateRelatedDataCount()
    {
        var query = new RecordQuery
        {
            RecordId = OriginRecord?.Id,
            RecordTypeFilters =
            [
                RecordType.Id
            ],
            QueryMetaData = new QueryMetaData
            {
                CountOnly = true
            }
        };

        var records = await Storage.SearchRecords(query);

        // Uses the search's count when set, and otherwise the number of records returned.
        RelatedDataCount = query.QueryMetaData.Count ?? records.Count;
    }

    /// <summary>
    /// Determines if this record type relationship is restricted to new records only.
    /// Loads the record type first if it has not been loaded yet.
    /// </summary>
    public async Task<bool> IsNewOnlyRelationship()
    {
        // Once determined, the answer is cached and later calls skip loading and recomputation.
        if (NewOnlyRelationship is not null)
        {
            return NewOnlyRelationship.Value;
        }

        if (!IsLoaded)
        {
            await LoadAsync();
        }

        // Announces CanAddRelationships after loading, because its inputs may have changed.
        OnPropertyChanged(nameof(CanAddRelationships));

        var isNewOnlyRelationship = IsRelationshipLimitedToNewOnly();

        if (IsSubsectionParent)
        {
            // A subsection parent is always reported and cached as new-only.
            NewOnlyRelationship = isNewOnlyRelationship = true;
        }
        else if (RelationshipFields != null)
        {
            // With no relationship fields, the result is returned but not cached, so the next call
            // recomputes it.
            NewOnlyRelationship = isNewOnlyRelationship;
        }

        InvalidateAddButtonVisibility();

        return isNewOnlyRelationship;
    }

    public async Task<GeoSpatialValueTypes?> GetGeometryType()
    {
        // Loads when not loaded or when traits are missing; afterwards the traits are assumed
        // present.
        if (!IsLoaded || _allRecordTypeTraits == null)
        {
            await LoadAsync();
        }

        RecordTypeTrait? geomTrait = null;

        foreach (var recordTypeTrait in _allRecordTypeTraits!)
        {
            if (recordTypeTrait.Trait.DataType == DataType.GeoSpatial)
            {
                geomTrait = recordTypeTrait;
                break;
            }
        }

        // Null when no geospatial trait exists or its value type is unset; otherwise the value
        // type is cast to the geometry enum.
        if (geomTrait?.Trait.ValueType == null)
        {
            return null;
        }

        return (GeoSpatialValueTypes)geomTrait.Trait.ValueType;
    }

    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        // False when no linking dialog has been shown, so the selection is not handled here.
        if (_searchMessage is not { } searchMessage)
        {
            return false;
        }

        // On failure, a warning toast is shown and true is returned, so the selection counts as
        // handled without a link.
        if (await DetermineBestRelationMatch(result, searchMessage.TargetRelationship) is not { } matchingRelationshipField)
        {
            await ToastNotification.ShowWarning(string.Format(Properties.StringResources.RelatedData_LinkingFailedFormat, result.RecordName, OriginRecord!.Name), null, null);

            Logger.LogWarning("Failed to link existing record '{Name}' to '{ResultRecordName}' because relationship field on {ResultFormName} could not be determined", OriginRecord.Name, result.RecordName, result.FormName);
            Logger.LogError("Existing record linking failed");
            return true;
        }

        return await searchMessage.HandleSearchResultSelection(result, r => AddLink(r, matchingRelationshipField));
    }

    private async Task<bool> AddLink(RecordViewModel result, RecordTypeTrait relationshipToLink)
    {
        // Linkability is rechecked after each link, because linking may use up the remaining
        // candidates.
        await RelatedDataViewModel.AddLink(result.Record, relationshipToLink, Storage, OriginRecord);
        IsExistingItemLinkable = await DetermineIfExternalRelationshipsSupportLinking();
        return true;
    }

    private async Task<RecordTypeTrait?> DetermineBestRelationMatch(RecordViewModel result, Trait? targetRelationship = null)
    {
        // With a target trait, a field must match both that trait and the result's record type;
        // without one, the record type alone decides.
        var matchingRelationshipField = RelationshipFields?
            .FirstOrDefault(f => targetRelationship != null
                ? f.Trait == targetRelationship && f.RecordTypeId == result.RecordTypeId
                : f.RecordTypeId == result.RecordTypeId);

        // Also returns null when no fields are known, since there is nothing to fall back to.
        if (matchingRelationshipField != null ||
            RelationshipFields == null)
        {
            // We are able to link immediately because only relevant relationship type
            // matches what the result is
            return matchingRelationshipField;
        }

        // A result of a descendant record type is linked through the field of the dialog's target
        // trait.
        if (_searchMessage?.TargetRelationship is { } targetTrait)
        {
            // Example: a result whose type has no field of its own still links through the field
            // whose trait is the dialog's target trait.
            return RelationshipFields.FirstOrDefault(f => f.TraitId == targetTrait.Id);
        }

        return default;
    }

    #endregion
}
