using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Galsanex.ViewModel.Messaging;
using DynamicData;

namespace Galsanex.ViewModel.Filtering
{
    /// <summary>
    /// Represents a RecordType that can be used to filter the records that the user sees on any given form.
    /// </summary>
    public class RecordTypeFilterOption : CascadingSelectionItem, IRecordTypeFilterGroup
    {
        bool _fetchedChildren = false;
        TraitFilterGroup? _traitFilterGroup;
        List<TraitFilterOption>? _traitFilterOptions;

        protected RecordTypeFilterOption(RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root, bool? initialSelectionState = null) : base(root.Host, recordType.Name, recordType.GetIcon(), recordType.Color, initialSelectionState)
        {
            Storage = storage;
            Root = root;
            RecordType = recordType;
            IsSelectable = true;
            Color = recordType.Color;
            IsGroup = true;

            WeakReferenceMessenger.Default.RegisterSafe<BulkOperationCompletedMessage>(this, WhenBulkOperationCompletes);
            Disposable.Create(() => WeakReferenceMessenger.Default.UnregisterAll(this)).DisposeWith(this);
        }

        /// <summary>
        /// Creates a new RecordTypeFilterOption.
        /// </summary>
        public static async Task<RecordTypeFilterOption> Create(RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root, bool? initialSelectionState = null, TraitFilterOption? relatedParent = null)
        {
            if (relatedParent is not null)
            {
                return new NestedRecordTypeFilterOption(recordType, storage, root, relatedParent);
            }
            else
            {
                var option = new RecordTypeFilterOption(recordType, storage, root, initialSelectionState);
                await option.Initialize();
                return option;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Storage.DataChanged -= OnStorageDataChanged;

                if (_traitFilterGroup is not null)
                {
                    _traitFilterGroup.Dispose();
                    _traitFilterGroup = null;
                }
                if (_traitFilterOptions is not null)
                {
                    foreach (var trait in _traitFilterOptions)
                    {
                        trait.Dispose();
                    }
                    _traitFilterOptions = null;
                }
            }

            base.Dispose(disposing);
        }

        async Task Initialize()
        {
            if ((Storage as ISynchronizableDataStorage)?.HasPendingTransaction() != true)
            {
                await InvalidateRecordCountAndVisibility();
            }

            Storage.DataChanged += OnStorageDataChanged;
        }

        async Task InvalidateRecordCountAndVisibility()
        {
            var filter = new RecordQuery
            {
                RecordTypeFilters = [RecordType.Id],
                QueryMetaData = new()
                {
                    CountOnly = true
                }
            };

            // When the host is scoped to an origin record, the count is narrowed to that record so
            // the number matches what the form can actually show.
            if ((Host as IFilterOptionsViewModel)?.OriginRecordFilter is not null)
            {
                filter = filter with { RecordId = ((IFilterOptionsViewModel)Host).OriginRecordFilter?.Id };
            }

            try
            {
                // Storage can be closed while this async work is still queued, so the count is
                // cleared instead of querying closed storage. Visibility is left as it was.
                if (!Storage.IsInitialized)
                {
                    Logger.LogWarning("Storage is no longer open to invalidate record count");
                    RecordCount = null;
                    ShowRecordCount = false;
                }
                else
                {
                    // SearchRecords fills the count into the same filter object it was given,
                    // which is why the count is read back from filter.QueryMetaData right after
                    // the call.
                    await Storage.SearchRecords(filter);
                    RecordCount = filter.QueryMetaData.Count;
                    // An option with zero records hides itself and its count; any nonzero count
                    // makes it visible again.
                    IsVisible = ShowRecordCount = RecordCount != 0;
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogWarning(ex, "Failed to determine record count for record type {RecordType}. It may have been deleted.", RecordType.Name);
                RecordCount = null;
                IsVisible = ShowRecordCount = false;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to determine record count for record type {RecordType}", RecordType.Name);
                RecordCount = null;
                ShowRecordCount = false;
            }
        }

        async void OnStorageDataChanged(object? sender, DataObjectChangedEventArgs e)
        {
            // Changes made inside a pending transaction are ignored here; counts are refreshed
            // once the bulk work finishes, through WhenBulkOperationCompletes.
            if ((Storage as ISynchronizableDataStorage)?.HasPendingTransaction() == true)
            {
                return;
            }

            if (!e.ChangedTypesInclude<Record>())
            {
                return;
            }
            // An event that names no specific objects cannot be matched against this type, so the
            // count is recomputed in full. The work is registered as a handling task so the event
            // source can track it.
            if (!e.DataObjects.Any())
            {
                e.AddHandlingTask(InvalidateRecordCountAndVisibility);
                return;
            }
            // Removals are skipped because their records cannot be checked for descent from this
            // type.
            if (e.ChangeType == Galsanex.Storage.ChangeType.Delete)
            {
                return;
            }

            foreach (var record in e.DataObjects.OfType<Record>())
            {
                // The count is recomputed once for every changed record that descends from this
                // type, so one event with several matching records runs several queries.
                var isChild = await Storage.IsDescendent(record.RecordType, RecordType.Id);
                if (isChild)
                {
                    await InvalidateRecordCountAndVisibility();
                }
            }
        }

        /// <summary>
        /// Gets the DataSync Record Storage to read records from.
        /// </summary>
        public IDataStorage Storage { get; }
        /// <summary>
        /// Gets the Root LogicalFilterItem where such filters are stored.
        /// </summary>
        public AllRecordTypesFilterOption Root { get; }

        /// <summary>
        /// Gets the Form Traits that are related to the Record Type and can be filtered on.
        /// </summary>
        public ICollection<RecordTypeTrait> RecordTypeTraits { get; private set; }

        public override bool IsExplicitSelection
        {
            get
            {
                // Indeterminate state means some narrowing is in effect. It counts as explicit
                // when a selected trait filter targets this exact record type.
                if (IsSelected is null)
                {
                    // it doesn't have parent filters selected, does it have children that are traits?
                    var childTraitFilters = GetAppliedTraitFilters();
                    if (childTraitFilters is not null && childTraitFilters.Count > 0)
                    {
                        if (childTraitFilters.Any(f => f.IsSelected == true && f.RecordType == RecordType))
                        {
                            // if it has children that are traits, then we don't need to worry about it being implictly selected because of nested logic.
                            // it has been explicitly selected.
                            return true;
                        }
                    }
                }
                else if (IsSelected == true)
                {
                    // A selected child under a grouped parent whose record type children are all
                    // selected counts as implied by that parent, not chosen by the user.
                    var parentRecordTypeFilter = Parent as RecordTypeFilterOption;
                    if (parentRecordTypeFilter is not null && parentRecordTypeFilter._traitFilterGroup is not null)
                    {
                        if (parentRecordTypeFilter.Children.OfType<RecordTypeFilterOption>().All(c => c.IsSelected ?? false))
                        {
                            return false;
                        }
                    }
                }

                return base.IsExplicitSelection;
            }
        }

        /// <summary>
        /// Gets the Form Trait filters provided by this record type filter option, not including its child record type group options.
        /// </summary>
        public IEnumerable<TraitFilterOption> TraitFilterOptions => _traitFilterGroup?.FilterOptions is not null
            ? _traitFilterGroup.FilterOptions.Concat(Children.OfType<TraitFilterOption>())
            : Children.OfType<TraitFilterOption>();

        /// <summary>
        /// Get a value indicating whether this item is selected because of a parent's selection state.
        /// </summary>
        public bool IsImplicitlySelected
        {
            get
            {
                // When the all-records root is selected, every option is implicitly selected
                // whatever its own state.
                if (Root?.IsSelected == true)
                {
                    return true;
                }
                if (IsSelected == true && !IsExplicitSelection)
                {
                    return true;
                }

                return false;
            }
        }

        public RecordType RecordType { get; }

        IEnumerable<IEditableTraitFilter> IRecordTypeFilterGroup.TraitFilterOptions => TraitFilterOptions;

        IList<IAppliedTraitFilter> IRecordTypeFilterGroup.GetAppliedTraitFilters()
        {
            // convert to read array since IList doesn't support casting.
            return GetAppliedTraitFilters().Cast<IAppliedTraitFilter>().ToArray();
        }

        protected internal override async Task SetIsSelected(bool? value, SelectionChangeSource source, CascadingSelectionItem? originator)
        {
            // A parent cascade from an already selected root resets this option to unselected
            // instead of selecting it, because the root alone already covers all records.
            if (source == SelectionChangeSource.Parent && originator == Root && Root.IsSelected == true && value == true)
            {
                // this is the all records filter, and we are getting selected, and the all records filter is already selected, reset/clear this filter.
                if (IsSelected != false)
                {
                    await base.SetIsSelected(false, SelectionChangeSource.Parent, originator);
                }
            }
            else
            {
                await base.SetIsSelected(value, source, originator);
            }
        }

        protected override async Task Click()
        {
            // The first click may come before the children are loaded, so they are fetched off the
            // main thread before the base click logic runs.
            if (Children is null)
            {
                await App.RunOffMainThread(FetchChildren).ConfigureAwait(false);
            }

            await base.Click().ConfigureAwait(false);
        }

        protected override async Task OnIsToggledChanged()
        {
            if (IsToggled)
            {
                if (!_fetchedChildren)
                {
                    // when the user toggles the expander, we need to fetch children so the user can see what is available to filter on.
                    await FetchChildren();
                }

                // Expanding a node while neither it nor the root is selected selects it, so that
                // the parent or root can unselect in response.
                if (IsSelected == false && Root?.IsSelected == false)
                {
                    // if the user just expanded this node, then this node needs to select (which happens implicitly) and cause the root/parent to unselect.
                    IsSelected = true;
                }
            }
            await base.OnIsToggledChanged();
        }

        protected override async Task OnCascadeChildSelectionState(bool value, CascadingSelectionItem? originator, CascadingSelectionItem child)
        {
            // Selecting a trait filter must not select this record type through the usual child
            // cascade, because trait filters narrow this type rather than add to it.
            if (child is TraitFilterOption)
            {
                if (value)
                {
                    // by performing an AND
                    return;
                }
            }

            await base.OnCascadeChildSelectionState(value, originator, child);
        }

        /// <summary>
        /// Polygon geometry, record type condition and hidden traits get no filter option.
        /// </summary>
        private static bool IsFilterable(RecordTypeTrait t)
        {
            if (t.Trait.DataType == DataType.GeoSpatial && t.Trait.ValueType.GetValueOrDefault() == 3)
                return false;

            if (t.IsFormCondition())
                return false;

            return !t.Hidden;
        }

        internal protected async Task<(List<RecordTypeTrait> recordTypeTraits, List<TraitFilterOption> filterOptions)> CreateTraitFilterOptions()
        {
            var traits = await Storage.GetRecordTypeTraits(RecordType);
            var recordTypeTraits = traits.ToList();
            var filterOptions = new List<TraitFilterOption>();
            // Every trait is kept in RecordTypeTraits, but only filterable traits get a filter
            // option.
            foreach (var recordTypeTrait in recordTypeTraits.Where(IsFilterable))
            {
                filterOptions.Add(await TraitFilterOption.Create(this, recordTypeTrait, Storage));
            }

            return (recordTypeTraits, filterOptions);
        }

        internal protected async Task<ObservableCollection<CascadingSelectionItem>> FetchChildren()
        {
            // The flag is set before any await so that expanding and selecting at the same moment
            // do not both start a fetch.
            _fetchedChildren = true;
            // The earlier busy state is restored at the end, not cleared, so an outer operation
            // that set IsBusy stays busy.
            var previouslyBusy = IsBusy;
            IsBusy = true;

            Logger.LogDebug(Children?.Count > 0 ? $"'{Text}' had already fetched {Children.Count} previously. Re-fetching children" : $"Fetching children for filter option '{Text}'");

            var childRecordTypes = await Storage.GetChildRecordTypes(RecordType);
            List<RecordType> sortedChildren = [.. childRecordTypes];
            // Child types are sorted by name, case-insensitive in the current culture, so the list
            // order is stable for the user.
            sortedChildren.Sort((f1, f2) => string.Compare(f1.Name, f2.Name, StringComparison.CurrentCultureIgnoreCase));

            var rebuiltChildren = new ObservableCollection<CascadingSelectionItem>();

            if (sortedChildren.Count > 0)
            {
                // add the record type filter owned by this record type, and also nest each child filter option here.

                IsGroup = true;

                foreach (var child in sortedChildren)
                {
                    var childOption = await CreateRecordTypeGroupChild(child);
                    rebuiltChildren.Add(childOption);
                }
            }

            // A type with no child types lists its trait filters directly. A type with child types
            // gathers its traits into a single TraitFilterGroup placed after the child options.
            if (rebuiltChildren.Count == 0)
            {
                // do trait filter options
                (var recordTypeTraits, var filterOptions) = await CreateTraitFilterOptions();

                RecordTypeTraits = recordTypeTraits;
                _traitFilterOptions = filterOptions;

                if (filterOptions is not null)
                {
                    rebuiltChildren.AddRange(filterOptions);
                }
            }
            else
            {
                _traitFilterGroup = new TraitFilterGroup(this);
                rebuiltChildren.Add(_traitFilterGroup);
                await _traitFilterGroup.LoadChildren();
            }

            await SetChildren(rebuiltChildren);

            IsBusy = previouslyBusy;
            return rebuiltChildren;
        }

        /// <summary>
        /// Creates a child filter option. This allows derived classes (specifically NestedRecordTypeFilterOption) to customize child creation.
        /// </summary>
        protected virtual async Task<RecordTypeFilterOption> CreateRecordTypeGroupChild(RecordType child)
        {
            return await RecordTypeFilterOption.Create(child, Storage, Root);
        }

        protected override async Task HandleChildIsSelectedChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is IFormFieldFilter childTraitFilter)
            {
                // Counts child trait filters that are selected or explicitly chosen; this decides
                // whether this record type should stay fully selected or become indeterminate.
                var appliedChildFilters = GetAppliedTraitFilters().Where(f => f.IsExplicitSelection || f.IsSelected == true).ToList();
                if (IsSelected == true)
                {
                    if (appliedChildFilters.Count > 0)
                    {
                        // When the only applied filter is the one that just changed and the root
                        // is selected, the selection is narrowed to this path: every ancestor
                        // becomes indeterminate, and everything else under the root is deselected.
                        if (appliedChildFilters.Count == 1 && appliedChildFilters[0].ParentTraitOption == childTraitFilter)
                        {
                            if (Root?.IsSelected == true)
                            {
                                // there is only one explicit filter here
                                Logger.LogInformation("Hiding all record types to filter on " + Text + " - " + childTraitFilter.Text);
                                var chainFromOriginator = new List<CascadingSelectionItem>()
                                {
                                    e.Originator!
                                };
                                if (e.Originator != childTraitFilter)
                                {
                                    // descendents of the trait (lookups) will bubble up and say this is their parent, add them too.
                                    chainFromOriginator.Add((CascadingSelectionItem)childTraitFilter);
                                }

                                // Walks from this option up to the root. Each ancestor is made
                                // indeterminate and added to the chain that DeselectAllExcept
                                // keeps.
                                CascadingSelectionItem? previousCheckbox = this;
                                while (previousCheckbox is not null)
                                {
                                    if (previousCheckbox != this)
                                    {
                                        await previousCheckbox.SetIsSelected(null, SelectionChangeSource.Child, e.Originator ?? this);
                                    }
                                    chainFromOriginator.Add(previousCheckbox);
                                    previousCheckbox = previousCheckbox.Parent;
                                }

                                await Root!.DeselectAllExcept(chainFromOriginator);
                            }
                        }

                        Logger.LogDebug("Setting {OptionText} to null selection because field filter {FilterText} changed", Text, childTraitFilter.Text);
                        // always do this, the point is to remove this record type from the narrowing filter results.
                        await SetIsSelected(null, SelectionChangeSource.Child, e.Originator);
                    }
                }
                else if (IsSelected is null)
                {
                    // When the last trait filter is removed from an indeterminate node, the node
                    // goes back to plain selection. A node whose previous state was false is not
                    // reselected.
                    if (appliedChildFilters.Count == 0 && e.OldValue != false) // the original selection shouldn't become indeterminate, but once children become implicitly selected due to users selecting trait checkboxes, the parent should select anew.
                    {
                        if (!Children.OfType<RecordTypeFilterOption>().Any() && Children.OfType<RecordTypeFilterOption>().All(f => f.IsSelected == true))
                        {
                            // it's a leaf node and children are all selected, now lets reset this node since the user needs to have something selected here.
                            await SetIsSelected(true, SelectionChangeSource.Child, e.Originator);
                        }
                        else
                        {
                            // if the user removed the last child filter, we need to set the node back to behavior being implicit rather than explicit.
                            await SetIsSelected(true, SelectionChangeSource.Child, e.Originator);
                        }
                    }
                }
                else if (appliedChildFilters.Count > 0)
                {
                    await SetIsSelected(null, SelectionChangeSource.Child, e.Originator);
                }
            }
            else
            {
                await base.HandleChildIsSelectedChanged(sender, e);
            }
        }

        protected override async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem? originator)
        {
            await base.OnIsSelectedChanged(previous, value, source, originator);

            // The children are loaded only on a user selection that has not fetched them yet;
            // selections cascaded from elsewhere do not trigger a fetch.
            if (value == true && source == SelectionChangeSource.Self && !_fetchedChildren)
            {
                // when the checkbox is selected make sure the children are populated.
                await FetchChildren();
            }
        }

        public IEnumerable<RecordType> GetRecordTypeFilters()
        {
            var filters = new List<RecordType>();
            // Explicit selection counts even when IsSelected is null, so a type narrowed by trait
            // filters still appears in the record type filter list.
            if (IsSelected == true || IsExplicitSelection)
            {
                filters.Add(RecordType);
            }

            if (Children is not null)
            {
                foreach (var child in Children.OfType<RecordTypeFilterOption>())
                {
                    filters.AddRange(child.GetRecordTypeFilters());
                }
            }

            return filters;
        }

        /// <summary>
        /// Sets the filter option for the given record type to the given selection state, or null to reset it to its default state.
        /// </summary>
        public async Task<bool> SetFormFilter(RecordType recordType, bool? selectionState)
        {
            if (RecordType == recordType)
            {
                await SetIsSelected(selectionState, SelectionChangeSource.External, this);
                return true;
            }

            // A type that does not descend from this one is rejected without fetching children,
            // which keeps the search from loading unrelated branches.
            if (!await Storage.IsDescendent(recordType, RecordType.Id))
            {
                return false;
            }

            var children = Children;
            // The children are loaded on demand so a nested record type can be found even if this
            // node was never expanded.
            if (children is null || children.Count == 0)
            {
                children = await FetchChildren();
            }

            foreach (var child in children.OfType<RecordTypeFilterOption>())
            {
                var found = await child.SetFormFilter(recordType, selectionState);
                if (found)
                {
                    return true;
                }
            }

            return false;
        }

        public IList<AppliedTraitFilterOption> GetAppliedTraitFilters()
        {
            var filters = new List<AppliedTraitFilterOption>();

            if (Children is null)
            {
                return filters;
            }

            // Trait filters are gathered from direct trait options, from options that are already
            // applied, and from a trait group, so grouped and leaf types report the same way.
            foreach (var child in Children)
            {
                if (child is TraitFilterOption traitFilterOption)
                {
                    filters.AddRange(traitFilterOption.GetTraitFilters());
                }
                else if (child is AppliedTraitFilterOption otherTraitFilterOption)
                {
                    filters.Add(otherTraitFilterOption);
                }
                else if (child is TraitFilterGroup traitFilterGroup)
                {
                    filters.AddRange(traitFilterGroup.GetTraitFilters());
                }
            }

            return filters;
        }

        async void WhenBulkOperationCompletes(object recipient, BulkOperationCompletedMessage message)
        {
            // The refresh runs through message.HandleAsync so the sender can track when the record
            // count work finishes.
            await message.HandleAsync(async () =>
            {
                await InvalidateRecordCountAndVisibility();
            });
        }
    }
}
