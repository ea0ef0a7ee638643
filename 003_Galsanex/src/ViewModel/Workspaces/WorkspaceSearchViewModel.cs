/*
 * Drives a searchable workspace tab in which a SearchViewModel runs queries and its result list is
 * turned into a feed of list items. Each search result flows through the DynamicData pipeline
 * built in CreateFeed: CreateFeedDataViewModel turns it into a cached RecordListItemViewModel, the
 * pipeline sorts it by the selected sort option, marshals it to the UI thread and binds it to
 * Items. ObservableScrollFeedCollection mirrors Items into ScrollItems but exposes only the
 * leading run of loaded items, and loads further batches when the view invokes
 * FetchMoreScrollItemsCommand. Search events toggle IsSearching and FeedIsLoading, while a counter
 * of pending transforms decides when the feed has settled. Dispose tears down the subscriptions,
 * the header cache and the item view models.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using ChangeType = Galsanex.Storage.ChangeType;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.Licensing;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Map; using Galsanex;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceSearchViewModel : WorkspaceTabViewModel, ISearchViewModelParent, ISearchableWorkspace
{
    /// <summary>
    /// Static, so it is shared by every instance and also sets the scroll collection's batch size;
    /// the constructor raises it to 50 on Android, and that value then stays for every later reader
    /// in the process.
    /// </summary>
    public static int DefaultFetchMoreItemsThreshold = 5;

    /// <summary>
    /// Keyed by RecordKey so that CreateFeedDataViewModel can reuse an existing item view model for
    /// a record instead of building a new one; the cached items are disposed both in Dispose and by
    /// the disposable registered in CreateFeed.
    /// </summary>
    protected readonly SourceCache<RecordListItemViewModel, RecordKey> FeedViewModelCache = new(f => f.RecordKey);
    /// <summary>
    /// Column headers per record type id, filled lazily by GetFormHeaders and emptied whenever
    /// storage reports a change to record type traits.
    /// </summary>
    private readonly ConcurrentDictionary<string, RecordTypeHeaders> _formHeaders = new();

    private CompositeDisposable? _cacheDisposables;
    private bool _feedIsLoading;

    private ReadOnlyObservableCollection<RecordListItemViewModel>? _feedItems;
    private bool _fetchingItems;
    private AsyncRelayCommand? _fetchMoreScrollItemsCommand;
    private bool _isRefreshing;
    private bool _isSearching;
    private int _lastAnalyticCount;
    private AsyncRelayCommand<RecordListItemViewModel>? _scrollToItemCommand;
    private AsyncRelayCommand? _scrollToTopCommand;
    private AsyncRelayCommand? _refreshCommand;
    /// <summary>
    /// Transforms started minus items added to the feed; FeedIsLoading turns false when this
    /// returns to zero or below, and OnPreviewSearch resets it to zero at each new search.
    /// </summary>
    private int _pendingTransform;
    private bool _showSearchOptions = true;
    private ObservableScrollFeedCollection? _scrollItems;

    public WorkspaceSearchViewModel(WorkspaceType type, IWorkspaceHost host, ILogger logger,
        bool useSharedFilterOptions = false, IEnumerable<WorkspaceToolbarItems>? toolbarItems = null,
        SortOption defaultSortOption = SortOption.RecordDate, bool defaultSortOrderIsDescending = true
        ) : base(type, host, toolbarItems ?? GetToolbarOptions(host, type))
    {
        {
            // Each search is capped at 250 results, and with FetchTotalResultCountIfLimitHit the
            // full count is still reported when the cap is reached.
            SearchViewModel = new SearchViewModel(this, App, Storage, logger, useSharedFilterOptions ? host : null) {
                FetchTotalResultCountIfLimitHit = true,
                CanResultsBeSelected = true,
                Limit = 250,
            };


            if (App.Platform == ApplicationPlatform.Android)
                // android performance is not as good - need to show search results faster
                DefaultFetchMoreItemsThreshold = 50;

            // PreviewSearch puts the workspace into the loading state, PreviewSearchComplete
            // prefetches feed data for the first results, and SearchComplete settles the state and
            // resyncs the existing feed items.
            SearchViewModel.PreviewSearchComplete += OnPreviewSearchComplete;
            SearchViewModel.PreviewSearch += OnPreviewSearch;
            SearchViewModel.SearchComplete += OnSearchComplete;
            SearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;

            SearchViewModel.SelectionViewModel.PropertyChanged += OnSelectionPropertyChanged;

            var menuItemsToRemove = new HashSet<RecordMultiSelectViewModel.MenuItems> {
                RecordMultiSelectViewModel.MenuItems.Add,
                RecordMultiSelectViewModel.MenuItems.Feed,
                RecordMultiSelectViewModel.MenuItems.View
            };
            // Add, Feed and View are stripped from the multi-select menu for this workspace.
            SearchViewModel.SelectionViewModel.SelectedMenuItems.RemoveAll(x => menuItemsToRemove.Contains(x.Key));
        }

        // Only the option whose key matches defaultSortOption ends up selected; its toggle carries
        // the descending flag, and the toggles of the other options are left as they are.
        foreach (var option in SearchViewModel.SortOptions)
        {
            option.IsSelected = option.Key == defaultSortOption;
            if (option.IsSelected)
                option.IsToggled = defaultSortOrderIsDescending;
        }

        // Must run after SearchViewModel is assigned, because the feed pipeline connects to its
        // SearchResultsSource.
        CreateFeed();

        // Unsubscribed again in Dispose.
        Storage.DataChanged += OnStorageDataChanged;
    }

    /// <summary>
    /// A change to RecordCount refreshes both the tab sub text and SearchStatusText.
    /// </summary>
    private void OnSearchViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SearchViewModel.RecordCount))
        {
            UpdateTabSubTextWithCount(SearchViewModel);
            OnPropertyChanged(nameof(SearchStatusText));
        }
    }

    public bool IsCleaned { get; private set; }

    public IObservableList<RecordListItemViewModel> FeedItemsSource { get; private set; }

    /// <summary>
    /// The sub text is appended only once the search has produced a record count; before that the
    /// plain display text is returned.
    /// </summary>
    public override string SmartDisplayText
    {
        get
        {
            var displayText = DisplayText;
            if (SearchViewModel.RecordCount is not null && SubText is not null)
                displayText = $"{displayText} {SubText}";

            return displayText;
        }
    }

    public ReadOnlyObservableCollection<RecordListItemViewModel>? Items => _feedItems;

    public ReadOnlyObservableCollection<RecordListItemViewModel>? ScrollItems => _scrollItems;

    public bool FeedIsLoading
    {
        get => _feedIsLoading;
        private set
        {
            if (SetProperty(ref _feedIsLoading, value))
                OnPropertyChanged(nameof(SearchStatusText));
        }
    }

    public bool FetchingItems
    {
        get => _fetchingItems;
        private set => SetProperty(ref _fetchingItems, value);
    }

    public bool IsSearching
    {
        get => _isSearching;
        set
        {
            if (SetProperty(ref _isSearching, value))
            {
                OnPropertyChanged(nameof(NoItems));
                OnPropertyChanged(nameof(SearchStatusText));

                // IsBusy follows IsSearching, but only when the value actually changes.
                IsBusy = value;
            }
        }
    }

    /// <summary>
    /// True only when the feed is empty or not yet bound and no search is running; a null Items
    /// with IsSearching false also yields true.
    /// </summary>
    public bool NoItems =>
        Items?.Count > 0 ? false : IsSearching ? false : true;

    public AsyncRelayCommand FetchMoreScrollItemsCommand => _fetchMoreScrollItemsCommand ??= new(FetchMoreScrollItems);

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set => SetProperty(ref _isRefreshing, value);
    }

    /// <summary>
    /// Checked in priority order: refreshing first, then a running search that has found nothing
    /// yet, then the count text when records exist, and otherwise the no-records text.
    /// </summary>
    public string? SearchStatusText
    {
        get
        {
            if (IsRefreshing)
                return StringResources.Search_Refreshing;

            if (IsSearching && SearchViewModel.RecordCount == 0)
                return StringResources.Search_InProgress;
            if (SearchViewModel.RecordCount > 0)
                return SearchViewModel.RecordCountText;
            return StringResources.Search_NoRecordsFound;
        }
    }

    public AsyncRelayCommand ScrollToTopCommand => _scrollToTopCommand ??= new AsyncRelayCommand(ScrollToTop);

    public AsyncRelayCommand<RecordListItemViewModel> ScrollToItemCommand =>
        _scrollToItemCommand ??= new AsyncRelayCommand<RecordListItemViewModel>(ScrollToItem);

    public SearchViewModel SearchViewModel { get; }

    public bool ShowSearchOptions
    {
        get => _showSearchOptions;
        set => SetProperty(ref _showSearchOptions, value);
    }

    /// <summary>
    /// Read from the static default while the instance is being initialized and fixed from then on;
    /// PrefetchFeedData preloads up to twice this many results.
    /// </summary>
    public int FetchMoreItemsThreshold { get; } = DefaultFetchMoreItemsThreshold;

    /// <summary>
    /// When the result has no related parent and the host has an origin record, the origin's id is
    /// attached before the record is shown through a host message; the method returns true whenever
    /// the message completes.
    /// </summary>
    public async Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        if (result.RelatedParentId == null && Host.Origin?.RecordId is not null)
            result.RelatedParentId = Host.Origin.RecordId;

        var message = new WorkspaceHostMessage(result.Record, new WorkspaceType[1]);
        await message.Show().ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Accepts every update by default; a subclass can override it and return false to keep the
    /// current results.
    /// </summary>
    public virtual Task<bool> OnShouldUpdateMasterSearchResults(IReadOnlyList<RecordViewModel> results, RecordQuery? currentQuery, RecordQuery? previousQuery) => Task.FromResult(true);

    /// <summary>
    /// Managed cleanup runs only when disposing is true. Subscriptions are disposed first so the
    /// pipeline stops producing items, then the search view model and the storage event are
    /// released, and IsCleaned is set so that OnShow stops before loading.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;

        Logger.LogDebug($"Cleaning up search workspace {Type} {Origin}");

        _cacheDisposables?.Dispose();

        SearchViewModel.Dispose();
        Storage.DataChanged -= OnStorageDataChanged;

        IsCleaned = true;

        // Waits up to 500 ms for pending transforms to clear FeedIsLoading, and only logs if they
        // have not.
        if (FeedIsLoading)
        {
            Logger.LogWarning($"Async feed operations were being performed when workspace {Type} was cleaned");
            if (!SpinWait.SpinUntil(() => !FeedIsLoading, TimeSpan.FromMilliseconds(500)))
                Logger.LogError($"Async feed load events not finished when workspace was disposed");
        }

        foreach (var headers in _formHeaders.Values)
        {
            headers.Dispose();
        }

        _formHeaders.Clear();
        _feedItems = null;
        if (_scrollItems != null)
        {
            foreach (var item in _scrollItems)
            {
                item.Dispose();
            }
            _scrollItems = null;
        }

        // Any item view models still cached are disposed and the cache is emptied.
        foreach (var item in FeedViewModelCache.Items)
        {
            item.Dispose();
        }

        FeedViewModelCache.Clear();
    }

    protected override async Task OnShow(bool isReshow)
    {
        SearchViewModelExtensions.ShowViewportFilters(SearchViewModel);

        // A cleaned workspace returns before invalidation, since its search view model and feed
        // have already been disposed.
        if (IsCleaned)
        {
            Logger.LogWarning($"WorkspaceHostViewModel was already cleaned when workspace was loading");
            return;
        }

        Logger.LogDebug($"Loading workspace viewmodel for {Type}");

        await InvalidateSearchViewModel().ConfigureAwait(false);
    }

    public override bool CanNavigateBack() => false;

    public override Task OnNavigateBack(BackNavigationArgs args) => Task.CompletedTask;

    public AsyncRelayCommand RefreshCommand => _refreshCommand ??= new AsyncRelayCommand(Refresh);

    /// <summary>
    /// Storage is synchronized first so that the search re-run afterwards sees the synced data.
    /// Invalidation is skipped while a search is already running. Any failure is logged, and
    /// IsRefreshing is reset in every case.
    /// </summary>
    private async Task Refresh()
    {
        // Manually refresh request workspace viewmodel
        try
        {
            IsRefreshing = true;
            if (Storage is not null)
            {
                Logger.LogInformation($"Manual sync database");
                await Storage.SynchronizeAsync().ConfigureAwait(false);
            }

            if (SearchViewModel.IsSearching)
            {
                Logger.LogDebug($"Search is already in progress");
            }
            else
            {
                await SearchViewModel.InvalidateSearch();
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, e.Message);
            Logger.LogError($"Failed to manually refresh workspace");
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private void CreateFeed()
    {
        _cacheDisposables = new CompositeDisposable();

        // Each search result is converted asynchronously into a feed item; OnItemAdded decrements
        // the pending counter as each converted item lands in the list.
        FeedItemsSource = SearchViewModel
            .SearchResultsSource.Connect()
            .TransformAsync(TransformToFeedData)
            .OnItemAdded(OnFeedItemTransformed)
            .AsObservableList();

        // The key selector picks the field compared for the selected option: local update time,
        // local creation time, or record date (also used for custom date ranges), and otherwise
        // the record name, falling back to the form name.
        var sortingComparisonObservable = SearchViewModel.GetSortingComparisonObservable<RecordListItemViewModel>(
            (result, option, _) => option switch {
                SortOption.Updated => result.Result.LocalUpdated,
                SortOption.Created => result.Result.LocalCreated,
                SortOption.RecordDate or SortOption.CustomDateRange => result.Result.RecordDate,
                _ => result.Result.RecordName ?? result.Result.FormName,
            });
        // The sorted feed is marshalled to the UI thread before binding to _feedItems; 25 is the
        // DynamicData reset threshold, so change sets larger than that are applied as a collection
        // reset rather than as individual changes.
        FeedItemsSource.Connect()
            .Sort(sortingComparisonObservable, SortOptions.None)
            .ObserveOnUI(App)
            .Bind(out _feedItems, 25)
            .Subscribe()
            .DisposeWith(_cacheDisposables);

        // Registered in order so that the feed items are disposed before their list, and the
        // cached items before their cache.
        Disposable.Create(() => FeedItemsSource.Items.ForEach(i => { i.Dispose(); }))
            .DisposeWith(_cacheDisposables);
        FeedItemsSource.DisposeWith(_cacheDisposables);

        Disposable.Create(() =>
            {
                FeedViewModelCache.Items.ForEach(i => { i.Dispose(); });
                FeedViewModelCache.Clear();
            })
            .DisposeWith(_cacheDisposables);
        FeedViewModelCache.DisposeWith(_cacheDisposables);

        // Created after Bind so that _feedItems is non-null; the third argument turns on the
        // scroll collection's short delay before each sync and is true on iOS.
        _scrollItems = new(_feedItems, Logger, App.Platform == ApplicationPlatform.iOS);
    }

    /// <summary>
    /// Marks the feed as loading and counts the transform before it starts; the matching decrement
    /// happens in OnFeedItemTransformed.
    /// </summary>
    private Task<RecordListItemViewModel> TransformToFeedData(RecordViewModel arg)
    {
        FeedIsLoading = true;
        _pendingTransform++;
        return CreateFeedDataViewModel(arg);
    }

    /// <summary>
    /// Example: three results start three transforms and the counter reaches 3; after the third
    /// item is added it is back to 0 and FeedIsLoading turns false.
    /// </summary>
    private void OnFeedItemTransformed(RecordListItemViewModel feedItem)
    {
        _pendingTransform--;

        if (_pendingTransform <= 0)
        {
            Logger.LogDebug($"Finished search result feed item transformation with '{feedItem.DisplayName}' {_pendingTransform}");
            FeedIsLoading = false;
        }
    }

    public event EventHandler? ScrollToTopRequested;

    public event EventHandler<ScrollToItemEventArgs>? ScrollToItemRequested;

    /// <summary>
    /// The steps run in this order: show the options, mark the workspace as searching, apply the
    /// origin record filter when the workspace has an origin, clear the jump-to selection, then
    /// invalidate the search, passing force through.
    /// </summary>
    protected internal async Task InvalidateSearchViewModel(bool force = false)
    {
        {
            ShowSearchOptions = true;
            IsSearching = true;

            if (Origin != null)
                await SearchViewModel.FilterOptions.SetOriginRecordFilter(Origin.Record, true);

            // clear out selection
            SearchViewModel.SelectedJumpTo = null;
        }

        var invalidSearch = await SearchViewModel.InvalidateSearch(force).ConfigureAwait(false);

        // Read back from the search view model, because the search may still be running when
        // invalidation returns.
        IsSearching = SearchViewModel.IsSearching;

        // When invalidation returns false, loading is cleared here instead of by the transform
        // counter.
        if (!invalidSearch)
            FeedIsLoading = false;
    }

    /// <summary>
    /// Only raises the event for the view to handle; the task is already complete when it returns.
    /// </summary>
    private Task ScrollToTop()
    {
        ScrollToTopRequested?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes the target item, which may be null, to the view through the event arguments.
    /// </summary>
    private Task ScrollToItem(RecordListItemViewModel? viewModel)
    {
        ScrollToItemRequested?.Invoke(this, new ScrollToItemEventArgs(viewModel));
        return Task.CompletedTask;
    }

    private void OnSearchComplete(object? sender, AfterSearchCompleteEventArgs e)
    {
        Logger.LogDebug($"Search completed with {e.SearchResults.Count} results {SearchViewModel.RecordCountText} {SmartDisplayText}");

        UpdateTabSubTextWithCount(SearchViewModel);
        OnPropertyChanged(nameof(SearchStatusText));

        IsSearching = false;

        // Loading ends here only when every result has a feed item and no transform is
        // outstanding; otherwise OnFeedItemTransformed ends it.
        if (FeedItemsSource.Count == SearchViewModel.SearchResultsSource.Count && _pendingTransform < 1)
            FeedIsLoading = false;

        try
        {
            // Feed items and results are paired by position, and an item whose Result differs from
            // the result at its index is updated in place; any exception in this pass is logged
            // and does not stop the analytics tracking.
            var currentResults = SearchViewModel.SearchResultsSource.Items.ToList();
            var x = 0;
            foreach (var feedItem in FeedItemsSource.Items)
            {
                if (feedItem.Result != currentResults[x])
                    feedItem.Update(currentResults[x]);

                x++;
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, $"Failed to synchronize search feed results");
        }

        TrackSearchInvalidationEvent();
    }

    private void OnSelectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change in selection state changes whether the host shows selectable workspaces and
        // whether the add button is shown.
        if (e.PropertyName == nameof(RecordMultiSelectViewModel.HasSelectedItems))
        {
            Host.RaisePropertyChanged(nameof(IWorkspaceHost.ShowSelectableWorkspaces));
            OnPropertyChanged(nameof(ShowAddButton));
        }
    }

    /// <summary>
    /// If delete action happens while this workspace is loaded, remove the matches
    /// </summary>
    /// <param name="deleted"></param>
    /// <returns></returns>
    public Task OnDeleted(IList<RecordViewModel> deleted)
    {
        // Null or empty input, or an empty or unbound feed, ends immediately.
        if (deleted is null || deleted.Count == 0)
            return Task.CompletedTask;

        var feedItems = Items?.ToArray();
        if (feedItems is null || feedItems.Length == 0)
            return Task.CompletedTask;

        Logger.LogDebug($"Removing {deleted.Count} feed items");
        // Only records currently in the feed are removed, matched with Contains against each
        // item's RecordViewModel; removal goes through the search view model, so the feed pipeline
        // follows from the source.
        foreach (var feedItem in feedItems)
        {
            if (deleted.Contains(feedItem.Result))
                SearchViewModel.RemoveSearchResults(feedItem.Result);
        }

        return Task.CompletedTask;
    }

    private async Task FetchMoreScrollItems()
    {
        // Ignored while transforms are pending or while a fetch or prefetch already holds
        // FetchingItems.
        if (FeedIsLoading || FetchingItems)
        {
            Logger.LogDebug($"Scroll fetch ignored because feed is already updating");
            return;
        }

        // Nothing to fetch once the scroll list mirrors every feed item.
        if (ScrollItems.Count == Items.Count)
        {
            Logger.LogDebug($"Skipping fetch since we already loaded all items");
            return;
        }

        try
        {
            Logger.LogDebug($"Fetching additional scroll items");
            FetchingItems = true;
            await _scrollItems.LoadMoreItems().ConfigureAwait(false);
        }
        finally
        {
            FetchingItems = false;
        }
    }

    protected virtual void OnPreviewSearch(object? sender, PreviewSearchArgs e)
    {
        IsSearching = true;
        FeedIsLoading = true;
        // The counter is reset because a new search starts counting its transforms from zero.
        _pendingTransform = 0;

        OnPropertyChanged(nameof(SearchStatusText));

        // Handler called on view model invalidate requests
        e.Completed += (_, _) => FeedIsLoading = false;
    }

    private void OnStorageDataChanged(object? sender, DataObjectChangedEventArgs e)
    {
        // Changes to record type traits drop every cached header set so that it reloads; record
        // changes other than deletes only refresh SmartDisplayText.
        if (e.ChangedTypesInclude<RecordTypeTrait>())
        {
            _formHeaders.Clear();
        }
        else if (e.ChangedTypesInclude<Record>() && e.ChangeType != ChangeType.Delete)
        {
            OnPropertyChanged(nameof(SmartDisplayText));
        }
    }

    private void TrackSearchInvalidationEvent()
    {
        var count = SearchViewModel.SearchResultsSource.Count;

        Logger.LogDebug($"Loaded {count} workspace {Type} results");

        // Tracks only when an analytics service is registered and the count exceeds the highest
        // count already tracked by this workspace, so repeated searches with the same or fewer
        // results are not re-sent.
        if (App.Ioc.Get<IAnalytics>() is { } analytics &&
            count > _lastAnalyticCount && count > 0)
        {
            _lastAnalyticCount = count;

            // The count is reported as a bucket: 350 gives "200+", 9 gives "<10", and 1000 gives
            // "1000+".
            var countRange = count >= 1000 ? "1000+" :
                count >= 500 ? "500+" :
                count >= 200 ? "200+" :
                count >= 100 ? "100+" :
                count >= 10 ? "10+" :
                "<10";

            analytics.TrackEvent(
                "WorkspaceSearch",
                new Dictionary<string, string> {
                    {"Count", countRange},
                    {"Tab", Type.ToString()},
                    {"Limited", SearchViewModel.SearchLimitHit.ToString()},
                    {"MapLimit", SearchableMapViewModel.MapGeometryLimit.ToString()},
                    {"Origin", Origin?.RecordType.Name ?? "none"},
                });
        }
    }

    private async ValueTask<IReadOnlyList<RecordDataColumnHeader>> GetFormHeaders(RecordViewModel result)
    {
        if (_formHeaders.TryGetValue(result.RecordTypeId, out var headers))
            return headers;

        // An unknown record type gives an empty header list that is not cached, so the lookup is
        // retried on the next call.
        if (result.RecordType == null)
        {
            Logger.LogWarning($"Failed to look up recordType id {result.RecordTypeId} referenced by '{result.RecordName}'");
            Logger.LogError($"Record recordType ID not found in database. Make sure database has been fully synchronized.");
            return Array.Empty<RecordDataColumnHeader>();
        }

        headers = new (result.RecordType, Storage);
        await headers.LoadDefaultHeaders();
        // If two calls race for the same type, TryAdd keeps the entry added first.
        _formHeaders.TryAdd(result.RecordTypeId, headers);

        return headers;
    }

    /// <summary>
    /// An async void event handler. When the host still has a message, the prefetch runs through
    /// e.HandleAsync; otherwise the search is cancelled, and an ObjectDisposedException from an
    /// already disposed cancellation source is only logged.
    /// </summary>
    private async void OnPreviewSearchComplete(object? sender, PreviewSearchCompletedEventArgs e)
    {
        if (Host?.Message != null)
        {
            await e.HandleAsync(Prefetch);

            async Task Prefetch()
            {
                await PrefetchFeedData(e);
            }
        }
        else
        {
            try
            {
                // If this was too slow and somehow we removed Host, we should cancel this
                e.CancellationToken.Cancel();
                Logger.LogWarning($"WorkspaceHostViewModel was cleaned up when search completed");
            }
            catch (ObjectDisposedException)
            {
                Logger.LogDebug($"Already disposed");
            }
        }
    }

    private async Task PrefetchFeedData(PreviewSearchCompletedEventArgs args)
    {
        if (args.SearchResults?.Count > 0)
        {
            // Holding FetchingItems makes FetchMoreScrollItems ignore scroll requests while the
            // prefetch runs.
            FetchingItems = true;
            try
            {
                Logger.LogDebug($"Pre-loading feed data results");

                // Example: with a threshold of 5 and 30 results the limit is min(10, 30) = 10;
                // with 4 results it is 4.
                var preLoadLimit = Math.Min(FetchMoreItemsThreshold * 2, args.SearchResults.Count);
                var i = 0;
                for (; i < preLoadLimit; i++)
                {
                    var result = args.SearchResults[i];

                    // Rows that are already loaded are skipped but still counted by i, so the log
                    // reports the results inspected.
                    if (result.RowData?.IsRowLoaded == true) continue;

                    var createResult = await CreateFeedDataViewModel(result);
                    await createResult.Load(true).ConfigureAwait(false);
                }

                Logger.LogDebug($"Pre-loaded {i} feed data results");
            }
            finally
            {
                FetchingItems = false;
            }
        }
    }

    protected async Task<RecordListItemViewModel> CreateFeedDataViewModel(RecordViewModel searchResult)
    {
        // Headers are fetched before the cache lookup, so the header cache is filled even when an
        // existing item is reused.
        var formHeaders = await GetFormHeaders(searchResult).ConfigureAwait(false);

        var existing = FeedViewModelCache.Items.FirstOrDefault(x => x.RecordKey.RecordId == searchResult.Key.RecordId);
        // Matching on record id keeps one view model per record across searches; the reused item
        // takes the new result.
        if (existing != null)
        {
            existing.Update(searchResult);
            return existing;
        }

        // New items take their name display type from the current workspace type and sort option.
        var model = new RecordListItemViewModel(searchResult, Origin?.Record, SearchViewModel, formHeaders) {
            DisplayType = GetRecordNameDisplayType()
        };
        FeedViewModelCache.AddOrUpdate(model);
        return model;
    }

    private RecordListItemViewModel.DisplayNameType? GetRecordNameDisplayType()
    {
        // Origin workspaces use the record type name when sorting is unavailable and an origin
        // exists; otherwise Origin and Find use the record name for the Default sort and the
        // record type name for any other sort, and every other workspace type uses the record
        // name.
        var displayType = Type switch
        {
            WorkspaceType.Origin => !SearchViewModel.CanSort && Origin is not null
                ? RecordListItemViewModel.DisplayNameType.RecordTypeName
                : SearchViewModel.SelectedSortOption == SortOption.Default
                    ? RecordListItemViewModel.DisplayNameType.RecordName
                    : RecordListItemViewModel.DisplayNameType.RecordTypeName,

            WorkspaceType.Find
                => SearchViewModel.SelectedSortOption == SortOption.Default
                    ? RecordListItemViewModel.DisplayNameType.RecordName
                    : RecordListItemViewModel.DisplayNameType.RecordTypeName,

            _ => RecordListItemViewModel.DisplayNameType.RecordName,
        };
        return displayType;
    }

    /// <summary>
    /// Read-only view over a private ObservableCollection that mirrors the synced feed only up to
    /// its first item that is not loaded, so the view never shows unloaded rows.
    /// </summary>
    protected class ObservableScrollFeedCollection : ReadOnlyObservableCollection<RecordListItemViewModel>
    {
        private readonly ReadOnlyObservableCollection<RecordListItemViewModel> _syncList;
        private readonly ILogger? _logger;
        private readonly ObservableCollection<RecordListItemViewModel> _internalCollection;
        private readonly bool _runningOnAndroid;

        public ObservableScrollFeedCollection(ReadOnlyObservableCollection<RecordListItemViewModel> syncList,
            ILogger? logger, bool runningOnAndroid) :
            base(new ObservableCollection<RecordListItemViewModel>())
        {
            _syncList = syncList;
            _logger = logger;
            // The base class exposes the collection passed to its constructor through Items, so
            // the cast recovers it for writing.
            _internalCollection = (ObservableCollection<RecordListItemViewModel>)Items;
            _runningOnAndroid = runningOnAndroid;

            ((INotifyCollectionChanged)_syncList).CollectionChanged += OnFeedItemsCollectionChanged;

            // Non-blocking
            FullSync();
        }

        private void OnFeedItemsCollectionChanged(object? _, NotifyCollectionChangedEventArgs e)
        {
            _logger?.LogDebug(
                $"FEED CHANGE {e.Action} {e.NewStartingIndex} {e.OldStartingIndex} {e.NewItems?.OfType<RecordListItemViewModel>().FirstOrDefault()?.DisplayName} Source: {_syncList.Count} Scroll: {_internalCollection.Count}");

            FullSync();
        }

        /// <summary>
        /// An async void method: when the delay flag is set it yields first, so the constructor and
        /// the change handler return before the sync runs.
        /// </summary>
        private async void FullSync()
        {
            // Delay a little if android
            if (_runningOnAndroid) await Task.Delay(1);

            var currentIndex = 0;
            // An empty source clears the scroll list directly.
            if (_syncList.Count == 0) _internalCollection.Clear();
            // Example: with source [A, B, C] where C is not loaded and scroll list [A, X, C, D], A
            // is kept, X is replaced by B, the loop stops at C, and the trailing C and D are
            // removed, leaving [A, B].
            foreach (var syncItem in _syncList)
            {
                // if this isn't loaded, just break. lets load before syncing more
                if (syncItem.IsLoaded is false) break;

                // Append item
                if (_internalCollection.Count == currentIndex)
                {
                    _internalCollection.Add(syncItem);
                }
                // Replace if different
                else if (_internalCollection[currentIndex] != syncItem)
                {
                    _logger?.LogDebug(
                        $"Replacing {_internalCollection[currentIndex].DisplayName} with {syncItem.DisplayName}");
                    _internalCollection[currentIndex] = syncItem;
                }

                currentIndex++;
            }

            // Remove differences from end
            while (currentIndex < _internalCollection.Count)
                _internalCollection.RemoveAt(currentIndex);
        }

        /// <summary>
        /// Load the next batch of feed items and sync them into the scroll list
        /// </summary>
        public async Task LoadMoreItems()
        {
            var loaded = await LoadItems();
            // A sync runs only when at least one item was newly loaded.
            if (loaded > 0)
            {
                _logger?.LogDebug($"Fetched {loaded} additional items");
                FullSync();

                _logger?.LogDebug($"Finished loading additional scroll items. Total {_internalCollection.Count}");
            }
        }

        /// <summary>
        /// Loads items that are not yet loaded, in source order, from a snapshot, and stops after
        /// DefaultFetchMoreItemsThreshold loads. Because FullSync stops at the first unloaded item,
        /// loading in order extends the visible run.
        /// </summary>
        private async Task<int> LoadItems()
        {
            var fetched = 0;

            var feedItems = _syncList.ToArray();
            for (var i = 0; i < feedItems.Length; i++)
            {
                var viewModel = feedItems[i];
                if (viewModel.IsLoaded) continue;

                if (fetched == 0) _logger?.LogDebug($"Loading additional scroll items");

                await viewModel.Load(true).ConfigureAwait(false);
                fetched++;

                // break if we've fetched the max we'll need to display
                if (fetched >= DefaultFetchMoreItemsThreshold)
                    break;
            }

            return fetched;
        }
    }
}
