/*
 * Builds and tracks the filter choices for a record list: record-type options, user options, a
 * hide-completed toggle, saved quick filters, a date range and an optional record-selection
 * filter. LoadFilterOptions assembles these into SelectableFilters, and items report selection
 * changes back through OnSelectionChanged. Those changes lead to InvalidateAppliedFilters, which
 * compares the current selection with the last snapshot, rebuilds AppliedFilters and raises
 * AppliedFiltersChanged unless SuppressAppliedFilterChanges is set. LoadFilter restores a saved
 * RecordQuery under a semaphore by clearing silently and then re-selecting record types, traits,
 * users, records, the completed toggle and dates. Storage change events reload the record-type
 * options, at once for deletes and throttled otherwise.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Filtering;

public class FilterOptionsViewModel : ScreenViewModel<FilterOptionsMessage>, IFilterOptionsViewModel, ICascadingSelectionHost
{
    public FilterOptionsViewModel(IProjectStorage storage, IApplication app, ILogger logger) : base(logger)
    {
        // The end of today at 23:59:59 plus one month, fixed at construction; built on 10 March it
        // is 10 April 23:59:59.
        MaxDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59).AddMonths(1);

        Storage = storage;
        App = app;
        UserFilterGroup = new UsersFilterGroup(Storage, this);
        // Starts invisible; it joins SelectableFilters only through the IsVisible handler or when
        // LoadFilterOptions finds it visible.
        HideCompletedFilter =
            new CascadingSelectionItem(this, StringResources.Filter_HideCompletedTasks, AppIcon.FilterBar, "#5f5f5f", false, null)
            {
                IsSelectable = true,
                IsVisible = false
            };
        // Paired with the unsubscriptions in Dispose; all three events go to one handler, which
        // sorts them by ChangeType.
        Storage.DataDeleted += OnStorageDataChanged;
        Storage.DataInserted += OnStorageDataChanged;
        Storage.DataUpdated += OnStorageDataChanged;
        QuickFiltersViewModel = new QuickFiltersViewModel(storage, app, logger);

        HideCompletedFilter.PropertyChanged += OnHideCompletedTasksItemPropertyChanged;
    }

    /// <summary>
    /// Keeps SelectableFilters in step with the hide-completed item's visibility. Before options
    /// are loaded nothing happens here, and LoadFilterOptions inserts the item at index 0 instead.
    /// Here it is appended at the end. The Contains checks keep it from being added twice or
    /// removed when absent.
    /// </summary>
    private void OnHideCompletedTasksItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CascadingSelectionItem.IsVisible))
        {
            if (SelectableFilters is not null)
            {
                if (HideCompletedFilter.IsVisible)
                {
                    if (!SelectableFilters.Contains(HideCompletedFilter))
                    {
                        SelectableFilters.Add(HideCompletedFilter);
                        // Raised as well as the collection's own change event, for bindings that
                        // watch the property rather than the collection.
                        OnPropertyChanged(nameof(SelectableFilters));
                    }
                }
                else
                {
                    if (SelectableFilters.Contains(HideCompletedFilter))
                    {
                        SelectableFilters.Remove(HideCompletedFilter);
                        OnPropertyChanged(nameof(SelectableFilters));
                    }
                }
            }
        }
    }

    private ObservableCollection<CascadingSelectionItem> _selectableFilters;

    private bool _hasFilters;
    private RelayCommand _clearFilterCommand;
    /// <summary>
    /// Cached explicit filters behind AppliedFilters; null marks the cache as stale, so the next
    /// read rebuilds it.
    /// </summary>
    private List<CascadingSelectionItem> _appliedFilters;
    private AsyncRelayCommand _hideCommand;
    /// <summary>
    /// Snapshot of every item from GetAllAppliedFilters, explicit or not, with its IsSelected value
    /// at the last rebuild; HasDifferences compares against it.
    /// </summary>
    private Dictionary<CascadingSelectionItem, bool?> _lastFiltersApplied;
    private IList<CascadingSelectionItem> _additionalAppliedFilter;
    private DateTime? _endDate;
    private string _filteredFormColor;
    private bool _loading;
    private Task _loadTask;
    private Record _originRecordFilter;
    private AllRecordTypesFilterOption _recordTypeFilters;
    /// <summary>
    /// Allows one LoadFilter at a time.
    /// </summary>
    private readonly SemaphoreSlim _applyFilterLock = new(1);
    /// <summary>
    /// Last query restored by LoadFilter. Any change to the applied filters clears it, so the same
    /// query can be applied again later.
    /// </summary>
    private RecordQuery _lastSavedFilterApplied;
    /// <summary>
    /// Created once on first use, so every throttled reload shares one throttle key.
    /// </summary>
    private Guid? _throttleId;
    /// <summary>
    /// Cached so the throttle receives the same delegate instance on every call.
    /// </summary>
    private Func<Task> _reloadRecordTypeFilterOptions;
    private AsyncRelayCommand _saveFilterCommand;

    private string _searchText;
    private DateTime? _startDate;
    private bool _isSearchTextVisible;
    private bool _suppressAppliedFilterChanges;
    private RelayCommand _deselectAllCommand;

    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }

    public bool ShowDateRange => true;
    public DateTime MaxDate { get; }
    public DateTime MinDate => new(2000, 1, 1);

    /// <summary>
    /// Start dates are normalised. Any time after 01:59 is cut back to midnight, so 14:30 becomes
    /// 00:00, while 01:15 is kept. Unspecified-kind or midnight values are then relabelled Local
    /// without shifting the clock. The normalisation is compared with the stored value before
    /// invalidating.
    /// </summary>
    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            if (value.HasValue)
            {
                if (value.Value.Hour > 1)
                {
                    value = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day);
                }
            }

            if (value.HasValue)
            {
                if (value.Value.Kind == DateTimeKind.Unspecified || value.Value.Hour == 0)
                {
                    value = DateTime.SpecifyKind(value.Value, DateTimeKind.Local);
                }
            }
            
            if (SetProperty(ref _startDate, value))
            {
                // Runs without being awaited, with Logger passed along; the setter returns before
                // the applied filters are rebuilt.
                InvalidateAppliedFilters().SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>
    /// End dates are stretched to the end of their day. A time before 02:00, such as 00:00 from a
    /// date picker, becomes 23:59:59 of that day, while 14:30 is kept. The rebuilt value has
    /// Unspecified kind, so the next step relabels it Local.
    /// </summary>
    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            if (value.HasValue)
            {
                if (value.Value.Hour < 2)
                {
                    value = new DateTime(value.Value.Year, value.Value.Month, value.Value.Day, 23, 59, 59);
                }
            }

            if (value.HasValue)
            {
                if (value.Value.Kind == DateTimeKind.Unspecified || value.Value.Hour == 0)
                {
                    value = DateTime.SpecifyKind(value.Value, DateTimeKind.Local);
                }
            }
            
            if (SetProperty(ref _endDate, value))
            {
                InvalidateAppliedFilters().SafeFireAndForget(Logger);
            }
        }
    }

    public QuickFiltersViewModel QuickFiltersViewModel { get; }
    public IDataStorage Storage { get; }

    private Func<Task> ReloadRecordTypeFilterAction =>
        _reloadRecordTypeFilterOptions ??= ReloadRecordTypeFilters;

    public CascadingSelectionItem HideCompletedFilter { get; }

    /// <summary>
    /// The previous instance is disposed only when the value really changes, so the new instance
    /// owns the loaded state from then on.
    /// </summary>
    public AllRecordTypesFilterOption RecordTypeFilters
    {
        get => _recordTypeFilters;
        private set
        {
            var original = _recordTypeFilters;
            if (SetProperty(ref _recordTypeFilters, value))
            {
                original?.Dispose();
            }
        }
    }

    public UsersFilterGroup UserFilterGroup { get; }
    public IReadOnlyList<RecordTypeFilterOption> RecordTypeFilterOptions => RecordTypeFilters?.RecordTypeFilterOptions;
    public AsyncRelayCommand HideCommand => _hideCommand ??= new AsyncRelayCommand(Hide);

    /// <summary>
    /// True only when AffixedFormFilters holds the NoRecordTypesFilter marker; a null list gives
    /// false.
    /// </summary>
    public bool IsAllRecordTypesHidden =>
        AffixedFormFilters?.Contains(AllRecordTypesFilterOption.NoRecordTypesFilter) ?? false;

    public RecordSelectionFilterOption RecordSelectionFilterOption { get; private set; }

    /// <summary>
    /// Lazily rebuilds the cache. It records every item's selection state, keeps only explicit
    /// selections and updates HasFilters from those plus the dates. Reading it therefore has side
    /// effects: it may change FilteredFormColor and raise ShowDeselectAll and ShowSave
    /// notifications.
    /// </summary>
    public IReadOnlyList<CascadingSelectionItem> AppliedFilters
    {
        get
        {
            if (_appliedFilters is null)
            {
                var appliedFilters = GetAllAppliedFilters();
                _lastFiltersApplied = appliedFilters.ToDictionary(k => k, v => v.IsSelected);
                var filters = appliedFilters.Where(f => f.IsExplicitSelection);

                _appliedFilters = filters.ToList();
                Logger.LogDebug(
                    $"There are {appliedFilters.Count} total filters and {_appliedFilters.Count} explicit filters");
                HasFilters = _appliedFilters.Count > 0 || StartDate.HasValue || EndDate.HasValue;
            }

            return _appliedFilters;
        }
    }

    public AsyncRelayCommand SaveFilterCommand => _saveFilterCommand ??= new AsyncRelayCommand(SaveFilter);

    public bool ShowSave => CanSaveFilter();

    public bool HasFilters
    {
        get => _hasFilters;
        set
        {
            if (SetProperty(ref _hasFilters, value))
            {
                OnPropertyChanged(nameof(ShowDeselectAll));
                OnPropertyChanged(nameof(ShowSave));
            }
        }
    }

    public string FilteredFormColor
    {
        // Falls back to this colour when no record-type filter supplies one, including when
        // GetAllAppliedFilters writes null.
        get => _filteredFormColor ?? "#FFD740";
        set => SetProperty(ref _filteredFormColor, value);
    }

    public RelayCommand ClearFilterCommand => _clearFilterCommand ??= new RelayCommand(ClearFilters);

    /// <summary>
    /// While true, InvalidateAppliedFilters still rebuilds AppliedFilters but holds back
    /// AppliedFiltersChanged and keeps the older snapshot, so the change is still seen as new once
    /// suppression ends.
    /// </summary>
    public bool SuppressAppliedFilterChanges
    {
        get => _suppressAppliedFilterChanges;
        protected internal set => SetProperty(ref _suppressAppliedFilterChanges, value);
    }

    public RelayCommand DeselectAllCommand => _deselectAllCommand ??= new RelayCommand(DeselectAll);

    /// <summary>
    /// ShowSave is true whenever HasFilters is or a date is set. So this is true only with no
    /// explicit filters and no dates; HasFilters false with a StartDate set gives false.
    /// </summary>
    public bool ShowDeselectAll =>
        HasFilters switch
        {
            true => false,
            _ when ShowSave => false,
            _ => true
        };

    public IList<RecordType> AffixedFormFilters { get; set; }
    public IApplication App { get; }

    /// <summary>
    /// Invalidates only when the change started on this item, has no originator, or comes from
    /// Self. Changes an item passes on from another item with a different source are only logged.
    /// </summary>
    public async Task OnSelectionChanged(CascadingSelectionItem changed, SelectionChangedEventArgs args)
    {
        if (args.Originator == changed || args.Originator is null || args.ChangeSource == SelectionChangeSource.Self)
        {
            await InvalidateAppliedFilters().ConfigureAwait(false);
        }
        else
        {
            Logger.LogDebug(
                $"Filter selections changed on '{changed?.Text}' by {args.ChangeSource} {args.Originator?.Text} but did not meet criteria to invalidate");
        }
    }

    /// <summary>
    /// Loads options only on the first appearance, while SelectableFilters is still null. The load
    /// runs on the thread pool while a progress message is shown, and the message is hidden
    /// afterwards.
    /// </summary>
    public override async Task OnAppeared(FilterOptionsMessage message)
    {
        await base.OnAppeared(message).ConfigureAwait(false);

        if (SelectableFilters is null)
        {
            var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);

            _loadTask = Task.Run(async () => { await LoadFilterOptions(); });
            await _loadTask.ConfigureAwait(false);

            await msg.Hide();
            _loadTask = null;
        }
    }

    /// <summary>
    /// The _loading flag makes a second call made during a load return at once, without waiting for
    /// the first load to finish. Suppression is saved and forced on, so selection changes raised
    /// while building do not fire AppliedFiltersChanged, then restored at the end.
    /// </summary>
    public async Task LoadFilterOptions()
    {
        if (_loading)
        {
            Logger.LogWarning("Filter options were already in the process of being loaded");
            return;
        }

        _loading = true;

        var suppression = SuppressAppliedFilterChanges;
        SuppressAppliedFilterChanges = true;

        if (RecordTypeFilters is not null)
        {
            Logger.LogInformation("Filter options were loaded previously. Re-loading new filter options...");
        }
        else
        {
            Logger.LogDebug($"Loading filter options {GetHashCode()}");
        }

        // A fresh instance is fully loaded before it is assigned; the setter then disposes the one
        // it replaces.
        var recordTypeFilters = new AllRecordTypesFilterOption(this, Storage);

        await recordTypeFilters.Load();
        RecordTypeFilters = recordTypeFilters;

        // Final order is the optional hide-completed item, then record types, then users, then the
        // saved-filters group when any saved filter applies.
        var filterOptions = new ObservableCollection<CascadingSelectionItem>
        {
            RecordTypeFilters,
            UserFilterGroup
        };

        if (HideCompletedFilter.IsVisible)
        {
            filterOptions.Insert(0, HideCompletedFilter);
        }

        await AddSavedQuickFilterOptions(filterOptions);
        SelectableFilters = filterOptions;

        UserFilterGroup.IsVisible = true;

        SuppressAppliedFilterChanges = suppression;

        _loading = false;
    }

    public ObservableCollection<CascadingSelectionItem> SelectableFilters
    {
        get => _selectableFilters;
        set => SetProperty(ref _selectableFilters, value);
    }

    /// <summary>
    /// Items supplied from outside, placed first in GetAllAppliedFilters. Only assigning a new list
    /// invalidates; editing the current list in place does not.
    /// </summary>
    public IList<CascadingSelectionItem> AdditionalAppliedFilter
    {
        get => _additionalAppliedFilter;
        set
        {
            if (SetProperty(ref _additionalAppliedFilter, value))
            {
                InvalidateAppliedFilters().SafeFireAndForget(Logger);
            }
        }
    }

    public Record OriginRecordFilter
    {
        get => _originRecordFilter;
        private set => SetProperty(ref _originRecordFilter, value);
    }

    public bool IsSearchTextVisible
    {
        get => _isSearchTextVisible;
        set
        {
            // Hiding the search box also clears its text; showing it leaves the text as it is.
            if (SetProperty(ref _isSearchTextVisible, value) && !value && SearchText != null)
            {
                SearchText = null;
            }
        }
    }

    public event EventHandler<AsyncEventArgs> AppliedFiltersChanged;

    /// <summary>
    /// Replaces any earlier record selection. A null or empty array is logged and ignored, leaving
    /// the current selection in place.
    /// </summary>
    public void AddRecordSelectionFilter(string[] selectedRecordIds)
    {
        if (selectedRecordIds is null || selectedRecordIds.Length == 0)
        {
            Logger.LogWarning("No record IDs were provided for multi-select filter");
            return;
        }

        RecordSelectionFilterOption = new RecordSelectionFilterOption(this, selectedRecordIds);
        InvalidateAppliedFilters().SafeFireAndForget(Logger);
    }

    public void ClearRecordSelectionFilter()
    {
        RecordSelectionFilterOption = null;
        InvalidateAppliedFilters().SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Same result as HasFilters or either date being set; this also drives ShowSave.
    /// </summary>
    private bool CanSaveFilter()
    {
        if (HasFilters)
        {
            return true;
        }

        return StartDate.HasValue || EndDate.HasValue;
    }

    /// <summary>
    /// Chooses which saved quick filters appear for the current context. A filter starts out
    /// applicable when nothing is affixed or when its query names no record types. With an origin
    /// record set, the filter is tested again from scratch against the origin's related record
    /// types: first by id, then by IsDescendent, then by trait filters. Otherwise, a filter that
    /// names record types while types are affixed is tested against the affixed types.
    /// </summary>
    private async Task AddSavedQuickFilterOptions(ICollection<CascadingSelectionItem> filterOptions)
    {
        await QuickFiltersViewModel.LoadQuickFilters();

        if (QuickFiltersViewModel.QuickFilters?.Count > 0)
        {
            var filters = new ObservableCollection<CascadingSelectionItem>();
            foreach (var quickFilter in QuickFiltersViewModel.QuickFilters)
            {
                var matches = AffixedFormFilters is null || quickFilter.Key.Query.RecordTypeFilters is null ||
                              quickFilter.Key.Query.RecordTypeFilters.Length == 0;

                if (matches && OriginRecordFilter is not null)
                {
                    var formsToConsider =
                        await Storage.GetRelatedRecordTypes(OriginRecordFilter.RecordType);
                    
                    var recordTypeIds = formsToConsider.Select(r => r.Id).ToHashSet();
                    
                    // From here an origin-scoped filter must earn its place. A query with no
                    // record-type filters can only match through its trait filters.
                    matches = false;
                    if (quickFilter.Key.Query.RecordTypeFilters is not null)
                    {
                        foreach (var match in quickFilter.Key.Query.RecordTypeFilters)
                        {
                            // A direct id hit needs no storage lookup and ends this inner scan.
                            if (recordTypeIds.Contains(match))
                            {
                                matches = true;
                                break;
                            }

                            var matchingRecordType = await Storage.LookupAsync<RecordType>(match);

                            foreach (var recordTypeId in recordTypeIds)
                            {
                                if (await Storage.IsDescendent(matchingRecordType, recordTypeId))
                                {
                                    matches = true;
                                    break;
                                }
                            }
                        }
                    }
                    
                    if (!matches && quickFilter.Key.Query.TraitFilters is not null)
                    {
                        foreach (var traitFilter in quickFilter.Key.Query.TraitFilters)
                        {
                            // Only trait filters tied to a record type directly, not through a
                            // relational path, are compared with the related ids.
                            if (traitFilter.RecordTypeId == null || traitFilter.RelationalPath != null) continue;
                            if (recordTypeIds.Contains(traitFilter.RecordTypeId))
                            {
                                matches = true;
                                break;
                            }
                        }
                    }

                    if (!matches)
                    {
                        Logger.LogDebug(
                            $"Saved filter '{quickFilter.Text}' does not apply to current context");
                    }
                }
                else if (!matches && AffixedFormFilters is not null && quickFilter.Key.Query.RecordTypeFilters is not null)
                {
                    foreach (var filterId in quickFilter.Key.Query.RecordTypeFilters)
                    {
                        var formMatch = await Storage.LookupAsync<RecordType>(filterId);
                        // A record type that no longer exists is logged and skipped, so one stale
                        // id does not stop the remaining ids being checked.
                        if (formMatch == null)
                        {
                            Logger.LogWarning($"Failed to find quick filter record type matching ID {filterId}");
                            continue;
                        }
                        
                        foreach (var type in AffixedFormFilters)
                        {
                            if (await Storage.IsDescendent(formMatch, type.Id))
                            {
                                matches = true;
                            }
                            
                            if (matches)
                            {
                                break;
                            }
                        }

                        if (matches)
                        {
                            break;
                        }
                    }
                }
                
                if (matches)
                {
                    filters.Add(new SavedQuickFilterOption(quickFilter, this));
                }
            }
            
            // The group item is added only when at least one saved filter applies, so an empty
            // group never appears.
            if(filters.Count > 0)
            {
                filterOptions.Add(new CascadingSelectionItem(this, StringResources.Filter_SavedFilters, AppIcon.Bookmark, "#5f5f5f",
                    null, filters)
                {
                    IsGroup = true
                });
            }
        }
    }

    /// <summary>
    /// Disposing SelectableFilters disposes RecordTypeFilters and UserFilterGroup through it, since
    /// both are members. The storage and hide-completed subscriptions are removed so this instance
    /// is no longer called back.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Logger.LogDebug($"Cleaning {GetType().Name} {GetHashCode()}");

            if (SelectableFilters is not null)
            {
                foreach (var option in SelectableFilters)
                {
                    option.Dispose();
                }

                SelectableFilters = null;
            }

            Storage.DataDeleted -= OnStorageDataChanged;
            Storage.DataInserted -= OnStorageDataChanged;
            Storage.DataUpdated -= OnStorageDataChanged;

            _applyFilterLock.Dispose();
            
            HideCompletedFilter.PropertyChanged -= OnHideCompletedTasksItemPropertyChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Reloads the existing record-type options in place. A failure is logged and shown as a
    /// warning whose Retry action runs this method again, while Cancel does nothing.
    /// </summary>
    private async Task ReloadRecordTypeFilters()
    {
        Logger.LogInformation("Re-loading record type filters after recordType template changed");
        Logger.LogDebug("Throttle expired, re-loading record type filters");

        try
        {
            if (RecordTypeFilters is not null)
            {
                await RecordTypeFilters.Load().ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to refresh record types");

            await UserNotification.ShowWarning(
                StringResources.Filtering_ReloadFailedMessage,
                StringResources.Filtering_RefreshFailedTitle,
                NotificationAction.ForAction(ReloadRecordTypeFilters, StringResources.Retry, true), NotificationAction.NoOp(StringResources.Cancel));
        }

        Logger.LogDebug("Finished throttled reload of record type filters");
    }

    /// <summary>
    /// Async void event handler. It ignores events until options are loaded and storage is
    /// initialised, and it reacts only when RecordType objects changed.
    /// </summary>
    private async void OnStorageDataChanged(object sender, DataObjectChangedEventArgs e)
    {
        if (RecordTypeFilters is not null)
        {
            if (!Storage.IsInitialized)
            {
                return;
            }

            if (e.ChangedTypesInclude<RecordType>())
            {
                if (e.ChangeType == ChangeType.Delete)
                {
                    Logger.LogDebug("Re-loading record type filters immediately after recordType deleted");
                    // Deletes reload at once rather than through the throttle.
                    await ReloadRecordTypeFilters();
                }
                else
                {
                    Logger.LogDebug(
                        $"Re-loading record type filters after recordType changed {e.ChangeType}");
                    // Inserts and updates go through the shared throttle key with a delay of 800,
                    // so a burst of changes ends in one reload.
                    await AsyncThrottle.ThrottleInvoke(ReloadRecordTypeFilterAction, 800,
                        _throttleId ??= Guid.NewGuid());
                }
            }
        }
    }

    /// <summary>
    /// Returns early for the same reference, including null to null. With silent true, the reload
    /// and invalidation run under suppression, and the previous flag is restored afterwards. With
    /// silent false the current suppression state is left alone.
    /// </summary>
    public async Task SetOriginRecordFilter(Record originRecord, bool silent = true)
    {
        if (originRecord == OriginRecordFilter)
        {
            Logger.LogDebug(originRecord == null
                ? "Origin record was set to null"
                : $"Origin record filter was already set to {originRecord.Name}");
            return;
        }

        Logger.LogDebug($"Setting origin record to '{originRecord?.Name}' for filter options");

        OriginRecordFilter = originRecord;
        var applied = SuppressAppliedFilterChanges;
        if (silent)
        {
            SuppressAppliedFilterChanges = silent;
        }

        // Options that were never loaded are built in full; otherwise only the record-type options
        // are reloaded for the new origin.
        if (RecordTypeFilters == null)
        {
            await LoadFilterOptions();
        }
        else
        {
            await RecordTypeFilters.Load();
        }

        await InvalidateAppliedFilters().ConfigureAwait(false);

        SuppressAppliedFilterChanges = applied;
    }

    private async Task Hide()
    {
        await Message.TryHide().ConfigureAwait(false);
    }

    /// <summary>
    /// Three outcomes. When all types are hidden, the affixed types are returned. When the
    /// all-record-types option is selected, an empty array is returned. Otherwise each option adds
    /// its own record types to the array.
    /// </summary>
    public RecordType[] GetRecordTypeFilters()
    {
        var appliedRecordFilters = new List<RecordType>();

        if (IsAllRecordTypesHidden)
        {
            return AffixedFormFilters.ToArray();
        }

        if (RecordTypeFilters is not null)
        {
            if (RecordTypeFilters.IsSelected == true)
            {
                return appliedRecordFilters.ToArray();
            }
        }

        if (RecordTypeFilterOptions is not null)
        {
            foreach (var recordTypeFilter in RecordTypeFilterOptions)
            {
                appliedRecordFilters.AddRange(recordTypeFilter.GetRecordTypeFilters());
            }
        }

        return appliedRecordFilters.ToArray();
    }

    /// <summary>
    /// Returns only selected UserFilterOption children; the array is empty when the user options
    /// have not been loaded.
    /// </summary>
    public IProjectUser[] GetUserFilters()
    {
        var users = new List<IProjectUser>();
        if (UserFilterGroup.Children is null)
        {
            return users.ToArray();
        }

        var userOptions = UserFilterGroup.Children.OfType<UserFilterOption>();
        users.AddRange(userOptions.Where(item => item.IsSelected == true).Select(item => item.User));

        return users.ToArray();
    }

    [SuppressMessage("ReSharper", "HeapView.DelegateAllocation")]
    public TraitFilter[] GetTraitFilters()
    {
        return AppliedFilters?
            .OfType<AppliedTraitFilterOption>()
            .Select(f => f.TraitFilter)
            .ToArray();
    }

    [SuppressMessage("ReSharper", "HeapView.DelegateAllocation")]
    public List<CascadingSelectionItem> GetAllAppliedFilters()
    {
        var appliedFilters = new List<CascadingSelectionItem>();

        if (AdditionalAppliedFilter is not null)
        {
            foreach (var filter in AdditionalAppliedFilter)
            {
                appliedFilters.Add(filter);
            }
        }

        if (SelectableFilters is not null)
        {
            foreach (var option in SelectableFilters)
            {
                appliedFilters.AddRange(option.GetSelectedItems());
            }
        }

        if (RecordSelectionFilterOption is not null)
        {
            appliedFilters.Add(RecordSelectionFilterOption);
        }

        FilteredFormColor = appliedFilters.OfType<RecordTypeFilterOption>().FirstOrDefault()?.RecordType?.Color;

        if (StartDate.HasValue || EndDate.HasValue)
        {
            var suppression = SuppressAppliedFilterChanges;
            // Suppression is forced on while the date items are created and restored afterwards.
            SuppressAppliedFilterChanges = true;
            
            if (StartDate.HasValue)
            {
                // New date chip objects are made on every call. Clicking a chip clears that date
                // through its setter. The "d" format is the culture's short date.
                appliedFilters.Add(new CascadingSelectionItem(OnStartDateClick, this, "Start: " + StartDate.Value.ToString("d"),
                    AppIcon.Calendar, "#5f5f5f", true));
            }

            if (EndDate.HasValue)
            {
                appliedFilters.Add(new CascadingSelectionItem(OnEndDateClick, this, "End: " + EndDate.Value.ToString("d"),
                    AppIcon.Calendar, "#5f5f5f", true));
            }
            
            SuppressAppliedFilterChanges = suppression;
        }

        return appliedFilters;
    }

    private void OnStartDateClick(CascadingSelectionItem obj)
    {
        StartDate = null;
    }

    private void OnEndDateClick(CascadingSelectionItem obj)
    {
        EndDate = null;
    }

    /// <summary>
    /// Fire-and-forget entry for the command; the awaitable version is RunClearFilters.
    /// </summary>
    private void ClearFilters()
    {
        RunClearFilters().SafeFireAndForget(Logger);
    }

    /// <summary>
    /// SilentClearFilters writes backing fields directly, so the notifications here tell bindings
    /// about the cleared state. The parent's search is then run again.
    /// </summary>
    public async Task RunClearFilters()
    {
        await SilentClearFilters();
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(ShowSave));

        if (Message is not null)
        {
            await Message.Parent.InvalidateSearch(false);
        }
    }

    /// <summary>
    /// Does nothing when no snapshot of applied items exists or options are not loaded. The
    /// all-record-types option returns to selected and every other option is deselected, each with
    /// itself as originator and source Self.
    /// </summary>
    public async Task SilentClearFilters()
    {
        if (_lastFiltersApplied is not { Count: > 0 } || SelectableFilters is null)
        {
            Logger.LogInformation("No filters have been applied");
            return;
        }

        Logger.LogInformation("Clearing all applied filters");
        var applied = SuppressAppliedFilterChanges;
        SuppressAppliedFilterChanges = true;

        foreach (var selectableFilter in SelectableFilters)
        {
            //Reset to default state using default source
            if (selectableFilter is AllRecordTypesFilterOption)
            {
                await selectableFilter.SetIsSelected(true, SelectionChangeSource.Self, selectableFilter);
                continue;
            }

            await selectableFilter.SetIsSelected(false, SelectionChangeSource.Self, selectableFilter);
        }

        // Dates are cleared through their fields, skipping the setters and the invalidation they
        // would start.
        if (StartDate.HasValue || EndDate.HasValue)
        {
            _startDate = null;
            _endDate = null;
        }

        SuppressAppliedFilterChanges = applied;
        // Fields are reset without notifications. Nulling the cache makes the next AppliedFilters
        // read rebuild it and recompute HasFilters; _lastFiltersApplied keeps its old snapshot.
        _hasFilters = false;
        _appliedFilters = null;
        
        if(!applied)
            OnPropertyChanged(nameof(ShowDeselectAll));
    }

    /// <summary>
    /// Takes the current quick filter from QuickFiltersViewModel and opens a save dialog; any
    /// saving happens in OnSaveFilterMessageHidden after the dialog closes.
    /// </summary>
    private async Task SaveFilter()
    {
        if (!CanSaveFilter())
        {
            Logger.LogError("Cannot save current filter");
            return;
        }

        var currentQuickFilter = await QuickFiltersViewModel.GetQuickFilter();
        var m = new SaveFilterMessage(currentQuickFilter);

        m.AfterHidden(OnSaveFilterMessageHidden);
        await m.Show().ConfigureAwait(false);
    }
    
    /// <summary>
    /// Does nothing without a name. A filter with the same Text is replaced rather than duplicated.
    /// LoadFilterOptions then rebuilds SelectableFilters so the saved-filters group includes the
    /// new entry.
    /// </summary>
    async Task OnSaveFilterMessageHidden(SaveFilterMessage m)
    {
        if (!string.IsNullOrEmpty(m.SavedFilterName))
        {
            //remove existing
            var existingFilter =
                QuickFiltersViewModel.QuickFilters.FirstOrDefault(f => f.Text == m.SavedFilterName);

            if (existingFilter is not null)
            {
                QuickFiltersViewModel.QuickFilters.Remove(existingFilter);
            }

            var quickFilterItem =
                await QuickFiltersViewModel.CreateQuickFilterMenuItem(m.QuickFilter, m.SavedFilterName);

            QuickFiltersViewModel.QuickFilters.Add(quickFilterItem);
            
            QuickFiltersViewModel.HasQuickFilters = true;

            await LoadFilterOptions().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds when the selection differs from either the state snapshot or the cached explicit
    /// list. Reading AppliedFilters writes a new snapshot. Under suppression the old snapshot is
    /// put back. For example, ApplyFilter changes many selections while suppressed, and the final
    /// unsuppressed call still finds a difference and raises AppliedFiltersChanged once.
    /// </summary>
    public async Task InvalidateAppliedFilters()
    {
        var lastAppliedFilters = _lastFiltersApplied;

        var currentFilters = GetAllAppliedFilters();

        if (HasDifferences(lastAppliedFilters, currentFilters) ||
            HasDifferences(_appliedFilters, currentFilters))
        {
            Logger.LogDebug("Applied filters changed");
            _appliedFilters = null;
            _lastSavedFilterApplied = null;
            var appliedFilter = AppliedFilters;
            Logger.LogDebug($"Updated applied filters to {appliedFilter?.Count}");

            OnPropertyChanged(nameof(AppliedFilters));

            if (!SuppressAppliedFilterChanges)
                await AppliedFiltersChanged.InvokeAsync(this, new AsyncEventArgs()).ConfigureAwait(false);
            else
            {
                Logger.LogDebug("Suppressing applied filters changed event");
                _lastFiltersApplied = lastAppliedFilters;
            }
        }
    }

    /// <summary>
    /// Compares references in order. A null previous list always counts as different, so a cleared
    /// cache always leads to a rebuild.
    /// </summary>
    private bool HasDifferences(IReadOnlyCollection<CascadingSelectionItem> appliedFilters,
        IReadOnlyCollection<CascadingSelectionItem> currentFilters)
    {
        return (currentFilters?.Count != appliedFilters?.Count ||
                appliedFilters is null ||
                !appliedFilters.SequenceEqual(currentFilters));
    }
    
    /// <summary>
    /// Equal counts plus every current item being present with the same IsSelected value means no
    /// change; two nulls also mean no change.
    /// </summary>
    private bool HasDifferences(IReadOnlyDictionary<CascadingSelectionItem, bool?> previousFilters, IReadOnlyCollection<CascadingSelectionItem> currentFilters)
    {
        var previousCount = previousFilters?.Count;
        var currentCount = currentFilters?.Count;
        if(previousCount != currentCount)
            return true;

        if (currentFilters is not null)
        {
            foreach (var item in currentFilters)
            {
                if (!previousFilters.ContainsKey(item))
                    return true;

                if (previousFilters[item] != item.IsSelected)
                    return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Async void command handler. After the silent clear has reselected the all-record-types
    /// option, it is deselected from outside.
    /// </summary>
    private async void DeselectAll()
    {
        await SilentClearFilters();
        await RecordTypeFilters.SetIsSelected(false, SelectionChangeSource.External, RecordTypeFilters);
    }

    /// <summary>
    /// The semaphore serialises restores, and Release in finally frees it even if ApplyFilter
    /// throws. A query matching the last restored one returns early.
    /// </summary>
    public async Task LoadFilter(RecordQuery query)
    {
        await _applyFilterLock.WaitAsync().ConfigureAwait(false);

        try
        {
            if (_lastSavedFilterApplied?.Matches(query, false, null) ?? false)
            {
                Logger.LogInformation("Filter was already applied previously");
                return;
            }

            _lastSavedFilterApplied = query;
            Logger.LogDebug("Loading quick filter");

            await ApplyFilter(query).ConfigureAwait(false);

            Logger.LogDebug("Completed quick filter load");
            // Set again because InvalidateAppliedFilters inside ApplyFilter nulls it whenever the
            // filters changed.
            _lastSavedFilterApplied = query;
            App.TrackEvent("apply saved filter", null);
        }
        finally
        {
            _applyFilterLock.Release();
        }
    }

    /// <summary>
    /// Ends with suppression set to false rather than the earlier value, so the closing
    /// invalidation raises AppliedFiltersChanged.
    /// </summary>
    private async Task ApplyFilter(RecordQuery query)
    {
        SuppressAppliedFilterChanges = true;

        await SilentClearFilters();

        var recordTypeFilters = query.RecordTypeFilters;

        // A restore can come before the screen first appeared, so options are loaded on demand
        // here.
        if (RecordTypeFilterOptions is null)
        {
            Logger.LogInformation(
                "RecordType filter options were not loaded prior to loading a recordType filter query");
            await LoadFilterOptions();
        }

        if (recordTypeFilters is { Length: > 0 } && RecordTypeFilterOptions != null)
        {
            // The all-record-types option is selected before individual types are restored.
            if (RecordTypeFilters.IsSelected != true)
            {
                Logger.LogInformation("Forcing recordType filters OFF because explicit filters detected");
                await RecordTypeFilters.SetIsSelected(true, SelectionChangeSource.Self,
                    RecordTypeFilters);
            }

            Logger.LogInformation("Restoring recordType filters");

            foreach (var recordTypeFilterId in recordTypeFilters)
            {
                var recordType = await Storage.LookupAsync<RecordType>(recordTypeFilterId);
                foreach (var recordTypeFilterOption in RecordTypeFilterOptions)
                {
                    // Trait filters are restored only under options that accepted the record type.
                    if (await recordTypeFilterOption.SetFormFilter(recordType, true))
                    {
                        if (query.TraitFilters != null)
                        {
                            await TryRestoreTraitFilters(query.TraitFilters, recordTypeFilterOption);
                        }
                    }
                }
            }
        }
        else
        {
            // Without record types in the query, trait filters are offered to every record-type
            // option.
            if (query.TraitFilters != null && RecordTypeFilterOptions != null)
            {
                foreach (var recordTypeFilterOption in RecordTypeFilterOptions)
                {
                    await TryRestoreTraitFilters(query.TraitFilters, recordTypeFilterOption);
                }
            }
        }

        if (query.UserFilters is { Length: > 0 })
        {
            // User options are loaded on demand so saved user ids have options to match against;
            // ids with no match are skipped.
            if (UserFilterGroup.Children is null)
            {
                await UserFilterGroup.LoadUserFilterOptions();
            }

            var userFilters = query.UserFilters;

            foreach (var userId in userFilters)
            {
                var userSelection = UserFilterGroup.Children?.OfType<UserFilterOption>()
                    .FirstOrDefault(f => f.User.Id.Equals(userId));
                if (userSelection is not null)
                {
                    userSelection.IsSelected = true;
                }
            }
        }

        if (query.SelectedRecordIds is { Length: > 0 })
        {
            RecordSelectionFilterOption = new RecordSelectionFilterOption(this, query.SelectedRecordIds);
        }

        // Only an explicit false selects the toggle; null leaves it unchanged.
        if (query.IncludeCompletedTasks == false)
        {
            HideCompletedFilter.IsSelected = true;
        }

        // Dates are written to fields so the setters' normalisation and invalidation do not run;
        // notifications follow by hand.
        _startDate = query.StartDate?.DateTime;
        _endDate = query.EndDate?.DateTime;
        
        // When a stored date falls on the query's RelativeDate day, both dates are recomputed with
        // RelativeTime.AdjustToRelativeDate.
        if (query.RelativeDate is not null && (_startDate?.Date == query.RelativeDate.Value.Date || _endDate?.Date == query.RelativeDate.Value.Date))
        {
            //Restore previous explicit date values
            if (query.StartDate is not null)
            {
                _startDate = RelativeTime.AdjustToRelativeDate(query.StartDate.Value, query.RelativeDate.Value).LocalDateTime;
            }

            if (query.EndDate is not null)
            {
                _endDate = RelativeTime.AdjustToRelativeDate(query.EndDate.Value, query.RelativeDate.Value).LocalDateTime;
            }
        }

        OnPropertyChanged(nameof(StartDate));
        OnPropertyChanged(nameof(EndDate));

        SuppressAppliedFilterChanges = false;
        await InvalidateAppliedFilters().ConfigureAwait(false);
    }

    /// <summary>
    /// Restores trait filters onto one record-type option. Filters with no record type, or with
    /// this option's type, count as targeted here. Groups pass control to their children first when
    /// more than one filter was given or none target this level.
    /// </summary>
    private async Task TryRestoreTraitFilters(TraitFilter[] filters, RecordTypeFilterOption recordTypeFilterGroup)
    {
        if (filters is { Length: > 0 })
        {
            var recordType = recordTypeFilterGroup.RecordType;
            var forceFilter = filters
                .Where(t => t.RecordTypeId == null || t.RecordTypeId == recordType.Id).ToArray();
            if (recordTypeFilterGroup.IsGroup && (filters.Length > 1 || forceFilter.Length == 0))
            {
                await TryRestoreTraitFiltersOnChildren(filters, recordTypeFilterGroup, recordType);
            }

            if (recordTypeFilterGroup.IsGroup && recordTypeFilterGroup.Children == null)
            {
                await recordTypeFilterGroup.FetchChildren();
            }

            // An option with no trait options cannot take any filter, so it is logged and skipped.
            var traits = recordTypeFilterGroup.TraitFilterOptions?.ToArray();
            if (traits is null || traits.Length == 0)
            {
                Logger.LogWarning(
                    $"Cannot load trait filters to {recordTypeFilterGroup.Text} because it has no trait filter group");
                return;
            }

            Logger.LogDebug($"Restoring trait filters on {recordType.Name}");

            var restored = false;
            foreach (var traitFilter in forceFilter)
            {
                var traitCandidate = traits.FirstOrDefault(t => t.RecordTypeTrait.TraitId == traitFilter.TraitId);
                if (traitCandidate is null)
                {
                    continue;
                }

                // An equal TraitFilter that is already applied is reselected instead of added
                // again.
                var existingSelection = traitCandidate.Children?.OfType<AppliedTraitFilterOption>()
                    .FirstOrDefault(f => f.TraitFilter == traitFilter);
                if (existingSelection is null)
                {
                    await traitCandidate.ApplyFilters(traitFilter);
                }
                else
                {
                    await existingSelection.SetIsSelected(true, SelectionChangeSource.External, existingSelection);
                }

                restored = true;
            }

            // If nothing landed at this level, group children are tried without the record-type
            // check.
            if (!restored && recordTypeFilterGroup.IsGroup)
            {
                await TryRestoreTraitFiltersOnChildren(filters, recordTypeFilterGroup, recordType, false);
            }
        }
    }

    /// <summary>
    /// The source id comes from the relational path when one exists, else from the filter's record
    /// type. With enforcement on, id-less filters are skipped. A filter on this exact type is
    /// pushed only into nested relations, and other types must descend from it.
    /// </summary>
    private async Task TryRestoreTraitFiltersOnChildren(TraitFilter[] filters,
        RecordTypeFilterOption recordTypeFilterGroup,
        RecordType recordType, bool enforceRecordType = true)
    {
        foreach (var filter in filters)
        {
            RecordType recordTypeMatch = null;
            var recordId = filter.RelationalPath?.SourceRecordTypeId ?? filter.RecordTypeId;
            if (enforceRecordType)
            {
                if(recordId is null)
                    continue;
                
                if (recordId == recordType.Id)
                {
                    // Relational filters on this type are restored through each nested relation,
                    // both directly on children and inside trait groups, whose children are loaded
                    // first.
                    if (filter.RelationalPath?.SourceRecordTypeId != null)
                    {
                        if (recordTypeFilterGroup.Children == null)
                        {
                            await recordTypeFilterGroup.FetchChildren();
                        }

                        if (recordTypeFilterGroup.Children != null)
                        {
                            foreach (var nestedOption in recordTypeFilterGroup.Children.OfType<TraitFilterOption>()
                                         .Where(t => t.NestedRelation != null))
                            {
                                await TryRestoreTraitFilters(new[] { filter }, nestedOption.NestedRelation);
                            }

                            foreach (var group in recordTypeFilterGroup.Children.OfType<TraitFilterGroup>())
                            {
                                if (group.Children == null)
                                    await group.LoadChildren();

                                if (group.Children != null)
                                {
                                    foreach (var nestedOption in group.FilterOptions
                                                 .Where(t => t.NestedRelation != null))
                                    {
                                        await TryRestoreTraitFilters(new[] { filter }, nestedOption.NestedRelation);
                                    }
                                }
                            }
                        }
                    }

                    continue;
                }

                var filterForm = await Storage.LookupAsync<RecordType>(recordId);
                if (filterForm == null)
                {
                    continue;
                }

                if (!await Storage.IsDescendent(filterForm, recordType.Id))
                {
                    continue;
                }

                recordTypeMatch = filterForm;
            }

            if (recordTypeFilterGroup.Children == null)
            {
                await recordTypeFilterGroup.FetchChildren();
            }
            
            if(recordTypeFilterGroup.Children == null)
            {
                // No children means nothing to restore into, and the remaining filters are skipped
                // as well.
                return;
            }

            foreach (var recordTypeOption in recordTypeFilterGroup.Children.OfType<RecordTypeFilterOption>())
            {
                // With no remembered match, as in the non-enforced pass, every child record-type
                // option receives the filter.
                if (recordTypeMatch == null || await Storage.IsDescendent(recordTypeMatch, recordTypeOption.RecordType.Id))
                {
                    await TryRestoreTraitFilters(new[] { filter }, recordTypeOption);
                }
            }

            recordTypeMatch = null;
        }
    }

    /// <summary>
    /// Lets items hosted here log through this view model's logger.
    /// </summary>
    ILogger ICascadingSelectionHost.Logger => Logger;
}
