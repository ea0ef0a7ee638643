using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using ChangeType = Galsanex.Storage.ChangeType;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Event;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Messaging;
namespace Galsanex.ViewModel
{
	public partial class SearchViewModel : ViewModelBase, ISearchViewModel, IMultiSelectableSearchResults, ISortOptionHost
	{
		private readonly CompositeDisposable _cacheDisposables = [];
		/// <summary>
		/// Gets or sets the amount of time to wait between storage data changed events and searching.
		/// </summary>
		public static TimeSpan DataChangedThrottleTime { get; set; } = TimeSpan.FromMilliseconds(500);
		public int SearchDelayTime { get; set; } = 500;
		private bool _canResultsBeSelected;
		private ColumnSelectorMessage _columnSelectorMessage;
		private List<MenuItem<char>> _defaultJumpToItems;
		private FilterOptionsMessage _filterOptionsMessage;
		private AsyncRelayCommand _generateReportCommand;
		private bool _isSearchAlwaysVisible;

		[ObservableProperty]
		[ReactiveProperty]
		private bool _isSearching;
		private IList<MenuItem<char>> _jumpToItems;

		private (string SearchString, DateTime Timestamp) _lastRequestedSearch;
		private DateTime _lastExecutedSearchStorageTimestamp;

		[ObservableProperty]
		private long? _recordCount;
		[ObservableProperty]
		private long? _searchResultCount;
		private RecordCountAccuracy _recordCountAccuracy;
		private string _recordCountText;

		private bool _searchLimitHit;
		private readonly SourceList<RecordViewModel> _searchResultsSource = new();
		private ReadOnlyObservableCollection<RecordViewModel> _searchResults;
		private CancellationTokenSource _searchToken;
		private Task _searchTask;
		private readonly SemaphoreSlim _searchSemaphore = new(1, 1);
		private RecordViewModel _selected;
		private RecordDataColumnHeader[] _selectedColumns;
		private bool _canShowSearchBox = true;
		private bool _canSort = true;
		private MenuItem<char> _selectedJumpTo;
		private bool _showColumnSelector;
		private AsyncRelayCommand _showColumnSelectorCommand;
		private ICommand _showFilterOptionsCommand;
		private AsyncRelayCommand _showSortOptionsCommand;
		private RelayCommand _toggleSearchBoxCommand;

		private readonly CancellationTokenSource _throttleTokenSource;

		/// <summary>
		/// Counts invalidations that were deferred while a transaction was pending.
		/// A search that completes discharges the generation it observed before reading.
		/// An event may queue a search that turns out unnecessary, but it must
		/// never swallow the re-check owed once a transaction settles.
		/// </summary>
		private long _invalidationDebtGeneration;

		/// <summary>
		/// Generation whose debt has been paid. Equal to the debt generation when
		/// nothing is owed, and ahead of it once a search has run past that
		/// request. Updated with a compare-exchange loop so concurrent searches
		/// cannot lower it.
		/// </summary>
		private long _dischargedInvalidationGeneration;

		/// <summary>
		/// The unfiltered search results. 
		/// </summary>
		protected internal IReadOnlyDictionary<Record, RecordViewModel> MasterResults
		{
			get => _masterResults;
			private set
			{
				var originalValue = _masterResults;
				if (Equals(value, _masterResults))
				{
					return;
				}

				var sw = Stopwatch.StartNew();
				if (originalValue is not null)
				{
					foreach (var item in originalValue)
					{
						if (value is null || !value.Contains(item))
						{
							item.Value.UnsubscribeFromUpdates();
						}
					}
				}

				_masterResults = value;
				if (value is not null)
				{
					foreach (var item in value)
					{
						if (originalValue is null || !originalValue.Contains(item))
						{
							item.Value.SubscribeToUpdates();
						}
					}
				}
				Logger.LogDebug($"Updated master search results from [{originalValue?.Count}] to [{value?.Count}] {sw.ElapsedMilliseconds} ms");
			}
		}

		private IReadOnlyDictionary<Record, RecordViewModel> _masterResults;
		private IMapLayerService _mapLayerService;

		public ColumnSelectorViewModel ColumnsSelector { get; }
		public RecordMultiSelectViewModel SelectionViewModel { get; }

		public MenuItem<char> SelectedJumpTo
		{
			get => _selectedJumpTo;
			set
			{
				var wasSelected = _selectedJumpTo;
				if (SetProperty(ref _selectedJumpTo, value))
				{
					if (wasSelected is not null)
					{
						wasSelected.IsSelected = false;
					}
					RunSearchAsync().SafeFireAndForget(Logger);
				}
				else if (value is not null && !value.IsSelected)
				{
					_selectedJumpTo = null;
					RunSearchAsync().SafeFireAndForget(Logger);
				}
			}
		}

		public ISearchViewModelParent Parent { get; private set; }
		public IApplication App { get; }
		public IProjectStorage Storage { get; }

		public RecordViewModel Selected
		{
			get => _selected;
			set => UpdateSelected(value).SafeFireAndForget(Logger);
		}

		/// <summary>
		/// Gets or sets whether Jump To menu options should be available.
		/// </summary>
		public bool ShowJumpToItems
		{
			get
			{
				if (_showJumpToOverride.HasValue)
				{
					return _showJumpToOverride.Value;
				}

				return SelectedSortOption == SortOption.Default && _showJumpToOverride != false;
			}
			set => SetProperty(ref _showJumpToOverride, value);
		}

		public IList<MenuItem<char>> JumpToItems
		{
			get => _jumpToItems;
			set => SetProperty(ref _jumpToItems, value);
		}

		public SortOption SelectedSortOption => SortOptions.First(s => s.IsSelected).Key;

		public int? Limit { get; set; }
		public DateTime? RelativeDate { get; set; }
		private int LastSearchLimit => LastSearch?.Limit ?? 1000;

		public bool FetchTotalResultCountIfLimitHit { get; set; } = false;
		private bool? _showJumpToOverride = true;

		public long? TotalResultCount { get; private set; }

		public bool CanResultsBeSelected
		{
			get => _canResultsBeSelected;
			set
			{
				if (SetProperty(ref _canResultsBeSelected, value))
				{
					_defaultJumpToItems = null;
				}
			}
		}

		public bool CanShowColumnSelector { get; set; } = true;
		public RecordDataColumnHeader[] SelectedColumns
		{
			get => _selectedColumns;
			set
			{
				if (SetProperty(ref _selectedColumns, value))
				{
					OnPropertyChanged(nameof(HasSelectedColumns));
				}
			}
		}
		public IReadOnlyList<RecordDataColumnHeader> RecordTypeHeader => _searchResults?.FirstOrDefault()?.RowData?.Headers;

		public QuickFiltersViewModel QuickFiltersViewModel => FilterOptions.QuickFiltersViewModel;
		public RecordCountAccuracy RecordCountAccuracy
		{
			get => _recordCountAccuracy;
			protected set => SetProperty(ref _recordCountAccuracy, value);
		}

		public string RecordCountText
		{
			get => _recordCountText;
			set => SetProperty(ref _recordCountText, value);
		}

		public bool IsSearchAlwaysVisible
		{
			get => _isSearchAlwaysVisible;
			set
			{
				if (SetProperty(ref _isSearchAlwaysVisible, value))
				{
					OnPropertyChanged(nameof(IsSearchBoxVisible));
					if (value)
					{
						CanShowSearchBox = false;
					}
				}
			}
		}

		public ICommand ToggleSearchBoxCommand => _toggleSearchBoxCommand ??= new RelayCommand(ToggleSearchBox);

		public bool IsSearchBoxVisible
		{
			get => FilterOptions.IsSearchTextVisible || IsSearchAlwaysVisible;
			set => FilterOptions.IsSearchTextVisible = value;
		}

		public string SearchBoxText
		{
			get => FilterOptions.SearchText;
			set => FilterOptions.SearchText = value;
		}

		public FilterOptionsViewModel FilterOptions { get; }

		public bool CanShowSearchBox
		{
			get => _canShowSearchBox;
			set => SetProperty(ref _canShowSearchBox, value);
		}

		bool IMultiSelectableSearchResults.HasSelectedItems => SelectionViewModel.HasSelectedItems;
		IObservableList<RecordViewModel> IMultiSelectableSearchResults.SearchResultsCache => SearchResultsSource;
		public SourceList<RecordViewModel> SearchResultsSource { get; }

		public ReadOnlyObservableCollection<RecordViewModel> SearchResults => _searchResults;

		public void RemoveSearchResults(params RecordViewModel[] results)
		{
			_searchResultsSource.Edit(l =>
			{
				l.RemoveMany(results);
			});
		}

		/// <summary>
		/// Gets the record filter if there is one.
		/// </summary>
		public Record RecordFilter => FilterOptions.OriginRecordFilter;

		public Task<bool> InvalidateSearch(bool force = false)
		{
			return InvalidateSearch(SearchBoxText, force);
		}

		public RecordQuery LastSearch { get; private set; }

		public bool ShowFilterButton
		{
			get => _showFilterButton;
			set => SetProperty(ref _showFilterButton, value);
		}

		private bool _showFilterButton = true;
		public bool SearchLimitHit
		{
			get => _searchLimitHit;
			private set => SetProperty(ref _searchLimitHit, value);
		}

		public ICommand ShowSortOptionsCommand => _showSortOptionsCommand ??= new AsyncRelayCommand(ShowSortOptions);
		public ICommand ShowFilterOptionsCommand
		{
			get => _showFilterOptionsCommand ??= new AsyncRelayCommand(ShowFilterOptions);
			set => _showFilterOptionsCommand = value;
		}
		public ICommand ShowColumnSelectorCommand => _showColumnSelectorCommand ??= new AsyncRelayCommand(ShowColumnSelectorDialog);

		public bool CanSort
		{
			get => _canSort;
			set => SetProperty(ref _canSort, value);
		}
		public bool ShowColumnSelector
		{
			get => _showColumnSelector && CanShowColumnSelector;
			set => SetProperty(ref _showColumnSelector, value);
		}
		public bool HasSelectedColumns => SelectedColumns is not null && SelectedColumns.Length > 0;

		public event EventHandler<PreviewSearchCompletedEventArgs> PreviewSearchComplete;
		public event EventHandler<AfterSearchCompleteEventArgs> SearchComplete;
		public event EventHandler<PreviewGenerateReportArgs> PreviewGenerateReport;
		public ICommand GenerateReportCommand => _generateReportCommand ??= new AsyncRelayCommand(StartGenerateReport);
		public IReadOnlyList<SortOptionItem> SortOptions { get; }

		public SearchViewModel(
			ISearchViewModelParent parent,
			IApplication app,
			IProjectStorage storage,
			ILogger logger,
			ISharedFilterOptions filterOptionProvider = null,
			IMapLayerService mapLayerService = null) : base(logger)
		{
			Parent = parent;
			App = app;
			Storage = storage;
			_mapLayerService = mapLayerService;
			SortOptions =
			[
				new SortOptionItem(SelectSort, SortOption.Default) { IsSelected = true },
				new SortOptionItem(SelectSort, SortOption.Updated),
				new SortOptionItem(SelectSort, SortOption.Created),
				new SortOptionItem(SelectSort, SortOption.RecordDate),
				// The date-range order of the calendar and history tabs; they choose it, the sort menu does not list it.
				new SortOptionItem(SelectSort, SortOption.CustomDateRange) { IsVisible = false }
			];
			foreach (var sortOption in SortOptions)
			{
				sortOption.PropertyChanged += OnSortOptionPropertyChanged;
			}
			SetDefaultJumpToItems();
			Disposable.Create(() =>
			{
				_searchResultsSource.Clear();
			}).DisposeWith(_cacheDisposables);
			_searchResultsSource.DisposeWith(_cacheDisposables);
			SearchResultsSource = _searchResultsSource.DisposeWith(this);
			SetupSearchResultsCache();
			SelectionViewModel = new RecordMultiSelectViewModel(this, Storage, Logger);

			FilterOptions = filterOptionProvider is not null ? filterOptionProvider.SharedFilterOptions : new FilterOptionsViewModel(Storage, App, Logger);
			FilterOptions.AppliedFiltersChanged += OnAppliedFiltersChanged;
			FilterOptions.PropertyChanged += OnFilterOptionsPropertyChanged;
			_searchSemaphore.DisposeWith(_cacheDisposables);

			var queryObservable = FilterOptions.WhenAnyPropertyChanged(nameof(FilterOptionsViewModel.SearchText))
								   .Throttle(TimeSpan.FromMilliseconds(400))
								   .Select(_ => FilterOptions.SearchText) //Search with the latest search text
								   .DistinctUntilChanged();

			var searchVisibleObservable = this.WhenAnyPropertyChanged(nameof(IsSearchBoxVisible))
									   .Select(_ => IsSearchBoxVisible)
									   .DistinctUntilChanged();

			var optionChangedObservable =
				queryObservable.CombineLatest(searchVisibleObservable,
							   (searchText, isSearchVisible) => (isSearchVisible, searchText, HasActiveSearch: !string.IsNullOrEmpty(LastSearch?.SearchString)))
					   .DistinctUntilChanged()
					   .SelectMany(ExecuteDebouncedSearchIfNecessary);

			optionChangedObservable.Subscribe().DisposeWith(_cacheDisposables);

			QuickFiltersViewModel.ApplyFilter += OnApplyFilter;
			QuickFiltersViewModel.GetCurrentFilter = GetQuickFilter;
			ColumnsSelector = new ColumnSelectorViewModel(Storage, Logger) { Host = this };
			Storage.DataChanged += OnStorageDataChanged;
			WeakReferenceMessenger.Default.RegisterSafe<BulkOperationCompletedMessage>(this, WhenBulkOperationCompletes);
			Disposable.Create(() => WeakReferenceMessenger.Default.UnregisterAll(this)).DisposeWith(this);

			if (DataChangedThrottleTime.TotalMilliseconds > 0)
			{
				_throttleTokenSource = new CancellationTokenSource();
				Observable.FromEventPattern(h => ThrottledInvalidationRequested += h, h => ThrottledInvalidationRequested -= h)
					   .Throttle(DataChangedThrottleTime)
					   .ForEachAsync(_ => OnThrottleInvalidationRequest(_throttleTokenSource), _throttleTokenSource.Token);
			}
		}

		private async void WhenBulkOperationCompletes(object recipient, BulkOperationCompletedMessage message)
		{
			Logger.LogDebug("Forcing search invalidation after bulk operation completed");
			await message.HandleAsync(async () =>
			{
				await InvalidateSearch(true);
			});
		}

		private void OnStorageDataChanged(object sender, DataObjectChangedEventArgs e)
		{
			if (_lastRequestedSearch.Timestamp == default)
			{
				return;
			}

			bool handledDeletion = false;
			if (e.ChangeType == ChangeType.Delete)
			{
				handledDeletion = OnStorageDataDeleted(e);
			}
			else if (e.ChangedTypesInclude<Record>())
			{
				var recordTypeFilters = FilterOptions.GetRecordTypeFilters();
				bool affectsSearch = recordTypeFilters is null || recordTypeFilters.Length == 0;
				if (recordTypeFilters is not null && !affectsSearch)
				{
					affectsSearch = recordTypeFilters
						.Select(f => f.Id)
						.Intersect(e.DataObjects.OfType<Record>().Select(fd => fd.RecordTypeId))
						.Any();
				}

				if (affectsSearch)
				{
					if (e.ChangeType == ChangeType.Insert)
					{
						Logger.LogDebug("Requesting search invalidation after record inserted");
						RaiseThrottledInvalidationRequest();
					}
					else if (e.ChangeType == ChangeType.Update)
					{
						if (LastSearch?.TraitFilters?.Length > 0)
						{
							if (Storage.SyncingPaused)
							{
								Logger.LogDebug("Assuming record update is during edit screen, so search won't be automatically invalidated");
							}
							else
							{
								Logger.LogDebug("Requesting search invalidation after record updated");
								RaiseThrottledInvalidationRequest();
							}
						}
					}
				}
			}
			else if (RecordFilter is not null && e.ChangedTypesInclude<LinkTraitData>())
			{
				foreach (var link in e.DataObjects.OfType<LinkTraitData>())
				{
					if (link.TargetRecordId == RecordFilter.Id)
					{
						Logger.LogDebug("Requesting search invalidation after related record change");
						RaiseThrottledInvalidationRequest();
						break;
					}
				}
			}

			if (!handledDeletion && IsInvalidationDeferred())
			{
				Logger.LogDebug($"Running search invalidation that was deferred while a transaction was pending {GetHashCode()}");
				e.AddHandlingTask(async () =>
				{
					await InvalidateSearch(true);
				});
			}
		}

		protected internal virtual void RaiseThrottledInvalidationRequest()
		{
			if (Storage.HasPendingTransaction())
			{
				Logger.LogDebug($"Deferring throttle search invalidation because bulk operation is in progress {GetHashCode()}");
				RecordDeferredInvalidation();
				return;
			}

			if (DataChangedThrottleTime.TotalMilliseconds > 0)
			{
				ThrottledInvalidationRequested?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				Logger.LogWarning("No throttle invalidation");
				InvalidateSearch(true).SafeFireAndForget(Logger);
			}
		}

		private void OnThrottleInvalidationRequest(CancellationTokenSource cancellationTokenSource)
		{
			if (cancellationTokenSource.IsCancellationRequested)
			{
				Logger.LogDebug("Throttled search has been cancelled.");
				return;
			}

			Logger.LogDebug("Executing search after throttled invalidation request");
			try
			{
				Task.Run(() => InvalidateSearch(true), cancellationTokenSource.Token).SafeFireAndForget(Logger);
			}
			catch (ObjectDisposedException)
			{
				// The view model has been disposed.
			}
		}

		private async Task<Unit> ExecuteDebouncedSearchIfNecessary((bool isSearchVisible, string searchText, bool HasActiveSearch) searchOption, int i, CancellationToken cancellationToken)
		{
			if (searchOption.isSearchVisible)
			{
				Logger.LogDebug($"Executing debounced search for {searchOption.searchText}");
				await Task.Run(() => InvalidateSearch(searchOption.searchText, !string.IsNullOrWhiteSpace(searchOption.searchText)), cancellationToken).ConfigureAwait(false);
			}
			else if (searchOption.HasActiveSearch)
			{
				Logger.LogInformation($"Clearing search text '{searchOption.searchText}'");
				await Task.Run(() => InvalidateSearch(null, false), cancellationToken).ConfigureAwait(false);
			}
			return Unit.Default;
		}

		private bool IsInvalidationDeferred()
		{
			return Interlocked.Read(ref _invalidationDebtGeneration) > Interlocked.Read(ref _dischargedInvalidationGeneration)
				    && !Storage.HasPendingTransaction();
		}

		/// <summary>Notes that a searchable event arrived while a write transaction may have been open.</summary>
		private void RecordDeferredInvalidation()
		{
			Interlocked.Increment(ref _invalidationDebtGeneration);
			CancellationTokenSource token = _searchToken;
			if (token is null)
			{
				return;
			}

			try { token.Cancel(); }
			catch (ObjectDisposedException) { /* superseded by another search */ }
		}

		private void DischargeInvalidationDebt(long generationObservedBeforeRead)
		{
			long discharged;
			while ((discharged = Interlocked.Read(ref _dischargedInvalidationGeneration)) < generationObservedBeforeRead
				   && Interlocked.CompareExchange(ref _dischargedInvalidationGeneration, generationObservedBeforeRead, discharged) != discharged)
			{
				// Another search advanced it first. Try again against its value.
			}
		}

		/// <summary>
		/// Searches DataChanged throttling
		/// </summary>
		public event EventHandler ThrottledInvalidationRequested;

		private void OnFilterOptionsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(FilterOptions.SearchText))
			{
				OnPropertyChanged(nameof(SearchBoxText));
			}
			else if (e.PropertyName == nameof(FilterOptions.IsSearchTextVisible))
			{
				OnPropertyChanged(nameof(IsSearchBoxVisible));
			}
		}

		private async void OnAppliedFiltersChanged(object sender, AsyncEventArgs e)
		{
			if (SuppressSearch)
			{
				Logger.LogDebug("Filters changed but search is being suppressed");
				return;
			}

			if (IsSearching)
			{
				Logger.LogWarning("Search is already in progress when filters changed");
			}

			Logger.LogDebug("Invaliding search after filters changed");
			await e.HandleAsync(async () =>
					{
						await RunSearchAsync();
					}).ConfigureAwait(false);
		}

		protected internal bool SuppressSearch { get; set; }

		private void SetupSearchResultsCache()
		{
			var sortObs = GetSortingComparisonObservable<RecordViewModel>((result, option, _) => option switch
			{
				SortOption.Updated => result.LocalUpdated,
				SortOption.Created => result.LocalCreated,
				SortOption.RecordDate or SortOption.CustomDateRange => result.RecordDate,
				_ => (IComparable)result.RecordName ?? result.FormName
			});
			_searchResultsSource
				.Connect()
				.Sort(sortObs)
				.ObserveOnUI(App)
				.Bind(out _searchResults)
				.Subscribe()
				.DisposeWith(_cacheDisposables);
		}

		private void OnSortOptionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(SortOptionItem.IsSelected))
			{
				OnPropertyChanged(nameof(SelectedSortOption));
			}
		}

		private bool OnStorageDataDeleted(DataObjectChangedEventArgs e)
		{
			if (e.ChangedTypesInclude<Record>())
			{
				var searchResultRecords = e.DataObjects
					.OfType<Record>()
					.Select(fd => _searchResultsSource.Items.FirstOrDefault(m => m.RecordId == fd.Id))
					.OfType<RecordViewModel>()
					.ToList();
				if (searchResultRecords.Count > 0)
				{
					Logger.LogDebug($"Removing {searchResultRecords.Count} deleted search result(s) and adjusting counts");
					RemoveSearchResults(searchResultRecords.ToArray());
					ApplyDeletedResultsToCounts(searchResultRecords.Count);
					Logger.LogDebug("Invalidating search after record deletion");
					e.AddHandlingTask(async () =>
					{
						if (Storage.PendingTransactions > 0)
						{
							Logger.LogDebug($"Deferring throttle search invalidation because bulk operation is in progress {GetHashCode()}");
							RecordDeferredInvalidation();
						}
						else
						{
							await InvalidateSearch(true);
						}
					});
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Applies a removal of already-loaded records to the result counts, so the
		/// total shown stays close to what a fresh search would return without
		/// running another expensive query.
		/// </summary>
		/// <param name="removedCount">How many loaded results were removed.</param>
		private void ApplyDeletedResultsToCounts(int removedCount)
		{
			if (removedCount <= 0)
			{
				return;
			}

			// When the limit was hit, the total is already a lower bound, so it stays one.
			if (SearchLimitHit)
			{
				RecordCountAccuracy = RecordCountAccuracy.AtLeast;
			}

			SearchResultCount = Math.Max(0, (SearchResultCount ?? removedCount) - removedCount);
			RecordCount = Math.Max(0, (RecordCount ?? removedCount) - removedCount);

			RecordCountText = RecordCount switch
			{
				0 => StringResources.Search_NoRecordsCount,
				1 when !SearchLimitHit => string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.RecordMultiSelect_RecordText, 1),
				_ when SearchLimitHit => string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.Search_RecordCountVisibleFormat, RecordCount, SearchResultCount),
				_ => string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.RecordMultiSelect_RecordsText, RecordCount)
			};
		}

		public async Task UpdateSelected(RecordViewModel record)
		{
			SetProperty(ref _selected, record, nameof(Selected));
			bool handled = Parent is not null;
			if (handled)
			{
				handled = await Parent.OnSearchResultSelected(record).ConfigureAwait(false);
			}

			if (handled)
			{
				_selected = null;
				OnPropertyChanged(nameof(Selected));
			}
		}

		public void OverrideSearchResults(IReadOnlyList<RecordViewModel> results)
		{
			_searchResultsSource.EditDiff(results);
		}

		public Task RunSearchAsync(bool force = false)
		{
			if (SuppressSearch)
			{
				Logger.LogInformation("Search will not be executed because it's being suppressed");
				return Task.CompletedTask;
			}

			if (IsSearching && !force)
			{
				Logger.LogDebug("Search is already in progress.");
				return Task.CompletedTask;
			}

			Logger.LogDebug("Running async search");
			var text = SearchBoxText;
			var searchTask = Task.Run(async () => {
				await InvalidateSearch(text, force);
			});
			_searchTask = searchTask;
			return searchTask;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				SelectionViewModel.Dispose();
				FilterOptions.Dispose();
				ColumnsSelector.Dispose();
				QuickFiltersViewModel.ApplyFilter -= OnApplyFilter;
				QuickFiltersViewModel.Dispose();
				_searchResultsSource.Dispose();
				Storage.DataChanged -= OnStorageDataChanged;
				_throttleTokenSource?.Dispose();
				_cacheDisposables.Dispose();
				_searchResults = null;
				_masterResults = null;
				Parent = null;
			}
		}

		/// <summary>
		/// Toggles the <see cref="SearchViewModel.IsSearchBoxVisible"/> property.
		/// </summary>
		private void ToggleSearchBox()
		{
			IsSearchBoxVisible = !IsSearchBoxVisible;
		}

		private async void OnApplyFilter(object sender, ApplyFilterEventArgs e)
		{
			await e.HandleAsync(async () =>
			{
				await Task.Run(async () =>
				{
					await LoadFilter(e.Filter);
					Logger.LogDebug("Invalidating search after applying filter");
					await InvalidateSearch(false);
				});
			});
		}

		private void SetDefaultJumpToItems()
		{
			if (_defaultJumpToItems is null)
			{
				_defaultJumpToItems =
				[
					new MenuItem<char>(OnJumpToSelected, '#', "#")
				];

				for (char c = 'A'; c <= 'Z'; c++)
				{
					_defaultJumpToItems.Add(new MenuItem<char>(OnJumpToSelected, c, c.ToString()));
				}
			}
			JumpToItems = _defaultJumpToItems;
		}

		public void SetShowJumpToOverride(bool? showJumpTo)
		{
			_showJumpToOverride = showJumpTo;
			OnPropertyChanged(nameof(ShowJumpToItems));
		}

		/// <summary>
		/// Selects the sort option
		/// </summary>
		/// <param name="option">The option</param>
		public async Task SelectSortOption(SortOption option)
		{
			var item = SortOptions.First(s => s.Key == option);
			if (item?.IsSelected != false)
			{
				return;
			}
			await item.SelectCommand.ExecuteAsync();
		}

		public Task SelectSortOption(SortOption option, bool descending, bool invalidateSearch = true)
		{
			var item = SortOptions.First(s => s.Key == option);
			return SelectSort(item, invalidateSearch, descending);
		}

		private void OnJumpToSelected(MenuItem<char> obj)
		{
			SelectedJumpTo = obj;
		}

		private Task SelectSort(MenuItem item)
		{
			return SelectSort(item, true);
		}

		private async Task SelectSort(MenuItem item, bool invalidateSearch, bool? descending = null)
		{
			foreach (var sortOption in SortOptions)
			{
				sortOption.IsSelected = sortOption == item;
				if (descending.HasValue)
				{
					sortOption.IsToggled = descending.Value;
				}
			}
			if (invalidateSearch)
			{
				await RunSearchAsync().ConfigureAwait(false);
			}
			OnPropertyChanged(nameof(ShowJumpToItems));
			OnPropertyChanged(nameof(SelectedSortOption));
		}

		protected async Task<bool> InvalidateSearch(string value, bool force = false)
		{
			if (SelectedJumpTo is not null)
			{
				if (value?.EndsWith(SelectedJumpTo.Text) != true)
				{
					var jumpFor = SelectedJumpTo.Text;
					if (value is null)
					{
						value = jumpFor;
					}
					else
					{
						value = $"{jumpFor} {value}";
					}
				}
			}

			var searchResult = await RunSearch(value, force).ConfigureAwait(false);
			if (Parent is SearchableMapViewModel && searchResult && _mapLayerService != null)
			{
				_mapLayerService.UpdateGlobalSearch(value);
			}
			Logger.LogDebug("Completed search invalidation");
			return searchResult;
		}

		public event EventHandler<PreviewSearchArgs> PreviewSearch;

		/// <summary>
		/// Executes the search with the specified term.
		/// </summary>
		/// <param name="value">The value.</param>
		private async Task<bool> RunSearch(string value, bool force)
		{
			if (SuppressSearch && !force)
			{
				Logger.LogInformation("Run search will not be executed because it's being suppressed");
				return false;
			}

			if (IsSearching && !force && value == LastSearch?.SearchString)
			{
				Logger.LogDebug("Search already in progress. Additional request ignored.");
				var runningSearch = _searchTask;
				if (runningSearch is null)
				{
					return false;
				}
				await runningSearch;
				return runningSearch.IsCompletedSuccessfully;
			}

			var timestamp = DateTime.Now;
			var query = await BuildQuery(value).ConfigureAwait(false);
			if (!force && query.Matches(LastSearch))
			{
				if (IsInvalidationDeferred())
				{
					Logger.LogDebug($"Not skipping the matching search because an invalidation is owed from a settled transaction {GetHashCode()}");
				}
				else
				{
					Logger.LogDebug($"Skipping search invalidation because it matches the last search {GetHashCode()}");
					return false;
				}
			}

			_lastRequestedSearch = (value, timestamp);
			long invalidationGenerationObserved = Interlocked.Read(ref _invalidationDebtGeneration);
			var sw = Stopwatch.StartNew();

			Logger.LogDebug($"Running search for '{value}' with timestamp {timestamp:hh:mm:ss.ffff} {GetHashCode()}");
			IsSearching = true;

			var cancelationTokenSource = _searchToken;
			if (cancelationTokenSource is not null)
			{
				Logger.LogInformation($"Cancelling current search '{LastSearch?.SearchString}' to search for '{value}' {timestamp:hh:mm:ss.ffff}");
				try
				{
					cancelationTokenSource.Cancel();
					Logger.LogDebug($"Cancel requested by {timestamp:hh:mm:ss.ffff}");
				}
				catch (ObjectDisposedException)
				{
					Logger.LogWarning("Previous search token was disposed without setting the searchtoken to null");
				}
			}

			IDisposable searchLock;
			try
			{
				searchLock = await _searchSemaphore.WaitAsyncAsDisposable().ConfigureAwait(false);
			}
			catch (ObjectDisposedException e)
			{
				Logger.LogWarning(e, "Search semaphore was already disposed. Viewmodel must have been cleaned up");
				return false;
			}
			// The lock is held until the search ends; a view model cleaned up meanwhile has disposed it.
			using var heldSearchLock = Disposable.Create(() =>
			{
				try
				{
					searchLock.Dispose();
				}
				catch (ObjectDisposedException)
				{
				}
			});

			if (_lastRequestedSearch.SearchString != value && timestamp < _lastRequestedSearch.Timestamp)
			{
				Logger.LogDebug($"'{value}' {timestamp:hh:mm:ss.ffff} did not match the pending search '{_lastRequestedSearch.Timestamp:hh:mm:ss.ffff}'");
				return false;
			}

			//Fire event regardless which function calls this
			var previewArgs = new PreviewSearchArgs(query);
			RaisePreviewSearch(previewArgs);
			if (previewArgs.HandlingTask != null)
			{
				await previewArgs.HandlingTask;
			}
			query = previewArgs.Query;
			if (previewArgs.Handled)
			{
				Logger.LogInformation("Search was handled externally");
				IsSearching = false;
				previewArgs.RaiseCompleted(true);
				return false;
			}
			if (!force && query.Matches(LastSearch) && !IsInvalidationDeferred() && _lastExecutedSearchStorageTimestamp == Storage.LastLocalChange)
			{
				Logger.LogDebug("2. Search was already ran previously.");
				IsSearching = false;
				previewArgs.RaiseCompleted(true);
				return false;
			}

			var searchTokenSource = new CancellationTokenSource();
			var progressMessage = await ProgressMessage.ShowAsync().ConfigureAwait(false);
			Task<IReadOnlyList<Record>> task;
			try
			{
				_searchToken?.Dispose();
				_searchToken = searchTokenSource;
				if (query.QueryMetaData is null)
				{
					query = query with { QueryMetaData = new() };
				}
				_searchTask = task = Storage.SearchRecords(query, searchTokenSource.Token);
#if __IOS__
				await Task.Delay(200, searchTokenSource.Token).ConfigureAwait(false);
#endif
				_lastExecutedSearchStorageTimestamp = Storage.LastLocalChange;
			}
			catch (OperationCanceledException)
			{
				Logger.LogInformation($"Cancelled search '{value}'  {timestamp:hh:mm:ss.ffff}");
				task = Task.FromCanceled<IReadOnlyList<Record>>(searchTokenSource.Token);
			}
			catch (Exception e)
			{
				_searchTask = null;
				Logger.LogError(e, e.Message);
				await UserNotification.ShowError(e.Message, StringResources.Search_FailedToSearch);
				IsSearching = false;
				await progressMessage.Hide();
				previewArgs.RaiseCompleted(true);
				return false;
			}

			try
			{
				try
				{
					if (task.IsCanceled)
					{
						Logger.LogWarning($"Search task {timestamp:hh:mm:ss.ffff} was canceled");
					}
					else
					{
						var results = (await task.ConfigureAwait(false))
							.Select((r, i) =>
							{
								//Use previous record view model instance if available
								var rvm = MasterResults?.TryGetValue(r, out var existing) == true
									? existing
									: new RecordViewModel(r, Storage);
								rvm.SearchQuery = query;
								rvm.RelatedParentId = RecordFilter?.Id;
								rvm.SortInfo = (query.SortOption, i);
								return rvm;
							})
							.ToArray();

						Logger.LogDebug($"Completed search for '{value}' {timestamp:hh:mm:ss.ffff} with {results.Length} results after {sw.ElapsedMilliseconds} ms {GetHashCode()}");

						if (!searchTokenSource.IsCancellationRequested)
						{
							if (Parent is null || await Parent.OnShouldUpdateMasterSearchResults(results, query, LastSearch))
							{
								LastSearch = query;
								DischargeInvalidationDebt(invalidationGenerationObserved);
								await UpdateMasterResults(results, query, searchTokenSource).ConfigureAwait(false);
							}
							else
							{
								Logger.LogWarning("Parent prevented master search result update");
								previewArgs.RaiseCompleted(true);
								return false;
							}
						}
					}

					if (_searchToken == searchTokenSource)
					{
						Logger.LogDebug("Cleaning up search objects");
						_searchToken?.Dispose();
						_searchToken = null;
						_searchTask = null;
					}
					else
					{
						Logger.LogWarning($"Another was in progress when '{value}' search completed");
					}

					if (searchTokenSource.IsCancellationRequested)
					{
						Logger.LogWarning($"Cancelled search '{value}' after {sw.ElapsedMilliseconds} ms");
					}
					previewArgs.RaiseCompleted(searchTokenSource.IsCancellationRequested);
					return true;
				}
				catch (OperationCanceledException)
				{
					Logger.LogInformation($"Aborting search '{value}' {timestamp:hh:mm:ss.ffff}");
				}
				catch (ObjectDisposedException)
				{
					Logger.LogWarning($"Cancelling search {timestamp:hh:mm:ss.ffff}");
				}
				catch (OrphanedRecordException orphanedRecordException)
				{
					var result = await BlockingUserNotification.ShowError(
						string.Format(StringResources.Search_OrphanedRecordMessage, orphanedRecordException.RecordName),
						StringResources.Search_OrphanedRecordTitle,
						NotificationAction.ForAction(async () =>
						{
							try
							{
								await Storage.DeleteOrphanedRecords(orphanedRecordException.RecordTypeId);
							}
							catch (Exception ex)
							{
								Logger.LogError(ex, "Failed to delete orphaned records");
								await ToastNotification.ShowError(StringResources.RecordMultiSelect_RecordCouldNotBeDeleted);
							}
						}, StringResources.Search_DeleteAllOrphanedRecords),
						NotificationAction.ForAction(
							() => Logger.LogWarning("User chose not to delete orphaned records."),
							StringResources.Search_KeepRecords));
					await result;
				}
				catch (NullReferenceException e)
				{
					Logger.LogWarning(
						e,
						"Failed to complete record search. This may be due to a record type being deleted.");
				}
				catch (Exception e)
				{
					if (e is SQLiteException sqle)
					{
						Logger.LogWarning($"Record query SQL failed [{sqle.SqliteErrorCode}]: {sqle.SqliteMessage}");
					}
					Logger.LogError(e, "Failed to complete record search");
					await ToastNotification.ShowError(string.IsNullOrEmpty(value)
											  ? StringResources.Search_RecordSearchFailed
											  : string.Format(StringResources.Search_FailedFormat, value));
				}
			}
			finally
			{
				if (searchTokenSource.IsCancellationRequested)
				{
					Logger.LogInformation($"Search for '{value}' {timestamp:hh:mm:ss.ffff} was cancelled after {sw.ElapsedMilliseconds} ms");
				}
				else
				{
					Logger.LogDebug($"Releasing search lock after {sw.ElapsedMilliseconds} ms {timestamp:hh:mm:ss.ffff}");
				}
				IsSearching = false;
				await progressMessage.Hide();
			}

			previewArgs.RaiseCompleted(searchTokenSource.IsCancellationRequested);
			return !searchTokenSource.IsCancellationRequested;
		}

		private async Task LoadFilter(QuickFilter filter)
		{
			Logger.LogDebug("Loading quick filter");
			if (FilterOptions.SelectableFilters is null)
			{
				await FilterOptions.LoadFilterOptions();
			}
			var query = filter.Query;
			await FilterOptions.LoadFilter(query);
			var sortOption = SortOptions.First(s => s.Key == filter.Query.SortOption);
			if (sortOption is not null)
			{
				if (!sortOption.IsSelected || sortOption.IsToggled != filter.Query.Descending)
				{
					await SelectSort(sortOption, false, filter.Query.Descending).ConfigureAwait(false);
				}
			}
			await ColumnsSelector.LoadColumns(filter.VisibleColumns);
		}

		/// <summary>
		/// Updates the main records that will be used to filter with. We don't want to hit the database
		/// for every search character input
		/// </summary>
		private async Task UpdateMasterResults(IReadOnlyList<RecordViewModel> results, RecordQuery query, CancellationTokenSource tokenSource)
		{
			var queryMeta = query.QueryMetaData;
			var limitHit = SearchLimitHit = queryMeta?.LimitHit ?? (results.Count == LastSearch?.Limit || (LastSearch?.Limit is null && results.Count == 1000));
			MasterResults = results.ToDictionary(k => k.Record);
			if (limitHit)
			{
				if (FetchTotalResultCountIfLimitHit)
				{
					Logger.LogDebug("Fetching total result count after hitting query limit");
					query = query with { QueryMetaData = new QueryMetaData { CountOnly = true } };
					await Storage.SearchRecords(query).ConfigureAwait(false);
					TotalResultCount = query.QueryMetaData.Count;
					if (queryMeta is not null && TotalResultCount > queryMeta.Count)
					{
						queryMeta.Count = TotalResultCount;
					}
				}
				else
				{
					TotalResultCount = null;
				}
			}
			else
			{
				TotalResultCount = results.Count;
			}

			var sw = Stopwatch.StartNew();
			var e = new PreviewSearchCompletedEventArgs(results, limitHit, tokenSource);
			if (PreviewSearchComplete is not null)
			{
				await PreviewSearchComplete.InvokeAsync(this, e).ConfigureAwait(false);
				Logger.LogDebug($"Notified preview search complete {sw.ElapsedMilliseconds} ms");
			}

			if (tokenSource.IsCancellationRequested)
			{
				Logger.LogDebug("Search cancellation requested");
				//Current search is not completed yet but new filters have been selected. Wait for next search to finish
				return;
			}
			await UpdateResultCount(e);
			ProcessSearchResults(results, tokenSource);
			Logger.LogDebug("Notifying search completed");
			var afterSearchComplete = new AfterSearchCompleteEventArgs(_searchResultsSource.Items.ToList(), limitHit);
			IsSearching = false;
			await RaiseSearchCompleted(afterSearchComplete).ConfigureAwait(false);
			Logger.LogDebug($"Finished updating search results {results.Count}");
			OnPropertyChanged(nameof(RecordTypeHeader));
		}

		private async Task UpdateResultCount(SearchCompleteEventArgs e)
		{
			if (e.SearchResults?.Count > 0)
			{
				if (e.SearchLimitHit)
				{
					if (TotalResultCount is not null)
					{
						SearchResultCount = e.SearchResults.Count;
						RecordCount = TotalResultCount;
						RecordCountText =
							string.Format(
								System.Globalization.CultureInfo.CurrentCulture,
								StringResources.Search_RecordCountVisibleFormat,
								RecordCount, SearchResultCount);
						RecordCountAccuracy = LastSearch?.QueryMetaData?.Count > e.SearchResults.Count
							? RecordCountAccuracy.AtLeast
							: RecordCountAccuracy.Exact;
					}
					else
					{
						if (LastSearch is not null)
						{
							var query = LastSearch;
							if (query.QueryMetaData?.Count is not null)
							{
								SearchResultCount = query.QueryMetaData.Count;
								RecordCountText =
									string.Format(
										System.Globalization.CultureInfo.CurrentCulture,
										StringResources.Search_RecordCountLimitFormat,
										query.QueryMetaData.Count);
								RecordCount = query.QueryMetaData.Count;
								RecordCountAccuracy = RecordCountAccuracy.AtLeast;
							}
							else
							{
								query = query with { QueryMetaData = new QueryMetaData { CountOnly = true } };
								await Storage.SearchRecords(query).ConfigureAwait(false);
								SearchResultCount = e.SearchResults.Count;
								RecordCount = e.SearchResults.Count;
								RecordCountText =
									string.Format(
										System.Globalization.CultureInfo.CurrentCulture,
										StringResources.Search_RecordCountVisibleFormat,
										query.QueryMetaData.Count, SearchResultCount);
								RecordCountAccuracy = RecordCountAccuracy.AtLeast;
							}
						}
					}
					Logger.LogWarning($"Search limit hit: {RecordCountText}");
				}
				else if (e.SearchResults.Count == 1)
				{
					SearchResultCount = e.SearchResults.Count;
					RecordCountText = string.Format(System.Globalization.CultureInfo.CurrentCulture, StringResources.RecordMultiSelect_RecordText, 1);
					RecordCount = 1;
					RecordCountAccuracy = RecordCountAccuracy.Exact;
				}
				else
				{
					SearchResultCount = e.SearchResults.Count;
					RecordCount = e.SearchResults.Count;
					RecordCountText =
					string.Format(
						System.Globalization.CultureInfo.CurrentCulture,
						StringResources.RecordMultiSelect_RecordsText,
						RecordCount);
					RecordCountAccuracy = RecordCountAccuracy.Exact;
				}
			}
			else
			{
				SearchResultCount = 0;
				RecordCountText = StringResources.Search_NoRecordsCount;
				RecordCount = 0;
				RecordCountAccuracy = RecordCountAccuracy.Exact;
			}
		}

		public async Task<RecordQuery> BuildQuery(DateTimeOffset? relativeDate = null)
		{
			return await BuildQuery(SearchBoxText, relativeDate);
		}

		public async Task<RecordQuery> BuildQuery(string value, DateTimeOffset? relativeDate = null)
		{
			var recordTypeFilters = await GetRecordTypeFilterOptions();
			ShowColumnSelector = recordTypeFilters.Length != 0;

			var sortOption = SortOptions.First(o => o.IsSelected);
			var query = new RecordQuery
			{
				RecordId = RecordFilter?.Id,
				Descending = sortOption.IsToggled,
				EndDate = FilterOptions.ShowDateRange && FilterOptions.EndDate >= (FilterOptions.StartDate ?? FilterOptions.MinDate) ? FilterOptions.EndDate : null,
				StartDate = FilterOptions.ShowDateRange ? FilterOptions.StartDate : null,
				RecordTypeFilters = recordTypeFilters.Select(f => f.Id).ToArray(),
				Limit = Limit,
				RelativeDate = relativeDate ?? RelativeDate,
				SearchString = value,
				SortOption = sortOption.Key,
				UserFilters = GetUserFilters().Select(u => u.Id).ToArray(),
				TraitFilters = GetTraitFilters(),
				SelectedRecordIds = FilterOptions.RecordSelectionFilterOption?.SelectedRecordIds,
				IncludeCompletedTasks = FilterOptions.HideCompletedFilter?.IsSelected == true ? false : null
			};
			if (SelectedJumpTo?.Text == value)
			{
				query = query with { RecordNameSearch = true };
			}
			RelativeDate = null;
			return query;
		}

		private TraitFilter[] GetTraitFilters()
		{
			return FilterOptions.GetTraitFilters() ?? [];
		}

		protected internal virtual async Task<RecordType[]> GetRecordTypeFilterOptions()
		{
			var recordTypeFilters = FilterOptions.GetRecordTypeFilters() ?? [];

			if (FilterOptions.AffixedFormFilters is not null)
			{
				var filters = new List<RecordType>();
				foreach (var form in FilterOptions.AffixedFormFilters)
				{
					RecordType descendent = null;
					foreach (var f in recordTypeFilters)
					{
						if (await Storage.IsDescendent(f, form.Id))
						{
							descendent = f;
							break;
						}
					}
					if (descendent is null)
					{
						filters.Add(form);
					}
					descendent = null;
				}
				filters.AddRange(recordTypeFilters);
				return filters.ToArray();
			}
			return recordTypeFilters;
		}

		protected virtual IProjectUser[] GetUserFilters()
		{
			return FilterOptions.GetUserFilters() ?? [];
		}

		protected void ProcessSearchResults(IReadOnlyList<RecordViewModel> results, CancellationTokenSource cancellationTokenSource)
		{
			bool showJumpToItemsInitially;
			if (SelectedJumpTo is not null)
			{
				showJumpToItemsInitially = false;
			}
			else if (LastSearchLimit == results.Count || !string.IsNullOrWhiteSpace(SearchBoxText))
			{
				SetDefaultJumpToItems();
				showJumpToItemsInitially = false;
			}
			else
			{
				showJumpToItemsInitially = true;
			}

			_searchResultsSource.Edit(l => l.EditDiff(results));

			if (!showJumpToItemsInitially && !CanResultsBeSelected)
			{
				return;
			}

			Dictionary<char, MenuItem<char>> jumpOptions = null;
			if (showJumpToItemsInitially && ShowJumpToItems)
			{
				jumpOptions = [];
			}
			_searchResultsSource.Edit(s =>
			{
				foreach (var result in s)
				{
					if (ShowJumpToItems && jumpOptions is not null)
					{
						char? jumpOption = result.RecordName?.ToUpper().FirstOrDefault();
						if (jumpOption is not null && !jumpOptions.ContainsKey(jumpOption.Value))
						{
							jumpOptions.Add(jumpOption.Value, new MenuItem<char>(OnJumpToSelected, jumpOption.Value, jumpOption.ToString()));
						}
					}
					result.CanBeSelected = CanResultsBeSelected;
				}
			});


			if (ShowJumpToItems && jumpOptions is not null)
			{
				var options = jumpOptions.Values.ToList();
				options.Sort((i1, i2) => i1.Key.CompareTo(i2.Key));
				JumpToItems = options;
			}
		}

		private Task StartGenerateReport()
		{
			return GenerateReport();
		}

		public async Task GenerateReport()
		{
			if (SelectionViewModel.HasSelectedItems)
			{
				await SelectionViewModel.ShowGenerateReports().ConfigureAwait(false);
			}
			else
			{
				var recordType = RecordFilter?.RecordType;
				if (FilterOptions.AffixedFormFilters?.Count == 1)
				{
					recordType = FilterOptions.AffixedFormFilters[0];
				}
				var path = ReportGenerationPath.CreateDefaultReport(recordType);

				List<RecordViewModel> records = null;
				if (RecordFilter?.RecordType is not null)
				{
					records = [RecordViewModel.Create(RecordFilter, Storage)];
					path.Filter = await GetQuickFilter().ConfigureAwait(false);
				}
				else if (recordType is not null)
				{
					path.Filter = await GetQuickFilter().ConfigureAwait(false);
				}
				else
				{
					path.Filter = await GetQuickFilter().ConfigureAwait(false);
					var query = path.Filter.Query;
					query = query with
					{
						Limit = 5000
					};
					path.Filter = new QuickFilter()
					{
						Query = query,
						VisibleColumns = path.Filter.VisibleColumns
					};
				}

				if (path.Filter.VisibleColumns is not null)
				{
					path.AllSearchRecordTypeTraits = false;
				}

				var template = new ReportTemplate()
				{
					ReportItemIds = records?.Select(f => f.RecordId).ToArray(),
					Path = path
				};
				var generateReport = new GenerateQuickReportMessage(template)
				{
					FixedReportItems = true
				};
				var args = new PreviewGenerateReportArgs(generateReport);
				RaisePreviewGenerateReport(args);
				if (args.HandlingTask != null)
				{
					await args.HandlingTask;
				}

				if (args.Handled)
				{
					Logger.LogDebug("Report was handled externally");
					return;
				}
				await args.Msg.Show().ConfigureAwait(false);
			}
		}

		private Task ShowColumnSelectorDialog()
		{
			_columnSelectorMessage ??= new ColumnSelectorMessage(this, ColumnsSelector);
			return _columnSelectorMessage.Show();
		}

		private Task ShowFilterOptions()
		{
			_filterOptionsMessage ??= new FilterOptionsMessage(this, FilterOptions);
			return _filterOptionsMessage.Show();
		}

		private Task ShowSortOptions()
		{
			var sortOptionsMessage = new SortOptionsMessage(this);
			return sortOptionsMessage.Show();
		}

		protected virtual void RaisePreviewSearch(PreviewSearchArgs e)
		{
			PreviewSearch?.Invoke(this, e);
		}

		protected virtual void RaisePreviewGenerateReport(PreviewGenerateReportArgs e)
		{
			PreviewGenerateReport?.Invoke(this, e);
		}

		/// <summary>
		/// Raises the <see cref="SearchComplete"/> event.
		/// </summary>
		/// <param name="e">The <see cref="AfterSearchCompleteEventArgs"/> instance containing the event data. This includes the search results.</param>
		protected virtual async Task RaiseSearchCompleted(AfterSearchCompleteEventArgs e)
		{
			await SearchComplete.InvokeAsync(this, e);
		}

		public void UpdateLastSearchMetaData(QueryMetaData metaData)
		{
			if (LastSearch != null)
			{
				LastSearch = LastSearch with
				{
					QueryMetaData = metaData
				};
			}
		}

		/// <summary>
		/// Gets a QuickFilter instance for this filter.
		/// </summary>
		/// <returns></returns>
		public async Task<QuickFilter> GetQuickFilter()
		{
			var query = await BuildQuery();
			var q = query with { };
			var recordTypeFilters = query.TraitFilters?.Where(t => !t.IsViewportFilter()).ToArray();
			q = q with { TraitFilters = recordTypeFilters };
			query = q;
			if (LastSearch?.ExcludeSubsections == true)
			{
				query = query with { ExcludeSubsections = true };
			}
			var visibleColumns = SelectedColumns?.Select(c => c.Header).ToArray();
			var filter = new QuickFilter()
			{
				Query = query,
				VisibleColumns = visibleColumns
			};
			return filter;
		}

		/// <summary>
		/// Creates the sorting comparison observable.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="selector">Takes a T and sort options as parameter and returns an IComparable</param>
		/// <returns></returns>
		public IObservable<IComparer<T>> GetSortingComparisonObservable<T>(Func<T, SortOption, SortDirection, IComparable> selector)
		{
			return this.WhenAnyPropertyChanged(nameof(SelectedSortOption))
												 .Select(_ => SortOptions.FirstOrDefault(s => s.IsSelected))
												 .StartWith(SortOptions.FirstOrDefault(s => s.Key == SelectedSortOption))
												 .Select(o => GetSortingComparison(o, selector));
		}

		public IComparer<T> GetSortingComparison<T>(SortOptionItem sortOptionItem, Func<T, SortOption, SortDirection, IComparable> selector)
		{
			if (sortOptionItem is null)
			{
				return SortExpressionComparer<T>.Ascending(sortable => selector(sortable, default(SortOption), SortDirection.Ascending));
			}

			var toggled = sortOptionItem.IsToggled;
			return sortOptionItem.Key switch
			{
				SortOption.Default => toggled
						   ? CustomSortExpressionComparer<T>.Descending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending), new NaturalSortExpressionComparer<IComparable>())
						   : CustomSortExpressionComparer<T>.Ascending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending), new NaturalSortExpressionComparer<IComparable>()),
				SortOption.Updated => toggled
						   ? SortExpressionComparer<T>.Descending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending))
						   : SortExpressionComparer<T>.Ascending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending)),
				SortOption.Created => toggled
							   ? SortExpressionComparer<T>.Descending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending))
							   : SortExpressionComparer<T>.Ascending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending)),
				SortOption.RecordDate or SortOption.CustomDateRange => toggled
							   ? SortExpressionComparer<T>.Descending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending))
							   : SortExpressionComparer<T>.Ascending(s => selector(s, sortOptionItem?.Key ?? SortOption.Default, sortOptionItem?.IsToggled == true ? SortDirection.Descending : SortDirection.Ascending)),
				_ => throw new ArgumentOutOfRangeException(),
			};
		}
	}
}
