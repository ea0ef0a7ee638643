/*
 * Builds a tree of report sections, one node per record type, where the user picks which trait
 * columns of each record type go into a quick report. A node loads its fields from the host's
 * storage when it is first selected, and preselects them from the host's path or a saved template.
 * At the root level it also discovers related record types as child nodes. Field selection changes
 * are passed up to the host, which counts them as column customizations. The finished tree is
 * walked recursively either to build report data generators, with children attached as nested
 * data, or to save and restore the column choices as form templates.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Licensing;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data.Export;
using Galsanex.Model;

namespace Galsanex.ViewModel;

/// <summary>
/// One node of the record type tree; the shared host supplies storage, settings, the current node
/// and the default generation path.
/// </summary>
public class ReportRecordTypeFieldsViewModel : MenuItem<RecordType>
{
    private bool _fetching;
    /// <summary>
    /// Stays null until the first fetch; Fields == null is the "not loaded yet" test used by Select
    /// and SelectColumns.
    /// </summary>
    private List<TraitColumnViewModel> _fields;
    /// <summary>
    /// Link fields that point back to the parent record type, collected by
    /// HandleParentRelationshipField.
    /// </summary>
    private List<TraitColumnViewModel> _parentRelationships;
    /// <summary>
    /// Set only on a child node that links back to its parent; otherwise Path falls back to the
    /// host's path.
    /// </summary>
    private ReportGenerationPath _path;
    private IList<ReportRecordTypeFieldsViewModel> _relatedRecordTypes;

    public ReportRecordTypeFieldsViewModel(RecordType recordType, GenerateQuickReportViewModel host, ReportRecordTypeFieldsViewModel parent) : base(null, recordType, recordType.Name, recordType.GetIcon())
    {
        RecordType = recordType;
        Host = host; 
        Logger = Host.Logger;
        Parent = parent;
        var level = 1;
        // With a parent whose Text is "Sites" and a record type "Samples", this gives "Sites->
        // Samples".
        RecordTypePathDescription = $"{parent?.Text + "-> "}{recordType.Name}".Trim().TrimStart('-', '>');
        // Counts ancestors to get the depth: a root node is level 1, its child level 2, a
        // grandchild level 3.
        while (parent != null)
        {
            level++;
            parent = parent.Parent;
        }
        SearchLevel = level;

        Color = recordType.Color;
    }

    public string RecordTypePathDescription { get; }
    public ReportRecordTypeFieldsViewModel Parent { get; }
    public GenerateQuickReportViewModel Host { get; }
    public int SearchLevel { get; }

    public ReportGenerationPath Path
    {
        get => _path ?? Host.Path;
        private set => _path = value;
    }

    public RecordType RecordType { get; }

    public IList<TraitColumnViewModel> Fields => _fields;

    public IList<ReportRecordTypeFieldsViewModel> RelatedRecordTypes
    {
        get => _relatedRecordTypes;
        private set
        {
            // Only replacing the list reference comes through here, so code that Adds to an
            // existing collection must raise HasRelatedRecordTypes itself.
            if (SetProperty(ref _relatedRecordTypes, value))
            {
                OnPropertyChanged(nameof(HasRelatedRecordTypes));
            }
        }
    }

    /// <summary>
    /// Null Fields gives false, but an empty list gives true because All is true on an empty
    /// sequence.
    /// </summary>
    public bool IsAllSelected => Fields?.All(f => f.IsSelected) == true;
    public string SelectedFieldCount => GetSelectedFieldCountString();

    /// <summary>
    /// A field counts when it is selected or when any of its children is selected, even if the
    /// field itself is not.
    /// </summary>
    public bool HasSelectedFields => Fields?.Count(f => f.IsSelected || f.HasSelectedChildren) > 0;
    public bool HasRelatedRecordTypes =>  RelatedRecordTypes != null && RelatedRecordTypes.Count > 0;


    public Task SelectAsync()
    {
        return Select();
    }

    /// <summary>
    /// A second click on the node that is already current and selected flips every field: it
    /// selects all unless all are selected, in which case it clears them all. Any other click makes
    /// this node current and loads its fields the first time.
    /// </summary>
    protected override async Task Select()
    {
        var isAlreadySelected = Host.CurrentRelatedRecordType == this && IsSelected;
        if (isAlreadySelected && Fields != null)
        {
            ToggleSelectAll(!IsAllSelected);
        }
        else
        {
            Host.CurrentRelatedRecordType = this;

            if (Fields == null) await FetchRecordTypeFields().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each call rebuilds the field list from storage with fresh field objects, so selections held
    /// by earlier field objects are replaced by the path-based defaults.
    /// </summary>
    public async Task<List<TraitColumnViewModel>> FetchRecordTypeFields()
    {
        var newFields = new List<TraitColumnViewModel>();
        foreach (var ft in await Host.Storage.GetRecordTypeTraits(RecordType))
        {
            var newField = await CreateAndLoadFieldSelector(ft);
            newFields.Add(newField);

            // On a child node, a default-type link trait (a null value type counts as default)
            // that the path already names is taken as the relationship back to the parent. It also
            // gives the node its own filtered path.
            if (Parent != null && ft.Trait is { DataType: DataType.Link } && (ft.Trait.ValueType ?? (int)LinkValueTypes.Default) == (int)LinkValueTypes.Default && await IsColumnSelectedInPath(ft, false))
            {
                HandleParentRelationshipField(newField);

                continue;
            }
        }

        _fetching = true;
        _fields = null;
        try
        {
            // _fields is non-null before SelectColumns runs, so SelectColumns does not call back
            // into this method.
            _fields = [];
            var templateForm = Host.Template?.RelatedForms?.FirstOrDefault(f => f.RecordTypeId == RecordType.Id);
            if (templateForm?.SelectedColumns != null)
            {
                await SelectColumns(templateForm.Value.SelectedColumns);
            }

            foreach (var f in newFields)
            {
                _fields.Add(f);
                // Subscribing lets selection changes on each field refresh this node's counters
                // and mark the host as customized.
                f.PropertyChanged += OnFormFieldPropertyChanged;
            }
        }
        finally
        {
            _fetching = false;
        }

        // The contact record type gets an extra address column. It is added after the subscription
        // loop, so its changes are not relayed through OnFormFieldPropertyChanged.
        if (RecordType.Id == Defaults.CONTACT_ID)
        {
            _fields.Add(new AddressColumnViewModel(this, RecordType, true, Host?.Storage));
        }

        // get nested record types
        if ((SearchLevel <= 1))
        {
            // Only root nodes look for related record types, so the tree is at most two levels
            // deep through this route.
            await FetchRelatedRecordTypes(); // Could do this as another "selection'
        }

        return _fields;
    }

    private async Task<TraitColumnViewModel> CreateAndLoadFieldSelector(RecordTypeTrait ft)
    {
        // A field starts selected when the path includes all traits or when the host path already
        // names it.
        var isPathTrait = Host.Path.AllSearchRecordTypeTraits || await IsColumnSelectedInPath(ft, false);

        var field = new TraitColumnViewModel(ft, Host.Storage, Logger);
        await field.Load();
        field.IsSelected = isPathTrait; 

        return field;
    }
    /// <summary>
    /// Replaces Path with a query limited to this record type and filtered on the link column to
    /// the parent. Dates, the all-traits flag and the report name are carried over from the
    /// previous path.
    /// </summary>
    private void HandleParentRelationshipField(TraitColumnViewModel fieldViewModel)
    {
        var existingPath = Path;
        var newPath = new ReportGenerationPath(new QuickFilter() { Query = new RecordQuery() { RecordTypeFilters = [RecordType.Id] } }, null);
        newPath.SetFilterColumn(Parent.RecordType, new RecordColumnPath(fieldViewModel.RecordTypeTrait.Trait));
        newPath.EndDate = existingPath.EndDate;
        newPath.StartDate = existingPath.StartDate;
        newPath.ReportName = RecordTypePathDescription;
        newPath.AllSearchRecordTypeTraits = existingPath.AllSearchRecordTypeTraits;
        Path = newPath;

        // A second link to the parent overwrites Path again; only the last one filters, and the
        // case is logged.
        if (_parentRelationships == null)
        {
            _parentRelationships = [];
        }
        else
        {
            Logger.LogDebug($"Multiple relationship paths exist for {RecordTypePathDescription}");
        }

        _parentRelationships.Add(fieldViewModel);
    }

    /// <summary>
    /// Adds the leaf record types reached through a relationship trait as child nodes. A child is
    /// included when the relationship column is in the path, when this node is above the
    /// auto-select depth, or when any of the child's fields ends up selected.
    /// </summary>
    private async Task HandleRelatedTableField(RecordTypeTrait ft)
    {
        var isRelationshipColumnInPath = Parent != null && await IsColumnSelectedInPath(ft, true);
        var isAlreadySelected = isRelationshipColumnInPath || SearchLevel < Defaults.AUTOSELECT_MAX_LEVELS;

        var recordTypeId = ft.GetRelationshipRecordTypeId();
        IReadOnlyCollection<RecordType> relatedRecordTypes = await Host.Storage.GetLeafRecordTypes(await Host.Storage.LookupAsync<RecordType>(recordTypeId));
        IList<RecordType> allIncludedRecordTypes = [];
        foreach (var rrecordType in relatedRecordTypes)
        {
            // A relationship that leads back to this node's own record type is not offered as a
            // child.
            if (RecordType.Id == rrecordType.Id) continue;  // Skip self-references
            allIncludedRecordTypes.Add(rrecordType);
        }

        var leafRecordTypes = await Host.GetDistinctLeafRecordTypes(allIncludedRecordTypes, this, ft.RecordType);

        foreach (var rrecordType in leafRecordTypes)
        {
            var relatedRecordType = rrecordType;
            await relatedRecordType.SelectAndIncludeByDefault();
            var include = isAlreadySelected || relatedRecordType.Fields.Any(f => f.IsSelected);
            if (include)
            {
                RelatedRecordTypes ??= new ObservableCollection<ReportRecordTypeFieldsViewModel>();
                RelatedRecordTypes.Add(relatedRecordType);
                // Add on the collection does not go through the RelatedRecordTypes setter, so the
                // notification is raised here.
                OnPropertyChanged(nameof(HasRelatedRecordTypes));
            }
        }
    }

    /// <summary>
    /// SelectAll changes field selection, and OnFormFieldPropertyChanged sets
    /// HasColumnCustomizations in response. Restoring the earlier false value keeps automatic
    /// selection from counting as a user customization.
    /// </summary>
    internal protected async Task SelectAndIncludeByDefault()
    {
        var hadCustomizations = Host.HasColumnCustomizations;
        await SelectAll();

        if (!hadCustomizations)
        {
            Host.HasColumnCustomizations = false;
        }
    }

    /// <summary>
    /// Fields are refetched first, so this always acts on a freshly loaded list.
    /// </summary>
    public async Task SelectAll()
    {
        await FetchRecordTypeFields();
        ToggleSelectAll(true);
        IsSelected = true;
    }

    public async Task DeselectAll()
    {
        await FetchRecordTypeFields();
        ToggleSelectAll(false);
        IsSelected = false;
    }

    private async Task FetchRelatedRecordTypes()
    {
        // Related record types are looked up once; later calls keep the existing list.
        if (RelatedRecordTypes != null) return;

        var allIncludedRecordTypes = await Host.Storage.GetRelatedRecordTypes(RecordType);
        RelatedRecordTypes = await Host.GetDistinctLeafRecordTypes(allIncludedRecordTypes, this, null);
    }

    public async Task<List<ReportRecordTypeFieldsViewModel>> GetAllSelectedRelatedRecordTypes()
    {
        var allIncludedRecordTypes = new List<ReportRecordTypeFieldsViewModel>();

        if (RelatedRecordTypes == null)
        {
            await FetchRelatedRecordTypes();
        }

        foreach (var rrecordType in RelatedRecordTypes)
        {
            // The static helper appends each selected node of this branch to the shared list.
            GenerateQuickReportViewModel.GatherSelectedRecordTypes(rrecordType, ref allIncludedRecordTypes);
        }

        return allIncludedRecordTypes;
    }

    /// <summary>
    /// With 5 fields, 2 selected and one of those having selected children, the result is "2+". If
    /// every field is selected the result is "✓", or "✓+" when any field has selected children.
    /// With null Fields the count is null.
    /// </summary>
    private string GetSelectedFieldCountString()
    {
        var allChildrenSelected = Fields?.Any(f => f.HasSelectedChildren) == true;
        if (IsAllSelected)
        {
            if (allChildrenSelected)
            {
                return "✓+";
            }
            else
            {
                return "✓";
            }
        }

        var count = Fields?.Count(f => f.IsSelected || f.HasSelectedChildren).ToString();
        if (allChildrenSelected)
        {
            return count + "+";
        }
        else
        {
            return count;
        }
    }

    private void OnFormFieldPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Both branches mark the host as customized; only an IsSelected change can affect
        // IsAllSelected.
        if (e.PropertyName.Equals(nameof(TraitColumnViewModel.IsSelected)))
        {
            OnPropertyChanged(nameof(HasSelectedFields));
            OnPropertyChanged(nameof(SelectedFieldCount));
            OnPropertyChanged(nameof(IsAllSelected));
            Host.HasColumnCustomizations = true;
        }
        else if (e.PropertyName.Equals(nameof(TraitColumnViewModel.HasSelectedChildren)))
        {
            Host.HasColumnCustomizations = true;

            OnPropertyChanged(nameof(SelectedFieldCount));
            OnPropertyChanged(nameof(HasSelectedFields));
        }
    }

    private async Task<bool> IsColumnSelectedInPath(RecordTypeTrait ft, bool isRelatedTrait)
    {
        return await Host.IsColumnInPath(ft, isRelatedTrait, SearchLevel);
    }

    public void ToggleSelectAll(bool selectAll)
    {
        foreach (var field in Fields)
        {
            field.IsSelected = selectAll;
            // Deselecting also clears each field's children, but selecting leaves the children
            // unchanged.
            if (!selectAll && field.Children != null)
            {
                foreach (var child in field.Children)
                {
                    child.IsSelected = false;
                }
            }
        }

        OnPropertyChanged(nameof(IsAllSelected));
        // Lets the host refresh its own select-all state after a bulk change.
        Host?.RaisePropertyChanged(nameof(GenerateQuickReportViewModel.SelectAll));
    }

    /// <summary>
    /// Returns no generators when no field is selected. Otherwise it builds one generator per
    /// report item at the root level, or a single generator. Child nodes with selected fields are
    /// built recursively and attached as nested data.
    /// </summary>
    public async Task<ReportDataGenerator[]> GetReportGenerators(bool includeGeometryWkt)
    {
        var dataGenerators = new List<ReportDataGenerator>();
        if (HasSelectedFields)
        {
            // GetFilterPath always yields a single entry, so this loop normally runs once.
            var filterPaths = await GetFilterPath() ?? [null];
            foreach (var filterPath in filterPaths)
            {
                var newFilter = await GetUpdatedFilter();
                var currentPath = new ReportGenerationPath(newFilter, filterPath);
                // The path's include-all-traits setting applies only while the user has not
                // customized the columns.
                currentPath.AllSearchRecordTypeTraits = Path.AllSearchRecordTypeTraits && !Host.HasColumnCustomizations;

                var items = Host.ReportItems;
                if (items != null && SearchLevel <= 1)
                {
                    (Trait, Record)[] relatedData = null;
                    // Related data ids are fetched only when exactly one report item is present;
                    // with several items they stay null.
                    if (items.Count == 1)
                    {
                        relatedData = await RecordMultiSelectViewModel.GetRelatedDataIds(items[0]).ConfigureAwait(false);
                    }

                    foreach (var recordViewModel in items)
                    {
                        var data = new ReportTemplate
                        {
                            Path = currentPath,
                            RelatedData = relatedData,
                        };
                        if (SearchLevel <= 1)
                        {
                            var details = await Host.GetIncludedRecordDetails();
                            data.IncludedRecordDetails = details;
                        }

                        data.CoordinateSystem = Host.AppSettings.CoordinateSystemSettings;

                        // Each item's generator is tied to the filter column and that item's
                        // record, so every report item gets its own generator.
                        var dataGenerator = new ReportDataGenerator(data, Host.Storage, Host.AppSettings, Host.SpatialReferenceServices, Host.IncludeExtras, (currentPath.FilterColumnPath, recordViewModel.Record), false);
                        dataGenerator.PrefetchedData = Host.Message.PrefetchedData?.Where(f => f.RecordType == RecordType).ToArray();
                        dataGenerators.Add(dataGenerator);
                    }
                }
                else
                {
                    var data = new ReportTemplate
                    {
                        Path = currentPath,
                        RelatedData = Host.Template.RelatedData,
                    };
                    if (SearchLevel <= 1)
                    {
                        data.IncludedRecordDetails = await Host.GetIncludedRecordDetails();
                    }

                    data.CoordinateSystem = Host.AppSettings.CoordinateSystemSettings;

                    var dataGenerator = new ReportDataGenerator(data, Host.Storage, Host.AppSettings, Host.SpatialReferenceServices, Host.IncludeExtras, (filterPath, null), includeGeometryWkt);
                    // Only root nodes pass on the path's report name, which a child node sets from
                    // its path description.
                    if (SearchLevel <= 1 && Path.ReportName != null)
                    {
                        dataGenerator.ReportName = Path.ReportName;
                    }

                    dataGenerators.Add(dataGenerator);
                }

                if (RelatedRecordTypes?.Count(f => f.HasSelectedFields) > 0 && dataGenerators.Count > 0)
                {
                    var relatedDataGenerators = new List<ReportDataGenerator>();

                    foreach (var child in RelatedRecordTypes.Where(f => f.HasSelectedFields))
                    {
                        var data = await child.GetReportGenerators(includeGeometryWkt);
                        if (data != null && data.Length > 0)
                        {
                            relatedDataGenerators.AddRange(data);
                        }
                    }

                    if (relatedDataGenerators.Count > 0)
                    {
                        if (filterPaths.Count > 1)
                        {
                            Logger.LogWarning("Cannot filter on multiple columns when nested");
                        }

                        // Nested generators hang off the last generator built. The loop then
                        // stops, so further filter paths are not processed, which is why the
                        // warning above is logged.
                        var dataGenerator = dataGenerators.Last();
                        dataGenerator.NestedData = relatedDataGenerators.ToArray();
                        break;
                    }
                }
            }
        }

        return dataGenerators.ToArray();
    }

    /// <summary>
    /// Wraps the path's filter column in a one-element list, or returns [null] when there is none,
    /// so callers always get exactly one entry.
    /// </summary>
    private async Task<IList<RecordColumnPath>> GetFilterPath()
    {
        IList<RecordColumnPath> filterPaths = Path.FilterColumnPath is null ? null : [Path.FilterColumnPath];
        if (filterPaths == null)
        {
            filterPaths = [null];
        }

        return filterPaths;
    }

    private async Task<QuickFilter> GetUpdatedFilter()
    {
        var selectedColumns = await GetSelectedColumns();
        var existingFilter = Path.Filter;

        var query = existingFilter.Query;
        // Nested levels drop the single-record restriction and cap the result at 4000 rows. The
        // query is copied with "with", so the host's filter is not modified.
        if (SearchLevel > 1)
        {
            query = query with { RecordId = null, Limit = 4000 };
        }
        query = query with { RecordTypeFilters = [RecordType.Id] };
        return new QuickFilter() { Query = query, VisibleColumns = [.. selectedColumns] };
    }

    private Task<List<(RecordColumnHeaderType, string)>> GetSelectedColumns()
    {
        return GetSelectedColumns(Fields, Host.Storage);
    }

    /// <summary>
    /// Collects the column headers of fields that are selected or have selected children, skipping
    /// headers already added.
    /// </summary>
    internal static async Task<List<(RecordColumnHeaderType, string)>> GetSelectedColumns(IList<TraitColumnViewModel> fields, IDataStorage storage)
    {
        var customColumns = new List<(RecordColumnHeaderType, string)>();
        foreach (var f in fields.Where(c => c.IsSelected || c.HasSelectedChildren))
        {
            var columnsForField = await ColumnSelectorViewModel.GetSelectedColumns(f, storage);
            foreach (var columnForField in columnsForField)
            {
                if (!customColumns.Contains(columnForField.Header))
                {
                    // IsRecordDate was parsed as 'DateTime' DataType, but should process as 'Date' DataType
                    if (columnForField.Key != null && columnForField.Key.DataType == DataType.DateTime && IsFormDateOverride(columnForField.Key) && columnForField.Type != RecordColumnHeaderType.RelatedTrait)
                    {
                        customColumns.Add((RecordColumnHeaderType.Date, columnForField.Header.Item2));
                    }
                    else
                    {
                        customColumns.Add(columnForField.Header);
                    }
                }
            }
        }

        return customColumns;
    }

    private static bool IsFormDateOverride(Trait itemKey)
    {
        // Missing metadata or date metadata is treated as no override.
        if (itemKey.MetaData?.DateMetaData is { IsRecordDate: true })
        {
            return true;
        }

        return false;
    }

    // For template creation
    public async Task<ReportFormTemplate> GetReportTemplate()
    {
        var children = new List<ReportFormTemplate>();

        // Only child nodes that have selected fields are written, each recursively with its own
        // children.
        if (RelatedRecordTypes != null)
        {
            foreach (var relatedForm in RelatedRecordTypes)
            {
                if (relatedForm.HasSelectedFields)
                {
                    children.Add(await relatedForm.GetReportTemplate());
                }
            }
        }

        var data = new ReportFormTemplate
        {
            RelatedForms = children.ToArray(),
            RecordTypeId = RecordType.Id
        };

        var selectedColumns = await GetSelectedColumns();

        data.SelectedColumns = selectedColumns.ToArray();

        return data;
    }

    // For loading from template
    public async Task Load(ReportFormTemplate item)
    {
        Logger.LogDebug($"Loading template customization for '{RecordTypePathDescription ?? Text ?? RecordType.Name}'");
        await SelectColumns(item.SelectedColumns);

        // Related forms are applied only when related record types are already loaded; forms whose
        // record type id matches no child are ignored.
        if (item.RelatedForms != null && RelatedRecordTypes != null)
        {
            foreach (var relatedForm in item.RelatedForms)
            {
                var first = RelatedRecordTypes.FirstOrDefault(f => f.RecordType.Id == relatedForm.RecordTypeId);
                if (first != null)
                {
                    // Makes this node current and refreshes the host's related list before
                    // recursing into the matching child.
                    Host.CurrentRelatedRecordType = this;
                    await Host.UpdateRelatedRecordTypes(RelatedRecordTypes);
                    await first.Load(relatedForm);
                }
            }
        }
    }

    private async Task SelectColumns((RecordColumnHeaderType Type, string Header)[] selectedColumns)
    {
        // A template without selected columns leaves the current selection unchanged.
        if (selectedColumns == null) { return; } // nothing to do

        if (Fields == null)
        {
            await FetchRecordTypeFields();
        }

        await ColumnSelectorViewModel.LoadSelectedColumns(selectedColumns, Fields, Logger);
    }

    private bool MatchesRecordType(RecordViewModel f)
    {
        // Compares the record's record type with this node's record type using ==.
        if (f.RecordType == RecordType)
        {
            return true;
        }

        return false;
    }
}
