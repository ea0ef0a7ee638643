/*
 * Shows a feed of records related to one context record, or to several selected records, on a
 * history, to-do or calendar tab. A search starts in RunSearchAsync, which cancels any earlier
 * search. RunSearch then walks SearchDepth levels of related records in parallel, using storage
 * queries built by GetQuery. FilterFeed keeps the results that fit the tab, the filter options and
 * the date range, and sorts them. SetFeedData stores the list, diffs it into the DynamicData
 * source behind SearchResults and raises SearchComplete. Search box text filters the cached
 * _masterResults locally, unless a limit was hit, in which case the whole search runs again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class RecordFeedViewModel : ScreenViewModel<RecordFeedMessage>, ISearchViewModel, IMultiSelectableSearchResults
{
    /// <summary>
    /// Wires FilterOptions and the quick filter callbacks back into this view model, and binds the
    /// result source list to the read-only collection the view shows.
    /// </summary>
    public RecordFeedViewModel(IProjectStorage storage, IApplication app, IAppSettings appSettings, ILogger logger) : base(logger)
    {
        _storage = storage;
        _app = app;
        _appSettings = appSettings;
        FilterOptions = new FilterOptionsViewModel(_storage, app, Logger);
        FilterOptions.AppliedFiltersChanged += OnAppliedFiltersChanged;

        // By default the user filter group is hidden, and the hide-completed filter is shown but
        // not selected.
        FilterOptions.UserFilterGroup.IsVisible = false;
        FilterOptions.PropertyChanged += OnFilterOptionPropertyChanged;

        FilterOptions.HideCompletedFilter.IsVisible = true;
        FilterOptions.HideCompletedFilter.IsSelected = false;
        // Quick filters call back here to apply a saved filter, to ask whether a saved filter fits
        // this feed (OnFilterFilter), and to get the current query to save.
        QuickFiltersViewModel.ApplyFilter += OnApplyQuickFilter;
        QuickFiltersViewModel.IncludedFilterFunc = OnFilterFilter;
        QuickFiltersViewModel.GetCurrentFilter = GetFilterToSave;

        // ObserveOnUI delivers changes to _searchResults on the UI thread, and Subscribe keeps the
        // binding pipeline running.
        _searchResultsSource.Connect().ObserveOnUI(app).Bind(out _searchResults).Subscribe();
        // Gives a second, read-only observable view over the same source list that SetFeedData
        // edits.
        SearchResultsCache = _searchResultsSource.AsObservableList();

        app.TrackEvent("To-do feed", null);
    }

    /// <summary>
    /// Any change to the applied filters reruns the full search and replaces the feed, with the
    /// work wrapped by the event args' HandleAsync.
    /// </summary>
    private async void OnAppliedFiltersChanged(object sender, AsyncEventArgs e) => await e.HandleAsync(async () => await InvalidateSearch());

    public QuickFiltersViewModel QuickFiltersViewModel => FilterOptions.QuickFiltersViewModel;

    public enum Tab
    {
        History,
        Todo,
        Calendar
    }

    private readonly IApplication _app;
    private readonly IAppSettings _appSettings;
    private readonly IProjectStorage _storage;
    /// <summary>
    /// Column headers cached per record type id. AddResultIfMatch fills an entry before AddMatch
    /// reads it by key, and entries are never removed.
    /// </summary>
    private readonly Dictionary<string, List<RecordDataColumnHeader>> _formHeaders = new();


    private AsyncRelayCommand _addNewDataCommand;
    /// <summary>
    /// Record types (and their group parents) found in the last built feed. They decide which
    /// record type filter options are visible and which saved quick filters fit.
    /// </summary>
    private IList<RecordType> _affixedFormFilters;
    private Tab _currentTab = Tab.History;
    private IReadOnlyList<RecordListItemViewModel> _feedData;
    private List<RecordType> _filterableRecordTypes;
    private FilterOptionsMessage _filterOptionsMessage;
    private RecordViewModel _record;
    private AsyncRelayCommand _generateReportCommand;
    private string _header;
    /// <summary>
    /// Cancellation source of the running search, swapped atomically in RunSearchAsync so that a
    /// new search cancels the old one.
    /// </summary>
    private CancellationTokenSource _searchCts;
    private bool _isDayVisible;
    /// <summary>
    /// Feed as last built from a search without search text. Local text filtering works from this
    /// list, and clearing the search box restores it.
    /// </summary>
    private IList<RecordListItemViewModel> _masterResults;
    private ContextualRecordTypesViewModel _contextualRecordTypes;
    private string _searchBoxText;

    private readonly ReadOnlyObservableCollection<RecordViewModel> _searchResults;
    private AsyncRelayCommand<RecordListItemViewModel> _selectItemCommand;
    private AsyncRelayCommand _showcalendarCommand;
    private AsyncRelayCommand _showFilterOptionsCommand;
    private AsyncRelayCommand _showContextRecordCommand;
    private AsyncRelayCommand _showHistoryCommand;
    private AsyncRelayCommand _showTodoFeedCommand;
    private RelayCommand _toggleSearchBoxCommand;

    private readonly SourceList<RecordViewModel> _searchResultsSource = new();


    /// <summary>
    /// Changing the context record drops the cached contextual record types, so AddNewData builds
    /// them for the new record. It also refreshes ContextColor and the add command's can-execute
    /// state on the UI thread.
    /// </summary>
    public RecordViewModel Record
    {
        get => _record;
        set
        {
            if (SetProperty(ref _record, value))
            {
                _contextualRecordTypes = null;
                _app.InvokeOnUI(() =>
                {
                    OnPropertyChanged(nameof(ContextColor));
                    AddNewDataCommand.InvalidateCanExecute();
                });
            }
        }
    }

    /// <summary>
    /// How many levels deep this feed is
    /// </summary>
    public int SearchDepth
    {
        get => _searchDepth;
        set => SetProperty(ref _searchDepth, value);
    }
    private int _searchDepth = 1;

    public string Header
    {
        get => _header;
        set => SetProperty(ref _header, value);
    }

    public AsyncRelayCommand ShowContextRecordCommand => _showContextRecordCommand ??= new AsyncRelayCommand(ShowContextRecordDetails);

    public AsyncRelayCommand AddNewDataCommand => _addNewDataCommand ??= new AsyncRelayCommand(AddNewData, CanAddNewData);

    public AsyncRelayCommand ShowHistoryCommand => _showHistoryCommand ??= new AsyncRelayCommand(ShowHistoricalFeed);

    public AsyncRelayCommand ShowTodoFeedCommand => _showTodoFeedCommand ??= new AsyncRelayCommand(ShowTodoFeed);

    public bool ShowHistory => _currentTab == Tab.History;

    public Tab CurrentTab => _currentTab;

    /// <summary>
    /// Acts only when the tab really changes. OnCurrentTabChanged then clears the feed and runs the
    /// search again for the new tab.
    /// </summary>
    private async Task SetCurrentTab(Tab tab)
    {
        if (SetProperty(ref _currentTab, tab, nameof(CurrentTab)))
        {
            await OnCurrentTabChanged().ConfigureAwait(false);
        }
    }

    public bool ShowTodo => _currentTab == Tab.Todo;

    /// <summary>
    /// The data about to be displayed by the feed
    /// </summary>
    public IReadOnlyList<RecordListItemViewModel> FeedData => _feedData;

    public bool HasFilters => FilterOptions.HasFilters;

    public ICommand SelectItemCommand => _selectItemCommand ??= new AsyncRelayCommand<RecordListItemViewModel>(OnItemSelected);

    public bool ShowCalendar => _currentTab == Tab.Calendar;

    public AsyncRelayCommand ShowCalendarCommand => _showcalendarCommand ??= new AsyncRelayCommand(ShowCalendarTab);

    public bool IsDayVisible
    {
        get => _isDayVisible;
        set => SetProperty(ref _isDayVisible, value);
    }

    public string ContextColor => Record?.FormColor;

    public FilterOptionsViewModel FilterOptions { get; }

    public bool CanShowSearchBox => true;

    public bool ShowColumnSelector => false;

    public ICommand ShowSortOptionsCommand => null;

    public ICommand ShowColumnSelectorCommand => null;

    public bool CanSort => false;

    public bool HasSelectedColumns => false;

    public event EventHandler<PreviewSearchCompletedEventArgs> PreviewSearchComplete;

    public bool SearchLimitHit { get; private set; }

    public RecordQuery LastSearch { get; private set; }

    public bool ShowFilterButton => true;

    /// <summary>
    /// Maps the result count to display text: 0 gives an empty string, and 1 gives the singular
    /// format. For example, 37 gives the limit format when SearchLimitHit is set, and the plural
    /// format with 37 otherwise.
    /// </summary>
    public string RecordCountText
    {
        get
        {
            if (_searchResultsSource == null)
            {
                return null;
            }

            if (_searchResultsSource.Count == 0)
            {
                return string.Empty;
            }

            if (_searchResultsSource.Count == 1)
            {
                return string.Format(CultureInfo.CurrentCulture, StringResources.RecordMultiSelect_RecordText, 1);
            }

            if (SearchLimitHit)
            {
                return string.Format(CultureInfo.CurrentCulture, StringResources.Search_RecordCountLimitFormat,
                    _searchResultsSource.Count);
            }

            return string.Format(CultureInfo.CurrentCulture, StringResources.RecordMultiSelect_RecordsText,
                _searchResultsSource.Count);
        }
    }

    /// <summary>
    /// Runs the search and replaces the feed, always returning true. Search errors other than
    /// cancellation are not caught here, unlike in Load.
    /// </summary>
    public async Task<bool> InvalidateSearch(bool force = false)
    {
        var feedData = await RunSearchAsync();
        await SetFeedData(feedData);

        return true;
    }

    public IList<RecordType> AffixedFormFilters
    {
        get => _affixedFormFilters;
        set
        {
            if (SetProperty(ref _affixedFormFilters, value))
            {
                OnPropertyChanged(nameof(HasFilters));
            }
        }
    }

    /// <summary>
    /// The getter is the context record's model. The setter accepts only a value equal (by !=) to
    /// the current one and otherwise throws InvalidOperationException, so the filter can't be
    /// changed through this property.
    /// </summary>
    public Record RecordFilter
    {
        get => Record?.Record;
        set
        {
            if (value != Record?.Record)
            {
                throw new InvalidOperationException();
            }
        }
    }

    public ICommand GenerateReportCommand => _generateReportCommand ??= new AsyncRelayCommand(GenerateReport);

    public ICommand ShowFilterOptionsCommand => _showFilterOptionsCommand ??= new AsyncRelayCommand(ShowFilterOptions);

    public bool IsSearchBoxVisible
    {
        get => FilterOptions.IsSearchTextVisible;
        set => FilterOptions.IsSearchTextVisible = value;
    }

    public bool IsSearchAlwaysVisible => false;

    /// <summary>
    /// Blank text restores the feed from _masterResults. Any other text is filtered locally by
    /// QuickFilterFeed. Both are started without being awaited, with Logger handed to
    /// SafeFireAndForget.
    /// </summary>
    public string SearchBoxText
    {
        get => _searchBoxText;
        set
        {
            if (SetProperty(ref _searchBoxText, value))
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    SetFeedData(new ObservableCollection<RecordListItemViewModel>(_masterResults)).SafeFireAndForget(Logger);
                }
                else
                {
                    QuickFilterFeed(value).SafeFireAndForget(Logger);
                }
            }
        }
    }

    public ICommand ToggleSearchBoxCommand => _toggleSearchBoxCommand ??= new RelayCommand(ToggleSearchBox);

    public ReadOnlyObservableCollection<RecordViewModel> SearchResults => _searchResults;
    public bool HasSelectedItems => _searchResults?.Any(t => t.IsSelected) ?? false;
    public IObservableList<RecordViewModel> SearchResultsCache { get; }

    /// <summary>
    /// Removes the given items from the result source list only. FeedData and _masterResults keep
    /// them.
    /// </summary>
    public void RemoveSearchResults(params RecordViewModel[] results)
    {
        _searchResultsSource.Edit(l => l.RemoveMany(results));
    }

    public event EventHandler SearchResultsChanged;
    public event EventHandler<AfterSearchCompleteEventArgs> SearchComplete;
    public event EventHandler<PreviewSearchResultFoundEventArgs> PreviewSearchResultFound;
    private Task<QuickFilter> GetFilterToSave()
    {
        var filter = CreateQuickFilter();
        return Task.FromResult(filter);
    }

    /// <summary>
    /// Builds the query used at the last, filtered depth level. It clears RecordId so the saved
    /// filter is not tied to this record, and stamps the date range with today as RelativeDate.
    /// </summary>
    private QuickFilter CreateQuickFilter()
    {
        var query = GetQuery(Record, true) with { RecordId = null };
        return new QuickFilter { Query = query with { StartDate = FilterOptions.StartDate, EndDate = FilterOptions.EndDate, RelativeDate = DateTime.Today } };
    }

    /// <summary>
    /// Marks the quick filter as loading and shows progress. On a background thread it loads the
    /// saved query into FilterOptions, clears the loading flag, and reloads the feed.
    /// </summary>
    private async void OnApplyQuickFilter(object sender, ApplyFilterEventArgs e)
    {
        await e.HandleAsync(async () =>
        {
            QuickFiltersViewModel.LoadingFilter = true;
            var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
            await Task.Run(async () =>
            {
                await LoadFilter(e.Filter);
                QuickFiltersViewModel.LoadingFilter = false;

                await Load();
            }).ConfigureAwait(false);

            await msg.Hide().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    private async Task LoadFilter(QuickFilter filter)
    {
        Logger.LogDebug("Loading quick filter");

        // SelectableFilters is null until the filter options have been loaded, and they must be
        // loaded before a saved query can be applied to them.
        if(FilterOptions.SelectableFilters == null)
        {
            await FilterOptions.LoadFilterOptions();
        }
        var query = filter.Query;
        await FilterOptions.LoadFilter(query);
    }

    /// <summary>
    /// Passes FilterOptions changes on as change notices for this view model's own HasFilters and
    /// IsSearchBoxVisible wrappers.
    /// </summary>
    private void OnFilterOptionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FilterOptions.HasFilters):
                OnPropertyChanged(nameof(HasFilters));
                break;
            case nameof(FilterOptions.IsSearchTextVisible):
                OnPropertyChanged(nameof(IsSearchBoxVisible));
                break;
        }
    }

    /// <summary>
    /// While the calendar shows a day, back navigation stays on this screen so that OnNavigateBack
    /// can close the day view first.
    /// </summary>
    public override bool CanNavigateBack()
    {
        if (IsDayVisible && ShowCalendar)
        {
            return true;
        }
        else
        {
            return base.CanNavigateBack();
        }
    }

    public override Task OnNavigateBack(BackNavigationArgs args)
    {
        if (IsDayVisible && ShowCalendar)
        {
            args.Handled = true;
            IsDayVisible = false;
            return Task.CompletedTask;
        }
        else
        {
            return base.OnNavigateBack(args);
        }
    }

    /// <summary>
    /// Raises the three tab flags and clears the feed. With refresh, it shows the hide-completed
    /// filter only outside the to-do tab, where completed tasks are already excluded, and reruns
    /// the search. OnAppeared passes false because it calls Load itself.
    /// </summary>
    private async Task OnCurrentTabChanged(bool refresh = true)
    {
        OnPropertyChanged(nameof(ShowHistory));
        OnPropertyChanged(nameof(ShowCalendar));
        OnPropertyChanged(nameof(ShowTodo));

        SetFeedData(null).SafeFireAndForget(Logger);

        if (refresh && FilterOptions != null)
        {
            FilterOptions.HideCompletedFilter.IsVisible = !ShowTodo;
            await InvalidateSearch().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Acts only when the list reference changes, so callers wrap results in a new collection to
    /// force an update. EditDiff applies just the differences to the source list, and null clears
    /// it. SearchComplete handlers are awaited before the method returns.
    /// </summary>
    protected async Task SetFeedData(IReadOnlyList<RecordListItemViewModel> value)
    {
        if (SetProperty(ref _feedData, value, nameof(FeedData)))
        {
            _searchResultsSource.EditDiff(value?.Select(s => s.Result) ?? Array.Empty<RecordViewModel>());
            OnPropertyChanged(nameof(RecordCountText));

            var e = new AfterSearchCompleteEventArgs(SearchResults, SearchLimitHit);
            if (SearchComplete != null) await SearchComplete.InvokeAsync(this, e);
        }
    }

    /// <summary>
    /// The header is the record name, or for a multi-selection the count plus the plural type name,
    /// for example "3 " followed by ToUpperPlural of the type name. A reshow keeps the tab the user
    /// was on instead of the message's starting tab.
    /// </summary>
    public override async Task OnAppeared(RecordFeedMessage message)
    {
        await base.OnAppeared(message);

        SearchDepth = message.SearchDepth;
        Record = message.Record;
        if (Message.SelectedItems?.Count > 1)
        {
            Header = (Message.SelectedItems.Count + " " + StartScreenViewModel.ToUpperPlural(Record.RecordType.Name));
        }
        else
        {
            Header = Record.RecordName;
        }
        if (!message.IsReshow)
        {
            _currentTab = message.StartingTab;
            await OnCurrentTabChanged(refresh: false);
        }
        await Load().ConfigureAwait(false);
        _addNewDataCommand.InvalidateCanExecute();

    }

    /// <summary>
    /// Cancels any running search, so a search that finishes later ends with an empty list instead
    /// of updating this screen.
    /// </summary>
    public override Task OnDisappearing(RecordFeedMessage message, CancelEventArgs cancelEventArgs)
    {
        _searchCts?.Cancel();
        return base.OnDisappearing(message, cancelEventArgs);
    }

    /// <summary>
    /// Sets the depth and the context record before loading, because RunSearch and GetQuery read
    /// both.
    /// </summary>
    protected internal Task Load(RecordViewModel result, int searchDepth = 1)
    {
        SearchDepth = searchDepth;
        Record = result;
        return Load();
    }

    /// <summary>
    /// On a search error it logs the error, shows it to the user and leaves the current feed
    /// unchanged. On success it wraps the results in a new collection so SetFeedData always sees a
    /// change.
    /// </summary>
    protected async Task Load()
    {
        IReadOnlyList<RecordListItemViewModel> feedData;
        try
        {
            feedData = await RunSearchAsync();
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            feedData = null;
            await UserNotification.ShowError(e.Message, StringResources.RecordFeed_SearchQueryFailed);
        }

        if (feedData != null)
        {
            await SetFeedData(new ObservableCollection<RecordListItemViewModel>(feedData));
            // Saved quick filters are loaded only when no filters are applied.
            if (!HasFilters)
            {
                await Task.Run(async () => await QuickFiltersViewModel.LoadQuickFilters());
            }
        }
    }


    /// <summary>
    /// Executes the complete search and returns the result.  You
    /// should use this instead of calling <see cref="Load()"/> if you
    /// want to execute the search manually and not update the feed
    /// </summary>
    /// <returns>The feed</returns>
    private async Task<IReadOnlyList<RecordListItemViewModel>> RunSearchAsync()
    {
        // The new source is stored before the old one is cancelled. An exception thrown after this
        // search's own token was cancelled is logged and turned into an empty list, and any other
        // exception propagates.
        var cts = new CancellationTokenSource();

        // Always cancel the old one, after we create the new one to avoid edge conditions
        var previousCts = Interlocked.Exchange(ref _searchCts, cts);
        previousCts?.Cancel();
        previousCts?.Dispose();

        var token = cts.Token;

        try
        {
            return await Task.Run(() => RunSearch(token), token);
        }
        catch (Exception e) when (token.IsCancellationRequested)
        {
            Logger.LogDebug($"Search cancelled for {Header}: {e.GetType().Name}");
            return Array.Empty<RecordListItemViewModel>();
        }
    }

    private async Task<List<RecordListItemViewModel>> RunSearch(CancellationToken token)
    {
        // Progress is shown for the whole search and hidden in the finally block, even when the
        // search fails or is cancelled.
        var msg = await ProgressMessage.ShowAsync(null, null, false).ConfigureAwait(false);

        try
        {
            // Before searching, it refreshes filter option visibility from the record types of the
            // previous feed.
            if (FilterOptions.RecordTypeFilterOptions != null)
            {
                if (_filterableRecordTypes != null)
                {
                    await InvalidateFormOptionVisibility(_filterableRecordTypes);
                }
            }

            // The search roots are the selected records of a multi-selection, or otherwise just
            // the context record.
            IReadOnlyList<RecordViewModel> matches = Message?.SelectedItems;
            if (matches == null)
            {
                matches = new List<RecordViewModel> { Record };
            }

            List<RecordViewModel> allMatches = new();
            SearchLimitHit = false;
            ParallelOptions options = new()
            {
                MaxDegreeOfParallelism = 4,
                CancellationToken = token
            };

            var stopwatch = Stopwatch.StartNew();

            // Each level searches from the previous level's results, and every level's results go
            // into allMatches. For example, with SearchDepth 2, depth 0 queries the roots without
            // filter options (limit 50000), and depth 1 queries each of those results with the
            // filter options (limit 1000).
            for (var currentDepth = 0; currentDepth < SearchDepth; currentDepth++)
            {
                token.ThrowIfCancellationRequested();

                Logger.LogInformation($"Running search depth {currentDepth}");

                var searchResults = matches.ToArray();
                List<RecordViewModel> nextLevelMatches = new();

                // Runs at most four origin queries at once and blocks each worker on its query.
                // The lock is needed because both lists are plain List instances shared across
                // workers, so result order depends on completion order.
                Parallel.ForEach(searchResults, options, origin =>
                {
                    var results = Task.Run(async () => await FindMatches(origin, currentDepth == SearchDepth - 1, token).ConfigureAwait(false), token).Result;
                    lock (allMatches)
                    {
                        allMatches.AddRange(results);
                        nextLevelMatches.AddRange(results);
                    }
                });
                matches = nextLevelMatches.ToArray();
            }

            Logger.LogDebug($"Found {allMatches.Count} matching results to {Header} after {stopwatch.ElapsedMilliseconds} ms");

            if(PreviewSearchComplete != null)
            {
                using CancellationTokenSource previewCts = new();

                // We await the invoke, preventing us from continuing the search.
                // We do this intentionally to allow any consumers to do their work
                // on the result set before the feed is built
                await PreviewSearchComplete.InvokeAsync(this, new PreviewSearchCompletedEventArgs(allMatches, false, previewCts));
            }

            // Duplicates are removed with RecordComparer, and the rest is ordered newest
            // DisplayDate first before being filtered into feed items.
            var feed = await FilterFeed(allMatches.Distinct(RecordViewModel.RecordComparer).OrderByDescending(t => t.DisplayDate));

            // The base list for local text filtering is replaced only by a search without search
            // text, or on first use. A text search sent to storage therefore doesn't overwrite it.
            if (string.IsNullOrEmpty(LastSearch.SearchString) || _masterResults == null)
            {
                _masterResults = feed;
            }

            return feed;
        }
        finally
        {
            await msg.Hide().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks the limit as hit when the result count equals the query limit, or 1000 when no limit
    /// is set. For example, a filtered query with Limit 1000 that returns 1000 records sets
    /// SearchLimitHit. With parallel calls, LastSearch holds the query that finished last.
    /// </summary>
    private async Task<IReadOnlyList<RecordViewModel>> FindMatches(RecordViewModel origin, bool includeFilterOptions, CancellationToken token = default)
    {
        var query = GetQuery(origin, includeFilterOptions);
        var results = await _storage.SearchRecords(query, token).ConfigureAwait(false);

        if (query.Limit == results.Count || results.Count == (query.Limit ?? 1000))
        {
            SearchLimitHit = true;
        }
        LastSearch = query;

        return results.Select(r => new RecordViewModel(r, _storage)).ToList();
    }

    /// <summary>
    /// Search text and filter options apply only when includeFilterOptions is true, which is the
    /// last depth level. Other levels use a larger limit and only the origin record id.
    /// </summary>
    private RecordQuery GetQuery(RecordViewModel origin, bool includeFilterOptions)
    {
        var searchString = SearchBoxText;

        var query = new RecordQuery
        {
            RecordId = origin.RecordId,
            Descending = true,
            SortOption = SortOption.Updated,
            SearchString = includeFilterOptions && !string.IsNullOrEmpty(searchString) ? searchString : null,
            // We have to limit this for performance reasons.
            Limit = includeFilterOptions ? 1000 : 50000
        };

        var filterOptions = FilterOptions;

        if (filterOptions?.SelectableFilters != null && includeFilterOptions)
        {
            // On the to-do tab, the record type filters are narrowed to task types and tasks only
            // are requested. Completed tasks are excluded when hide-completed is selected or on
            // to-do, and otherwise the setting is left null.
            query = query with
            {
                RecordTypeFilters = filterOptions.GetRecordTypeFilters()?.Where(f => !ShowTodo || f.IsTask).Select(f => f.Id).ToArray(),
                TraitFilters = filterOptions.GetTraitFilters(),
                UserFilters = filterOptions.GetUserFilters()?.Select(u => u.Id).ToArray(),
                IsTask = ShowTodo ? true : null,
                IncludeCompletedTasks = filterOptions.HideCompletedFilter?.IsSelected == true || ShowTodo ? false : null
            };

        }
        else if (includeFilterOptions)
        {
            // When the filter options haven't been loaded yet, only the to-do tab's task
            // constraints are applied.
            query = query with
            {
                IsTask = ShowTodo ? true : null,
                IncludeCompletedTasks = ShowTodo ? false : null
            };
        }

        return query;
    }

    /// <summary>
    /// Builds feed items from ordered results, collecting every record type examined (plus group
    /// parents) into recordTypes. On first use, _filterableRecordTypes refers to that same list.
    /// </summary>
    private async Task<List<RecordListItemViewModel>> FilterFeed(IEnumerable<RecordViewModel> results)
    {
        var feed = new List<RecordListItemViewModel>();

        var recordTypes = new List<RecordType>();

        if (_filterableRecordTypes == null)
        {
            _filterableRecordTypes = recordTypes;
        }

        foreach (var result in results)
        {
            // When searching beyond one level, RelatedParentId is cleared on each result.
            if (SearchDepth > 1)
            {
                result.RelatedParentId = null;
            }

            // A failure while checking one result is logged, and that result is skipped without
            // stopping the feed.
            try
            {
                await AddResultIfMatch(result, feed, recordTypes);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Failed to determine if {result.RecordName} was a valid match {e.Message}");
                Logger.LogError(e, "Failed to filter feed results");

            }

            // Caps the feed at 500 items and sets SearchLimitHit, so later text filtering runs a
            // full search instead of using the capped list.
            if (feed.Count >= 500)
            {
                Logger.LogWarning($"Found {feed.Count} matches.  Limiting to 500");
                SearchLimitHit = true;
                break;
            }
        }

        // Needed for the todo feed so that active tasks linked from this record
        // are always included
        if (ShowTodo)
        {
            try
            {
                var data = await Record.GetTraitData();
                var linksTraitData = data.OfType<RecordData<LinkTraitData>>();

                foreach (var traitData in linksTraitData)
                {
                    var linkTraitData = traitData.TraitData;


                    // Link traits with no values are skipped. An unresolved target is fetched
                    // first, and the link is skipped if no record is found.
                    if (linkTraitData.ValuesCount == 0)
                    {
                        continue;
                    }

                    if (linkTraitData.Value == null)
                    {
                        var record = await linkTraitData.FetchTargetRecord();
                        if (record == null)
                        {
                            Logger.LogWarning($"Failed to find related record {linkTraitData.Trait.Name} on {Record.RecordName}");
                            continue;
                        }
                    }

                    // Only non-archived task targets are added, through the same match rules as
                    // search results.
                    if (linkTraitData.TargetRecord.RecordType.IsTask &&
                        linkTraitData.TargetRecord.Archived != true)
                    {
                        var relatedRecord = RecordViewModel.Create(linkTraitData.TargetRecord, _storage);
                        await AddResultIfMatch(relatedRecord, feed, recordTypes);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
        }


        // Items are ordered newest SortDate first, and ties are broken by newest LocalCreated. An
        // item with no SortDate sorts as the newest. On the to-do tab, past-due items come first
        // and the rest of the order is reversed, so the soonest dates come first.
        feed.Sort((r1, r2) =>
        {
            int result;

            if (r2.SortDate == r1.SortDate)
            {
                result = r2.Result.LocalCreated.CompareTo(r1.Result.LocalCreated);
            }
            else
            {
                // A missing SortDate counts as DateTime.MaxValue, so an undated item sorts before
                // a dated one on history and calendar. The to-do reversal puts it last.
                result = (r2.SortDate ?? DateTime.MaxValue).CompareTo(r1.SortDate ?? DateTime.MaxValue);
            }

            // For example, on to-do, an overdue task comes before any task that is not overdue,
            // and among the rest a task due tomorrow comes before one due next week.
            if (ShowTodo)
            {
                if (r1.Result.IsPastDue && !r2.Result.IsPastDue)
                {
                    return -1;
                }
                if (r2.Result.IsPastDue && !r1.Result.IsPastDue)
                {
                    return 1;
                }
                return result * -1;
            }

            return result;
        });

        // With no filters applied, record type options are shown or hidden to match this feed. If
        // the options aren't loaded yet, a one-time handler applies visibility once
        // RecordTypeFilterOptions appears, and then the options are loaded.
        if (!HasFilters)
        {
            if (FilterOptions.RecordTypeFilterOptions != null)
            {
                await InvalidateFormOptionVisibility(recordTypes);
            }
            else
            {
                // We have to do this the next time, since at this point, nothing is or could 
                // be visible
                void FilterOptions_PropertyChanged(object sender, PropertyChangedEventArgs args)
                {
                    if (FilterOptions.RecordTypeFilterOptions != null)
                    {
                        InvalidateFormOptionVisibility(recordTypes).SafeFireAndForget(Logger);
                        FilterOptions.PropertyChanged -= FilterOptions_PropertyChanged;
                    }
                }

                FilterOptions.PropertyChanged += FilterOptions_PropertyChanged;


                await FilterOptions.LoadFilterOptions();
            }

        }

        return feed;
    }

    /// <summary>
    /// Skips results with no record type, subsection types outside to-do, and the context record
    /// itself. The type is recorded in forms before the task checks, so filter visibility reflects
    /// every type found.
    /// </summary>
    private async Task AddResultIfMatch(RecordViewModel result, List<RecordListItemViewModel> feed, List<RecordType> forms)
    {
        if (result.RecordType == null)
        {
            Logger.LogWarning($"RecordType not found for {result}");

            return;
        }
        if (result.RecordType.IsSubsection && !ShowTodo)
        {
            return;
        }
        if (result.RecordId == Record?.RecordId)
        {
            return;
        }

        await AddForm(forms, result.RecordType);

        var isTask = result.RecordType.IsTask;

        // Non-task records are dropped on to-do. Archived tasks are dropped when hide-completed is
        // selected or on to-do.
        if (!isTask && ShowTodo ||
                (isTask && result.Record.Archived == true && (FilterOptions.HideCompletedFilter?.IsSelected == true || ShowTodo)))
        {
            return;
        }


        // Cache the headers for quicker loading
        if (!_formHeaders.ContainsKey(result.RecordTypeId))
        {
            _formHeaders[result.RecordTypeId] = await RecordDataColumnHeader.CreateFormHeader(_storage, _appSettings.UnitSystem, _appSettings.UnitPreference, result.RecordType);
        }

        // Beyond one level, a result is kept only if storage reports its type as a descendent of
        // at least one selected record type filter.
        if (SearchDepth > 1)
        {
            var filters = FilterOptions.GetRecordTypeFilters();
            if (filters != null && filters.Length > 0)
            {
                var match = false;
                foreach (var filter in filters)
                {
                    match = await _storage.IsDescendent(result.RecordType, filter.Id);
                    if (match)
                    {
                        break;
                    }
                }

                if (!match)
                {
                    return;
                }
            }
        }

        DateTimeOffset recordDate = result.RecordDate;

        // History keeps records dated before 23:59:59 today in the local offset. For example, a
        // record dated tomorrow at 09:00 is kept only if it is archived and hide-completed is
        // explicitly unselected. Calendar and to-do keep every result that reaches here.
        if (ShowHistory)
        {
            var todayMidnight = DateTime.Today;
            var tomorrowMidnight = new DateTimeOffset(todayMidnight.Year, todayMidnight.Month, todayMidnight.Day, 23, 59, 59, DateTimeOffset.Now.Offset);
            if (recordDate < tomorrowMidnight || (
                    result.Record.Archived == true && FilterOptions.HideCompletedFilter?.IsSelected == false))
            {
                AddMatch(feed, result);
            }
        }
        else if (ShowTodo)
        {
            AddMatch(feed, result);
        }
        else
        {
            AddMatch(feed, result);
        }
    }

    /// <summary>
    /// Stores forms as the feed's types. An option is visible when its type is in forms, or when
    /// storage reports any form as a descendent of its type.
    /// </summary>
    private async Task InvalidateFormOptionVisibility(List<RecordType> forms)
    {
        _filterableRecordTypes = forms;

        if (FilterOptions.RecordTypeFilterOptions == null)
        {
            return;
        }

        foreach (var recordTypeViewModel in FilterOptions.RecordTypeFilterOptions)
        {
            var isThisRecordType = forms.Contains(recordTypeViewModel.RecordType);
            if (isThisRecordType)
            {
                recordTypeViewModel.IsVisible = isThisRecordType;
                continue;
            }

            recordTypeViewModel.IsVisible = await AnyIsDescendent(forms, recordTypeViewModel.RecordType.Id);
        }
    }

    /// <summary>
    /// Stops at the first form that storage reports as a descendent of the given type id. An empty
    /// list gives false.
    /// </summary>
    private async Task<bool> AnyIsDescendent(List<RecordType> forms, string recordTypeId)
    {
        foreach (var form in forms)
        {
            var result = await _storage.IsDescendent(form, recordTypeId);
            if (result)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A saved filter with no record type filters always fits, and so does any filter while the
    /// feed's types are unknown. Otherwise it fits when a feed type equals a filter id, or when
    /// storage reports the looked-up filter type as a descendent of a feed type.
    /// </summary>
    private async Task<bool> OnFilterFilter(QuickFilter arg)
    {
        if (arg.Query.RecordTypeFilters == null || arg.Query.RecordTypeFilters.Length == 0)
        {
            return true;
        }

        if (_filterableRecordTypes != null)
        {
            if (arg.Query.RecordTypeFilters != null)
            {
                foreach (var feedRecordType in _filterableRecordTypes)
                {
                    foreach (var filter in arg.Query.RecordTypeFilters)
                    {
                        if (feedRecordType.Id == filter)
                        {
                            return true;
                        }

                        var filterRecordType = await _storage.LookupAsync<RecordType>(filter);
                        if (filterRecordType != null && await _storage.IsDescendent(filterRecordType, feedRecordType.Id))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        else
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the row's SortDate when present, otherwise RecordDate, and drops items outside the
    /// StartDate to EndDate range, both ends inclusive. PreviewSearchResultFound is raised with the
    /// current search's cancellation source before the item is added.
    /// </summary>
    private void AddMatch(List<RecordListItemViewModel> feed, RecordViewModel result)
    {
        DateTimeOffset displayDate = result.RowData?.SortDate ?? result.RecordDate;

        if (FilterOptions.StartDate != null)
        {
            if (displayDate < FilterOptions.StartDate)
            {
                return;
            }
        }

        if (FilterOptions.EndDate != null)
        {
            if (displayDate > FilterOptions.EndDate)
            {
                return;
            }
        }

        PreviewSearchResultFound?.Invoke(this, new PreviewSearchResultFoundEventArgs(result, _searchCts));
        feed.Add(new RecordListItemViewModel(result, Record.Record, this, _formHeaders[result.RecordTypeId]));
    }

    /// <summary>
    /// Adds the record type once, then walks up its group parent chain, recursing while a parent
    /// has a parent of its own.
    /// </summary>
    private async Task AddForm(ICollection<RecordType> forms, RecordType recordType)
    {
        if (!forms.Contains(recordType))
        {
            forms.Add(recordType);

            var groupParent = await recordType.FetchGroupParent();
            if (groupParent != null && !forms.Contains(groupParent))
            {
                if (groupParent.GroupParentId != null)
                {
                    // The parent could have a parent too
                    await AddForm(forms, groupParent);
                }

                forms.Add(groupParent);
            }
        }
    }

    public event EventHandler<FeedDataEventArgs> ItemSelected;

    /// <summary>
    /// Handlers can set Handled to stop the default action, which opens the record in a workspace.
    /// </summary>
    private Task OnItemSelected(RecordListItemViewModel selected)
    {
        
        var e = new FeedDataEventArgs(selected);
        RaiseItemSelected(e);
        if (e.Handled)
        {
            return Task.CompletedTask;
        }

        var msg = new WorkspaceHostMessage(selected.Result.Record);
        return msg.Show();
    }

    private async Task ShowTodoFeed() => await SetCurrentTab(Tab.Todo).ConfigureAwait(false);

    private async Task ShowHistoricalFeed() => await SetCurrentTab(Tab.History).ConfigureAwait(false);


    /// <summary>
    /// Adding data is allowed only for a single context record at search depth 1.
    /// </summary>
    private bool CanAddNewData()
    {
        if (SearchDepth > 1)
        {
            return false;
        }
        if (Message?.SelectedItems?.Count > 1)
        {
            return false;
        }
        if (Record == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Contextual record types are built on first use and reused until Record changes. On to-do,
    /// only task record types are offered.
    /// </summary>
    private async Task AddNewData()
    {
        var msg = await ProgressMessage.ShowAsync().ConfigureAwait(false);
        try
        {
            if (_contextualRecordTypes == null)
            {
                _contextualRecordTypes = new ContextualRecordTypesViewModel(Record.Record, _storage, Logger);
            }

            await _contextualRecordTypes.ShowRelatedFormSelector(limitToGeoSpatial: false, limitToTaskRecordTypes: ShowTodo);
        }
        finally
        {
            await msg.Hide().ConfigureAwait(false);
        }
    }

    private async Task ShowContextRecordDetails()
    {
        if (Record == null)
        {
            return;
        }

        // For a multi-selection, the selected names are shown one per line in a notification
        // titled with the header, instead of opening details.
        if (Message?.SelectedItems?.Count > 1)
        {
            var message = new StringBuilder();
            foreach (var item in Message.SelectedItems)
            {
                message.AppendLine(item.RecordName);
            }

            await UserNotification.ShowNormal(message.ToString(), Header);
            return;
        }

        var screenMsg = new RecordDetailsScreenMessage(Record.Record);

        await screenMsg.Show();
    }

    /// <summary>
    /// Runs a search and shows the result as a new collection, without Load's error handling.
    /// </summary>
    private async Task StartSearch()
    {
        var feed = await RunSearchAsync();
        await SetFeedData(new ObservableCollection<RecordListItemViewModel>(feed));
    }

    /// <summary>
    /// Builds a default report for the context record's type, using the current quick filter query.
    /// The records already in the feed are passed as prefetched data.
    /// </summary>
    protected internal Task GenerateReport()
    {
        var path = ReportGenerationPath.CreateDefaultReport(Record.RecordType);
        path.Filter = CreateQuickFilter();

        var quickReportMessage = new GenerateQuickReportMessage(new ReportTemplate
        {
            Path = path,
            FilterRecordTypeId = Record.RecordTypeId,
            ReportItemIds = new[] { Record.RecordId }
        })
        {
            PrefetchedData = FeedData.Select(f => f.Result).ToArray()
        };

        return quickReportMessage.Show();
    }

    /// <summary>
    /// Sets the backing field directly so the SearchBoxText setter doesn't run again. If a limit
    /// was hit, the cached list may be incomplete, so a full search runs in which GetQuery passes
    /// the text to storage.
    /// </summary>
    public async Task QuickFilterFeed(string value)
    {
        _searchBoxText = value;
        if (SearchLimitHit)
        {
            Logger.LogDebug("Text filter requires full search");
            await InvalidateSearch(true);
            return;
        }

        var filtered = new ObservableCollection<RecordListItemViewModel>();
        await Task.Run(() =>
        {
            lock (_masterResults)
            {
                value = value?.ToLowerInvariant();
                // Matches at a word start on lowercased text. For example, "ank" matches "ank
                // site" but not "tank", because \b needs a word boundary before the escaped text.
                var regEx = new Regex(@"\b" + Regex.Escape(value ?? string.Empty));
                foreach (var item in _masterResults)
                {
                    var nameMatch = regEx.IsMatch(item.Result.RecordName.ToLowerInvariant());
                    if (nameMatch)
                    {
                        filtered.Add(item);
                        continue;
                    }

                    // When the name doesn't match, any non-empty cell of the row data can match,
                    // and the item is added at most once.
                    var dataMatch = item.Result.RowData?.Row;
                    if (dataMatch != null)
                    {
                        foreach (var rowData in dataMatch)
                        {
                            if (!string.IsNullOrEmpty(rowData))
                            {
                                if (regEx.IsMatch(rowData.ToLowerInvariant()))
                                {
                                    filtered.Add(item);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        });

        await SetFeedData(filtered);
    }

    /// <summary>
    /// Hiding the box also clears the text, which restores the unfiltered feed through the
    /// SearchBoxText setter.
    /// </summary>
    private void ToggleSearchBox()
    {
        IsSearchBoxVisible = !IsSearchBoxVisible;
        if (!IsSearchBoxVisible && SearchBoxText != null)
        {
            SearchBoxText = null;
        }
    }

    private async Task ShowCalendarTab() => await SetCurrentTab(Tab.Calendar).ConfigureAwait(false);

    private Task ShowFilterOptions()
    {
        // The filter options message is created once and reused for later shows.
        _filterOptionsMessage ??= new FilterOptionsMessage(this, FilterOptions);
        return _filterOptionsMessage.Show();
    }

    protected virtual void RaiseItemSelected(FeedDataEventArgs e)
    {
        // Copy to a temporary variable to be thread-safe.
        var tmp = ItemSelected;
        tmp?.Invoke(this, e);
    }

    protected virtual void RaiseSearchResultsChanged()
    {
        // Copy to a temporary variable to be thread-safe.
        var tmp = SearchResultsChanged;
        tmp?.Invoke(this, EventArgs.Empty);
    }
}
