/*
 * Builds the per-record-type branch of a quick report builder: each instance stands for one record
 * type, lists its traits as selectable columns, and holds the related record types nested under
 * it. Fields are fetched lazily, and the fetch is shared between concurrent callers. Record-type
 * subsection traits are not offered as columns; instead they pre-select the matching related
 * forms. A child form that has a relationship field pointing back to its parent switches to its
 * own ReportGenerationPath, filtered on that field. From the selections it produces report data
 * generators, with related forms' generators attached as nested data, and it saves and restores
 * the selection as a ReportFormTemplate tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;

namespace Galsanex.ViewModel
{
    /// <summary>
    /// One node in the tree of record types shown by the host; nodes hold their parent, so depth
    /// and parent filters can be derived.
    /// </summary>
    public class ReportFormFieldsViewModel : MenuItem<RecordType>
    {
        /// <summary>
        /// Parent is null for a top-level form. The loop below reuses the parent argument as a
        /// cursor, so it must run after Parent and the path description have been taken from it.
        /// </summary>
        public ReportFormFieldsViewModel(RecordType recordType, GenerateQuickReportViewModel host, ReportFormFieldsViewModel? parent)
            : base(null, recordType, recordType.Name, ReservedForms.GetIcon(recordType))
        {
            RecordType = recordType;

            Host = host;
            Parent = parent;
            var level = 1;
            // Uses only the parent's Text, not its whole description, so a child of "Sites" reads
            // "Sites-> Samples". For a top-level form the leading "->" is trimmed off, leaving
            // just the name.
            FormPathDescription = (parent?.Text + "-> " + recordType.Name).Trim().TrimStart('-', '>');
            // Counts the ancestors: a top-level form has SearchLevel 1, its child 2, a grandchild
            // 3. Several methods treat level 1 differently, such as filter records, included
            // record details and query limits.
            while (parent is not null)
            {
                level++;
                parent = parent.Parent;
            }
            SearchLevel = level;
            Color = recordType.Color;
        }

        public string FormPathDescription { get; }

        public ReportFormFieldsViewModel? Parent { get; }

        public GenerateQuickReportViewModel Host { get; }

        public int SearchLevel { get; }

        /// <summary>
        /// Stays the host's shared path until HandleParentRelationshipField gives this form its own
        /// filtered path.
        /// </summary>
        public ReportGenerationPath Path
        {
            get { return _path ?? Host.Path; }
            private set { _path = value; }
        }

        public ILogger Logger => Host.Logger;

        public RecordType? RecordType { get; }

        /// <summary>
        /// Null until FetchRecordTypeFields has finished; several members use Fields! and so need a
        /// completed fetch first.
        /// </summary>
        public IList<TraitColumnViewModel>? Fields => _fields;

        private TaskCompletionSource<List<TraitColumnViewModel>>? _fetching;

        private List<TraitColumnViewModel>? _fields;

        private IList<ReportFormFieldsViewModel>? _relatedFormTypes;
        /// <summary>
        /// Every field found to link back to the parent's record type (or a descendant of it);
        /// GetFilterPath turns these into filter column paths.
        /// </summary>
        private List<TraitColumnViewModel>? _parentRelationships;
        private ReportGenerationPath? _path;

        public IList<ReportFormFieldsViewModel>? RelatedFormTypes
        {
            get => _relatedFormTypes;
            private set {
                // Set only reports true when the value really changed, so HasRelatedRecordTypes is
                // re-raised only then.
                if (Set(ref _relatedFormTypes, value))
                {
                     RaisePropertyChanged(nameof(HasRelatedRecordTypes));
                }
            }
        }

        public bool IsAllSelected =>
            Fields?.All(f => f.IsSelected) ?? false;

        public string? SelectedFieldCount => GetSelectedFieldCountString();

        /// <summary>
        /// On null Fields the lifted comparison null &gt; 0 is false, so an unfetched form reports
        /// no selection.
        /// </summary>
        public bool HasSelectedFields =>
            Fields?.Count(f => f.IsSelected || f.HasSelectedChildren) > 0;

        public bool HasRelatedRecordTypes =>
            RelatedFormTypes is not null && RelatedFormTypes.Count != 0;

        public Task SelectAsync()
        {
            return Select();
        }

        /// <summary>
        /// A second select on the form that is already current and selected flips all of its
        /// fields: all on unless all are already on, in which case all off. Any other select just
        /// makes this the host's current form. Fields load in either case if they are missing.
        /// </summary>
        protected override async Task Select()
        {
            if (Host.CurrentRelatedForm == this && IsSelected && Fields is not null)
            {
                ToggleSelectAll(!IsAllSelected);
            }
            else
            {
                Host.CurrentRelatedForm = this;
            }

            if (Fields is null)
            {
                await FetchRecordTypeFields().ConfigureAwait(false);
            }
        }

        public async Task<List<TraitColumnViewModel>> FetchRecordTypeFields()
        {
            // Returns the existing list, or, while a fetch is still running, its list once it is
            // published, so a concurrent caller gets the populated list.
            if (Fields is not null || _fetching is not null)
            {
                return _fields ?? await _fetching!.Task;
            }

            // This source guards against a second fetch starting while the awaits below are pending;
            // it is cleared when the fetch ends, so after an exception, which the waiting callers
            // get as well, the next call fetches again.
            var fetching = _fetching = new TaskCompletionSource<List<TraitColumnViewModel>>();
            try
            {
                var fields = new List<TraitColumnViewModel>();
                var fetched = await Host.Storage.GetRecordTypeTraits(RecordType!);
                var list = fetched.ToList();

                (list).SortFormTraits();

                foreach(var rt in list)
                {
                    // Record-type subsections become related-table selections rather than columns;
                    // form conditions are left out entirely.
                    if (rt.Trait.IsSubsection(false, LinkValueTypes.RecordType))
                    {
                        // This may trigger fetching the related forms and selecting all fields on
                        // them, which starts their own field fetches recursively.
                        await HandleRelatedTableField(rt);
                    }
                    else if (!rt.IsFormCondition())
                    {
                        fields.Add(await CreateAndLoadFieldSelector(rt));
                    }
                }

                // The list is stored and announced before the completion source is resolved, so
                // waiting callers and bindings see the same list.
                _fields = fields;
                RaisePropertyChanged(nameof(Fields));
                RaisePropertyChanged(nameof(HasSelectedFields));
                RaisePropertyChanged(nameof(IsAllSelected));
                RaisePropertyChanged(nameof(SelectedFieldCount));
            }
            catch (Exception e)
            {
                fetching.SetException(e);
                throw;
            }
            finally
            {
                _fetching = null;
            }
            // Resolved only on success; the finally block has already cleared _fetching, so a new
            // call after this point takes the early return through Fields.
            fetching.SetResult(_fields);

            // The related forms are loaded even when no subsection trait triggered them, so
            // RelatedFormTypes is set once this method returns normally.
            await FetchRelatedFormTypes();

            return _fields;
        }

        /// <summary>
        /// The field's selection and that of its children are restored from the report path, using
        /// this form's SearchLevel.
        /// </summary>
        private async Task<TraitColumnViewModel> CreateAndLoadFieldSelector(RecordTypeTrait ft)
        {
            var vm = new TraitColumnViewModel(ft, Host.Storage, Logger)
            {
                IsSelected = await IsColumnSelectedInPath(ft, false)
            };

            await vm.Load();

            await vm.InvalidateChildren();

            // Children are kept only if at least one of them is selected in the path; otherwise
            // they are dropped. Child selections set here are not reflected in the parent's
            // IsSelected.
            if (vm.Children is not null)
            {
                
                var anySelected = false;
                foreach (var child in vm.Children)
                {
                    child.IsSelected = await IsColumnSelectedInPath(child.RecordTypeTrait, true);
                    if (child.IsSelected)
                    {
                        anySelected = true;
                    }
                }

                if (!anySelected)
                {
                    vm.Children = null;
                }
            }

            // Only child forms check for a back-link. A relationship field qualifies when it
            // targets the parent's record type directly, or when storage reports IsDescendent for
            // the parent type and the target id.
            if (Parent is not null)
            {
                if (ft.Trait.IsRelationship())
                {
                    var relationshipRt = ft.GetRelationshipRecordTypeId();
                    if (relationshipRt == Parent.RecordType.Id
                        || await Host.Storage.IsDescendent(Parent.RecordType, relationshipRt!))
                    {
                        HandleParentRelationshipField(vm);                        
                    }

                }
            }

            // Subscribed last, so the selection states restored above do not mark the host as
            // customized.
            vm.PropertyChanged += OnFormFieldPropertyChanged;

            return vm;
        }

        /// <summary>
        /// Gives this form its own path, filtered to this record type, with the parent's record
        /// type filtered on the given relationship column. Dates, search-trait setting and report
        /// name carry over from the previous path.
        /// </summary>
        private void HandleParentRelationshipField(TraitColumnViewModel fieldViewModel)
        {
            
            // On the first call this is the host's path; on a later call it is the path built by
            // the previous call, so the last relationship field decides the filter column while
            // all of them are recorded.
            var basePath = Path;
            Path = new ReportGenerationPath(new QuickFilter()
                {
                    Query = new RecordQuery()
                    {
                        RecordTypeFilters = new []{ RecordType!.Id}
                    }
                }, null)
            {
                EndDate = basePath.EndDate,
                StartDate = basePath.StartDate,
                ReportName = FormPathDescription,
                AllSearchFormTraits = basePath.AllSearchFormTraits
            };

            Path.SetFilterColumn(Parent!.RecordType, new RecordColumnPath(fieldViewModel.RecordTypeTrait.Trait));


            if (_parentRelationships is null)
            {
                _parentRelationships = new List<TraitColumnViewModel>();
            }
            else
            {
                Logger.Debug("Multiple relationship paths exist for " + FormPathDescription);
            }

            _parentRelationships.Add(fieldViewModel);
        }

        /// <summary>
        /// For a subsection trait, selects all fields on each related form whose record type id, or
        /// group parent id, equals the trait's target type.
        /// </summary>
        private async Task HandleRelatedTableField(RecordTypeTrait ft)
        {
            if (RelatedFormTypes is null)
            {
                await FetchRelatedFormTypes();
            }

            var relatedTableRecordTypeId = ft.GetRelationshipRecordTypeId();

            foreach (var relatedFormType in RelatedFormTypes!)
            {
                if (relatedFormType.RecordType?.Id != relatedTableRecordTypeId &&
                    relatedFormType.RecordType?.GroupParentId != relatedTableRecordTypeId)
                {
                    continue;
                }

                // Forms that are already fully selected are left alone, so no second SelectAll
                // runs on them.
                if(relatedFormType.IsAllSelected)
                {
                    continue;
                }

                // While a template is being applied, the template decides which related tables are
                // included.
                if (Host.IsFromTemplate)
                {
                    Logger.Debug($"There is an explicit template loading so related table '{relatedFormType.Text}' will not be auto-selected");
                }
                else
                {
                    Logger.Debug($"Selecting related table '{relatedFormType.Text}' by default");
                    await relatedFormType.SelectAndIncludeByDefault();
                }
            }

        }

        /// <summary>
        /// SelectAll changes field selection, and that raises the host's customization flag through
        /// OnFormFieldPropertyChanged. If the flag was false before, it is put back, so a default
        /// selection does not count as a user customization.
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
        /// Awaits the fetch first because ToggleSelectAll dereferences Fields.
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

        /// <summary>
        /// Runs only while RelatedFormTypes is null. There is no in-flight guard here, so
        /// overlapping callers can each run the storage query before the first result is stored.
        /// </summary>
        private async Task FetchRelatedFormTypes()
        {
            if (RelatedFormTypes is not null)
            {
                return;
            }

            var related = await Host.Storage.GetRelatedForms(RecordType!);
            var formTypes = related.ToArray();

            // This form is passed as the parent, so the created child forms get SearchLevel one
            // higher.
            RelatedFormTypes = await Host.GetDistinctLeafForms(formTypes, this, null);
        }

        /// <summary>
        /// Walks each direct related form with the host's helper, which appends selected forms to
        /// the shared list.
        /// </summary>
        public async Task<List<ReportFormFieldsViewModel>> GetAllSelectedRelatedFormTypes()
        {
            var allIncludedRecordTypes = new List<ReportFormFieldsViewModel>();

            if (RelatedFormTypes is null)
            {
                await FetchRelatedFormTypes();
            }

            foreach (var form in RelatedFormTypes!)
            {
                GenerateQuickReportViewModel.GatherSelectedRecordTypes(form, ref allIncludedRecordTypes);
            }

            return allIncludedRecordTypes;
        }

        /// <summary>
        /// Gives "✓" when every field is selected and "✓+" if some field also has selected
        /// children. Otherwise it gives the count of fields that are selected or have selected
        /// children: 3 such fields, one of them partial, gives "3+". When fields are not loaded it
        /// gives null.
        /// </summary>
        private string? GetSelectedFieldCountString()
        {
            bool parentIsPartial = Fields?.Any(f => f.HasSelectedChildren) ?? false;
            
            if (IsAllSelected)
            {
                return parentIsPartial ? "✓+" : "✓";

            }

            var selected = Fields?.Count(f => f.IsSelected || f.HasSelectedChildren);
            var selectedStr = selected?.ToString();
            return parentIsPartial ? selectedStr + "+" : selectedStr;
        }

        /// <summary>
        /// Any change to a field's IsSelected or HasSelectedChildren marks the host as customized,
        /// which later turns off AllSearchFormTraits in GetReportGenerators.
        /// </summary>
        private void OnFormFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName!.Equals(nameof(TraitColumnViewModel.IsSelected)))
            {
                RaisePropertyChanged(nameof(HasSelectedFields));
                RaisePropertyChanged(nameof(SelectedFieldCount));
                RaisePropertyChanged(nameof(IsAllSelected));
                Host.HasColumnCustomizations = true;
            }
            else if (e.PropertyName!.Equals(nameof(TraitColumnViewModel.HasSelectedChildren)))
            {
                Host.HasColumnCustomizations = true;
                RaisePropertyChanged(nameof(SelectedFieldCount));
                RaisePropertyChanged(nameof(HasSelectedFields));
            }
        }

        private async Task<bool> IsColumnSelectedInPath(RecordTypeTrait ft, bool isRelatedTrait)
        {
            bool result = await Host.IsColumnInPath(ft, isRelatedTrait, SearchLevel);

            return result;
        }

        /// <summary>
        /// Needs loaded Fields. Selecting all sets only the top-level fields, while deselecting
        /// also clears each child column, so no nested selection survives.
        /// </summary>
        public void ToggleSelectAll(bool selectAll)
        {
            foreach (var field in Fields!)
            {
                field.IsSelected = selectAll;
                if (!selectAll && field.Children != null)
                {
                    foreach(var child in field.Children)
                    {
                        child.IsSelected = false;
                    }
                }
            }
            RaisePropertyChanged(nameof(IsAllSelected));

            // Lets the host refresh its own select-all state after a bulk change.
            Host?.RaisePropertyChanged(nameof(GenerateQuickReportViewModel.SelectAll));
        }

        /// <summary>
        /// Builds the generators for this form and attaches the generators of its selected related
        /// forms as nested data. An empty array means nothing is selected here.
        /// </summary>
        public async Task<ReportDataGenerator[]?> GetReportGenerators()
        {
            var generators = new List<ReportDataGenerator>();
            if (!HasSelectedFields)
            {
                return generators.ToArray();
            }

            // A null filter path becomes a single null entry, so the loop still runs once and
            // builds unfiltered generators.
            var paths = await GetFilterPath() ?? new List<RecordColumnPath?> { null };
            foreach (var filterColumnPath in paths)
            {
                var filter = await GetUpdatedFilter();
                // AllSearchFormTraits survives only while the user has not customized any columns.
                var reportGenerationPath = new ReportGenerationPath(filter, filterColumnPath)
                {
                    AllSearchFormTraits = Path.AllSearchFormTraits && !Host.HasColumnCustomizations
                };
                var records = Host.ReportItems; // host is the form.  If this is a child form, the generator does _not_ allow multiple filter records
                // Only the top-level form makes one generator per report item, each filtered by
                // that record. Related data ids are looked up only when there is exactly one item.
                if (records != null && SearchLevel <= 1)
                {
                    (Trait, Record)[]? relatedData = null;
                    if (records.Count == 1)
                    {
                        relatedData = await RecordMultiSelectViewModel.GetRelatedDataIds(records[0]).ConfigureAwait(false);
                    }

                    foreach (var record in records)
                    {
                        var template = new ReportTemplate()
                        {
                            Path = reportGenerationPath,
                            IncludedRecordDetails = await Host.GetIncludedRecordDetails(),
                            RelatedData = relatedData,
                            CoordinateSystem = Host.AppSettings.CoordinateSystemSettings
                        };

                        var generator = new ReportDataGenerator(template, Host.Storage, Host.AppSettings,
                            Host.SpatialReferenceServices, Host.IncludeExtras, (reportGenerationPath.FilterColumnPath, record.Record))
                        {
                            PrefetchedData = Host.Message.PrefetchedData?.Where(f => f.RecordType == RecordType).ToArray()
                        };

                        generators.Add(generator);
                    }
                }
                else
                {
                    // Child forms, or a report with no items, get a single generator with no
                    // filter record; included record details are added only at the top level.
                    var template = new ReportTemplate
                    {
                        Path = reportGenerationPath,
                        IncludedRecordDetails = SearchLevel <= 1 ? await Host.GetIncludedRecordDetails() : null,
                        RelatedData = Host.Template.RelatedData,
                        CoordinateSystem = Host.AppSettings.CoordinateSystemSettings
                    };


                    var generator = new ReportDataGenerator(template, Host.Storage, Host.AppSettings, Host.SpatialReferenceServices, Host.IncludeExtras, (filterColumnPath, null));
                    if (SearchLevel <= 1 && Path.ReportName != null)
                    {
                        generator.ReportName = Path.ReportName;
                    }
                    generators.Add(generator);
                }

                // Related generators are built recursively and hang on the last generator made so
                // far. The loop then stops, so with several filter paths only the first one is
                // used once nesting happens, and a warning is logged.
                if (RelatedFormTypes?.Count(f => f.HasSelectedFields) > 0 && generators.Count > 0)
                {
                    var relatedGeneratorSets = new List<ReportDataGenerator>();
                    foreach (var related in RelatedFormTypes.Where(f => f.HasSelectedFields))
                    {
                        var data = await related.GetReportGenerators();
                        if (data != null && data.Length > 0)
                        {
                            relatedGeneratorSets.AddRange(data);
                        }
                    }

                    if (relatedGeneratorSets.Count > 0)
                    {
                        if (paths.Count > 1)
                        {
                            Logger.Warn("Cannot filter on multiple columns when nested");
                        }
                        var last = generators.Last();
                        last.NestedData = relatedGeneratorSets.ToArray();
                        break;
                    }
                }

            }

            return generators.ToArray();
        }

        /// <summary>
        /// Works out which column links this form's rows to the filter: first the parent
        /// back-links, then a column of the report items' record type. Null means no filtering by
        /// column.
        /// </summary>
        private async Task<IList<RecordColumnPath?>?> GetFilterPath()
        {
            var filterPaths = new List<RecordColumnPath?>();

            // Once any back-link field is selected, every recorded back-link field is returned as
            // a path, not only the selected ones.
            if (SearchLevel > 1 && _parentRelationships?.Count(t => t.IsSelected) > 0)
            {
                foreach(var parentTrait in _parentRelationships)
                {
                    filterPaths.Add(new RecordColumnPath(parentTrait.RecordTypeTrait.Trait, null));
                }
                if (filterPaths.Count > 0)
                {
                    return filterPaths;
                }
            }

            // The first report item's record type sets the target type, so all items are assumed
            // to share it.
            var filterRecordType = Host.ReportItems?.FirstOrDefault()?.RecordType;
            if (filterRecordType == null)
            {
                return null;
            }

            // When storage reports IsDescendent for this form's type and the target id, no linking
            // column is needed and null is returned.
            if(await Host.Storage.IsDescendent(RecordType!, filterRecordType.Id))
            {
                return null;
            }

            foreach (var field in Fields!)
            {
                var formId = field.RecordTypeTrait.GetRelationshipRecordTypeId();
                if (formId is not null)
                {
                    // A relationship field that targets the filter type (by the IsDescendent
                    // check) becomes a direct path. A field that instead targets the parent's type
                    // is chained onto each of the parent's own filter paths, building a multi-hop
                    // path through the ancestors.
                    if (await Host.Storage.IsDescendent(filterRecordType, formId))
                    {
                        filterPaths.Add(new RecordColumnPath(field.RecordTypeTrait.Trait, null));
                        continue;
                    }
                    if (Parent is not null)
                    {
                        if (await Host.Storage.IsDescendent(Parent.RecordType, formId))
                        {
                            var additionalPath = await Parent.GetFilterPath();
                            if (additionalPath is not null)
                            {
                                foreach(var path in additionalPath)
                                {
                                    filterPaths.Add(new RecordColumnPath(field.RecordTypeTrait.Trait, null, path));
                                }
                            }
                        }
                    }
                }
            }

            // Several matches are all returned, with a warning; the caller then makes a generator
            // per path.
            if (filterPaths.Count > 0)
            {
                if (filterPaths.Count > 1)
                {
                    Logger.Warn("Multiple filter pahts found to matching a column of type " + filterRecordType.Name + " on " + RecordType!.Name);
                }
                return filterPaths;
            }

            Logger.Warn($"Failed to find a column matching form type '{filterRecordType.Name}' on the recordType '{RecordType!.Name}'");
            return null;
        }

        /// <summary>
        /// Copies the current path's query, limits it to this form's record type, and sets the
        /// visible columns to the selected ones.
        /// </summary>
        private async Task<QuickFilter> GetUpdatedFilter()
        {
            var columns = await GetSelectedColumns();
            
            var template = Path.Filter;
            RecordQuery query  = template.Query;
            // For nested forms the single record id is cleared and the row limit is set to 4000.
            if (SearchLevel > 1)
            {
                // recordId and limit are set by the query template itself
                query = query with { RecordId = null, Limit = 4000};
            }
            var filter = new QuickFilter { Query = query with { RecordTypeFilters = new[] { RecordType!.Id} }, VisibleColumns = columns.ToArray() };

            return filter;
        }

        private Task<List<(RecordColumnHeaderType Type, string value)>> GetSelectedColumns()
        {
            return GetSelectedColumns(Fields!, Host.Storage);
        }

        /// <summary>
        /// Collects column headers for every field that is selected or has selected children.
        /// Duplicate header tuples are skipped, and list order follows field order.
        /// </summary>
        internal static async Task<List<(RecordColumnHeaderType Type, string value)>> GetSelectedColumns(
            IList<TraitColumnViewModel> fields, IDataStorage storage)
        {
            List<(RecordColumnHeaderType Type, string value)> customColumns = new();

            foreach (var column in fields.Where(c => c.IsSelected || c.HasSelectedChildren))
            {
                var headers = await ColumnSelectorViewModel.GetSelectedColumns(column, storage);
                foreach(var header in headers)
                {
                    if (!customColumns.Contains(header.Header))
                    {
                        // A date trait flagged as the record's date becomes a Date header carrying
                        // the same value, unless it comes from a related trait.
                        if (header.Key?.DataType == DataType.DateTime && 
                            IsFormDateOverride(header.Key) &&
                            header.Type != RecordColumnHeaderType.RelatedTrait)
                        {
                            customColumns.Add((RecordColumnHeaderType.Date, header.Header.Item2));
                        }
                        else
                        {
                            customColumns.Add(header.Header);
                        }
                        
                    }
                }
            }

            return customColumns;
        }

        /// <summary>
        /// True only when the metadata is DateTraitMetaData and IsRecordDate is exactly true; null
        /// or any other metadata gives false.
        /// </summary>
        private static bool IsFormDateOverride(Trait itemKey)
        {

            var customizations = itemKey.MetaData as DateTraitMetaData;
            if (customizations is not null)
            {
                if (customizations.IsRecordDate == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Saves this form's selected columns and, recursively, a child template for each related
        /// form that has a selection. Children follow the order of RelatedFormTypes.
        /// </summary>
        public async Task<ReportFormTemplate> GetReportTemplate()
        {
            var children = new List<ReportFormTemplate>();

            if (RelatedFormTypes != null)
            {
                foreach (var related in RelatedFormTypes)
                {
                    if (related.HasSelectedFields)
                    {
                        children.Add(await related.GetReportTemplate());
                    }
                }
            }

            var variable = new ReportFormTemplate
            {
                RelatedForms = children.ToArray(),
                RecordTypeId = RecordType!.Id,
                SelectedColumns = (await GetSelectedColumns()).ToArray()
            };
            return variable;
        }

        /// <summary>
        /// Reapplies a saved template: columns first, then each saved child matched to an already
        /// loaded related form by record type id. Saved children without a matching form are
        /// ignored.
        /// </summary>
        public async Task Load(ReportFormTemplate item)
        {
            Logger.Debug($"Loading template customization for '{FormPathDescription ?? Text ?? RecordType!.Name}'");
            await SelectColumns(item.SelectedColumns);

            // RelatedFormTypes is filled here as a side effect of SelectColumns fetching the
            // fields. When the template has no selected columns, no fetch happens, and the related
            // forms in the template are skipped unless they were loaded earlier.
            if (item.RelatedForms is not null && RelatedFormTypes is not null)
            {
                foreach (var relatedForm in item.RelatedForms)
                {
                    var match = RelatedFormTypes.FirstOrDefault(f => f.RecordType!.Id == relatedForm.RecordTypeId);
                    if (match is not null)
                    {
                        // The host is pointed at this form and its related list before recursing,
                        // so the child's own loading runs against the right host state.
                        Host.CurrentRelatedForm = this;
                        await Host.UpdateRelatedFormTypes(RelatedFormTypes);
                        await match.Load(relatedForm);
                    }
                }
            }
        }

        private async Task SelectColumns((RecordColumnHeaderType Type, string Value)[]? selectedColumns)
        {
            // A null column list leaves the current selection untouched and fetches nothing.
            if (selectedColumns == null) return;

            if (Fields is null)
            {
                await FetchRecordTypeFields();
            }
            await ColumnSelectorViewModel.LoadSelectedColumns(selectedColumns, Fields!, Logger);
        }
    }
}
