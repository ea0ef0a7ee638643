/*
 * Turns search results into map shapes and decides, for the current viewport, which shapes are
 * drawn directly and which are folded into cluster markers. Each added search result is converted
 * by TransformToScreenGeometry, flattened into a list, and merged with the base class's own
 * geometry into AllScreenGeometry. Every change to that union, and every viewport change, re-runs
 * clustering, which writes the drawn set into a keyed cache through EditDiff. A single published
 * connection to that cache feeds the point, polygon, line, cluster and label caches and the
 * UI-thread collection. Search lifecycle events cancel and restart transforms, may inject a
 * viewport filter into the query, and decide afterwards whether the map should zoom to the
 * results' extent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Utils;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.TraitDataValues; using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.ViewModel.Map;

public partial class SearchableMapViewModel : MapViewModel, ISearchableMapViewModel, IViewportAwareMapViewModel, ISearchViewModelParent
{
    /// <summary>
    /// When the union holds fewer than this many shapes, ShouldDisableClusters returns true and
    /// every shape near the viewport is drawn directly.
    /// </summary>
    public const int NeverClusterGeometryCount = 150;
    /// <summary>
    /// At a zoom level above this value clustering is switched off regardless of the shape count.
    /// </summary>
    public const float NeverClusterZoomLevel = 17.5f;
    /// <summary>
    /// Per-record cache of created shapes, reused by GetAsScreenGeometry across searches so a
    /// record's shapes are built only once; it is cleared wholesale past 10,000 entries and its
    /// shapes are disposed in Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<Record, List<RecordScreenGeometry>> _cachedGeometry = new();
    /// <summary>
    /// Unbounded queue of viewport boxes; each written box is handled by PerformCluster, and a
    /// failure there is logged rather than rethrown.
    /// </summary>
    private readonly DataChannel<GeographicBoundingBox> _clusterChannel;
    /// <summary>
    /// Tracks how many search results still need converting and drives the on-screen progress
    /// message; IsLoading is derived from whether that message is active.
    /// </summary>
    private readonly GeometryTransformProgress _transformProgress;
    /// <summary>
    /// Restarted when a search's results are known and read when the transform completion event
    /// logs its timing.
    /// </summary>
    private readonly Stopwatch _transformTimer = new();
    /// <summary>
    /// UI-thread copy of the drawn set, exposed as ScreenGeometry; set to null on dispose, which is
    /// why ClearAllSelectedItems checks it.
    /// </summary>
    private ReadOnlyObservableCollection<ScreenGeometryViewModel> _currentViewportGeometry;
    private IObservableList<RecordScreenGeometry> _transformedSearchResultGeometry;
    private bool _canSearchViewPort;
    private RecordViewModel _originRecord;
    /// <summary>
    /// Cancelled when a new search is previewed and replaced once that search's results are known;
    /// the transform only reads it to decide whether to skip a result.
    /// </summary>
    private CancellationTokenSource _geometryTransformCancellationSource;
    private AsyncRelayCommand _searchHereCommand;
    private AsyncRelayCommand _toggleMultiSelectModeCommand;
    private AsyncRelayCommand _toggleRectangleToolCommand;
    private AsyncRelayCommand _exitMultiSelectModeCommand;
    private RecordScreenGeometry _selectedRecord;
    private ReferenceRecordViewModel _selectedReferenceRecord;
    /// <summary>
    /// Number of shapes produced since the last search's results arrived, summed with Interlocked
    /// because transforms complete concurrently; zero at search completion means clustering must be
    /// started there.
    /// </summary>
    private int _transformedCount;
    private double? _zoomLevel;
    /// <summary>
    /// Toast shown when more shapes fall in the viewport than can be drawn; kept and reused until
    /// it is dismissed and more than a minute old.
    /// </summary>
    private ToastNotification _excessMultiWarning;
    /// <summary>
    /// The set of shapes actually drawn, keyed by GetKey; it is only changed through EditDiff so
    /// unchanged shapes keep their identity.
    /// </summary>
    private readonly SourceCache<ScreenGeometryViewModel, string> _viewportScreenGeometry;
    private GeographicBoundingBox _viewportBounds;
    private bool _isMultiSelectMode;
    private bool _isRectangleSelectionEnabled;

    /// <summary>
    /// When true, ClusterGeometry queues the work on the cluster channel instead of awaiting it
    /// inline.
    /// </summary>
    public bool ClusterOffUiThread { get; set; } = true;
    /// <summary>
    /// Forces every shape near the viewport to be drawn directly, bypassing the cluster quad tree.
    /// </summary>
    public bool DisableClustering { get; set; }

    public SearchableMapViewModel(
        IMapLayerService mapLayers,
        IGeoLocator geolocator,
        IProjectStorage storage,
        IApplication app,
        IAppSettings appSettings,
        IGeometryMeasurements geometryMeasurements,
        ILoggerFactory loggerFactory,
        ISharedFilterOptions filterOptionProvider = null,
        bool trackTarget = false)
        : base(mapLayers, geolocator, geometryMeasurements, appSettings, app, loggerFactory, trackTarget)
    {
        // Falls back to the current default when the setting is null; the limit is static, so this
        // assignment applies to every instance.
        MapGeometryLimit = appSettings.MapGeometryLimit ?? MapGeometryLimit;
        // Non-desktop platforms get a static limit of 400 shapes drawn beside clusters; desktop
        // keeps the current value, 200 by default.
        ClusteringGeometryLimit = app.Platform == ApplicationPlatform.Desktop ? ClusteringGeometryLimit : 400;
        CanSelectMultiSelectMode = true;
        Storage = storage;
        // Lets a deleted record drop its selection; the handler is detached in Dispose.
        Storage.DataDeleted += OnStorageDataDeleted;
        SearchViewModel = new SearchViewModel(this, app, storage, Logger, filterOptionProvider, mapLayers);
        // PreviewSearch can still rewrite the query, PreviewSearchComplete fires once the results
        // are known, and SearchComplete fires after the search ends.
        SearchViewModel.PreviewSearch += OnPreviewSearch;
        SearchViewModel.PreviewSearchComplete += OnPreviewSearchComplete;
        SearchViewModel.SearchComplete += OnSearchCompleted;
        // Remove certain menu items from the record collection
        HashSet<RecordMultiSelectViewModel.MenuItems> menuItemsToRemove =
        [
            RecordMultiSelectViewModel.MenuItems.SelectAll,
            RecordMultiSelectViewModel.MenuItems.Add,
            RecordMultiSelectViewModel.MenuItems.Feed,
            RecordMultiSelectViewModel.MenuItems.Edit,
            RecordMultiSelectViewModel.MenuItems.View
        ];
        // Entries are matched by their menu key, so every item whose key is in the set is removed.
        SearchViewModel.SelectionViewModel.SelectedMenuItems.RemoveAll(x => menuItemsToRemove.Contains(x.Key));
        // When the Deselect All collection-option is chosen, clear all selected records on the map
        MenuItem<RecordMultiSelectViewModel.MenuItems> deselectAllMenuItem = new(_ => ClearAllSelectedItems(),
            RecordMultiSelectViewModel.MenuItems.DeselectAll, Properties.StringResources.Map_DeselectAll,
            AppIcon.BuildingSquare)
        {
            IsVisible = true,
            Color = "#FFFFFF",
            RollOverColor = "#C6ED17",
            PressedColor = "#C6ED17"
        };
        // The replacement Deselect All entry clears map selection as well as the search selection.
        SearchViewModel.SelectionViewModel.SelectedMenuItems.Add(deselectAllMenuItem);

        _transformProgress = new GeometryTransformProgress();
        // The completion event only logs timing; it does not affect what is drawn.
        _transformProgress.TransformComplete += WhenTransformCompletes;
        // Before a change set is transformed, its add count is folded into the progress total so
        // the progress bar has a denominator; each added result then becomes a list of shapes that
        // TransformMany flattens into one observable list.
        SearchViewModel.SearchResultsSource.Connect()
            .Do(c =>
            {
                // Example: with a total of 10 and a change set adding 30 results, the total
                // becomes 40; UpdateTotal also resets the done count to zero.
                int projectedTotal = _transformProgress.Total + c.Adds;
                Logger.LogDebug(
                    $"Transforming {projectedTotal} results to geometry. Replaced: {c.Replaced} Removes: {c.Removes} Total: {c.TotalChanges}");
                _transformProgress.UpdateTotal(projectedTotal);
            })
            .TransformAsync(TransformToScreenGeometry)
            .TransformMany(t => t)
            .BindToObservableList(out _transformedSearchResultGeometry);
        // On teardown every shape still held by the flattened list is disposed, because disposing
        // the list alone leaves its items intact.
        Disposable.Create(() =>
        {
            // even though the source was disposed, the child items profer a Dispose method
            _transformedSearchResultGeometry.Items.ForEach(i => i.Dispose());
        }).DisposeWith(this);
        _transformedSearchResultGeometry
            .DisposeWith(this);

        // Or merges search shapes with the base class's ScreenGeometrySource; the Cast is needed
        // because Or requires both sides to share one item type.
        AllScreenGeometry = _transformedSearchResultGeometry
            .Connect()
            .Cast(f => (ScreenGeometryViewModel)f)
            .Or(ScreenGeometrySource.Connect())
            .AsObservableList().DisposeWith(this);
        // Any add, remove or replace in the union re-runs clustering without awaiting it; failures
        // are only logged.
        AllScreenGeometry.Connect()
            .Subscribe(OnAllScreenGeometryChanged).DisposeWith(this);

        // Keys come from GetKey, the same key CompareScreenGeometryEquality uses, so EditDiff
        // matches shapes across clustering passes.
        _viewportScreenGeometry = new SourceCache<ScreenGeometryViewModel, string>(model => model.GetKey());
        // Publish shares one subscription to the drawn set among the five filtered caches and the
        // UI binding; the set is still empty when Connect runs, so the later subscribers miss no
        // items.
        IConnectableObservable<IChangeSet<ScreenGeometryViewModel, string>> _screenGeometryCache =
            ViewportScreenGeometry.Connect().Publish();
        _screenGeometryCache.Connect().DisposeWith(this);
        // Points takes every shape that is not a cluster marker, not only point geometry.
        Points = _screenGeometryCache
            .Filter(g => g is not ClusterMarkerViewModel)
            .ToObservableGeometryCache()
            .DisposeWith(this);
        Polygons = _screenGeometryCache
            .Filter(t => t.GeometryType is GeometryType.Polygon2D or GeometryType.Polygon3D)
            .ToObservableGeometryCache()
            .DisposeWith(this);
        Polylines = _screenGeometryCache
            .Filter(t => t.GeometryType is GeometryType.Line2D or GeometryType.Line3D)
            .ToObservableGeometryCache()
            .DisposeWith(this);
        Clusters = _screenGeometryCache
            .Filter(g => g is ClusterMarkerViewModel)
            .ToObservableGeometryCache()
            .DisposeWith(this);
        // AutoRefresh re-runs the filter when a shape's label visibility or overlap flag changes,
        // and the two BatchIf calls hold changes while label overlap is being evaluated or loading
        // is in progress, releasing them in one batch afterwards.
        Labels = _screenGeometryCache
            .AutoRefresh(p => p.IsLabelVisible)
            .AutoRefresh(p => p.IsLabelOverlapped)
            .BatchIf(EvaluatingLabelOverlapObservable, initialPauseState: false, scheduler: null)
            .BatchIf(IsLoadingObservable, initialPauseState: false, scheduler: null)
            .Filter(g => g.IsLabelVisible && g is not ClusterMarkerViewModel && ViewportBounds?.Contains(g.GetLabelPoint()) == true && g.IsLabelOverlapped != true)
            .ToObservableGeometryCache()
            .DisposeWith(this);
        // Changes are marshalled to the UI thread; a change set of more than 25 items resets the
        // bound collection instead of applying each item.
        _screenGeometryCache
            .ObserveOnUI(App)
            .Bind(
                out _currentViewportGeometry,
                25)
            .Subscribe()
            .DisposeWith(this);
        _clusterChannel = DataChannel.CreateUnbounded<GeographicBoundingBox>(PerformCluster, e => Logger.LogError(e, "CLUSTER FAILED"), true);
        ((INotifyCollectionChanged)_currentViewportGeometry).CollectionChanged += OnViewportGeometryCollectionChanged;
        // Engaging a measure session leaves multi-select mode; the handler is detached on
        // teardown.
        MeasureSession.PropertyChanged += OnMeasureSessionPropertyChanged;
        Disposable.Create(() =>
        {
            MeasureSession.PropertyChanged -= OnMeasureSessionPropertyChanged;
        }).DisposeWith(this);
    }
    
    /// <summary>
    /// The three commands are created on first access and only flip or clear the mode flags.
    /// </summary>
    public AsyncRelayCommand ToggleMultiSelectModeCommand => _toggleMultiSelectModeCommand ??= new AsyncRelayCommand(ToggleMultiSelectMode);

    public AsyncRelayCommand ToggleRectangleToolCommand => _toggleRectangleToolCommand ??= new AsyncRelayCommand(ToggleRectangleSelectionTool);

    public AsyncRelayCommand ExitMultiSelectModeCommand => _exitMultiSelectModeCommand ??= new AsyncRelayCommand(ExitMultiSelectMode);

    /// <summary>
    /// Side effects run only when the value really changes: entering multi-select ends any measure
    /// session, leaving it clears every selection and turns the rectangle tool off.
    /// </summary>
    public bool IsMultiSelectMode
    {
        get => _isMultiSelectMode;
        set
        {
            if (SetProperty(ref _isMultiSelectMode, value))
            {
                if (value)
                {
                    EndMeasureSession();
                }
                else
                {
                    ClearAllSelectedItems();
                    IsRectangleSelectionEnabled = false;
                }
            }
        }
    }
    /// <summary>
    /// Enabling the rectangle tool ends any measure session; disabling it changes nothing else.
    /// </summary>
    public bool IsRectangleSelectionEnabled
    {
        get => _isRectangleSelectionEnabled;
        set
        {
            if (SetProperty(ref _isRectangleSelectionEnabled, value))
            {
                if (value)
                    EndMeasureSession();
            }
        }
    }

    /// <summary>
    /// Clears selection on drawn shapes and on every cached record shape, including shapes that are
    /// clustered or off screen, then clears the search panel's selection.
    /// </summary>
    public void ClearAllSelectedItems()
    {
        if (_currentViewportGeometry is not null)
        {
            foreach (ScreenGeometryViewModel item in _currentViewportGeometry)
                item.IsSelected = false;
        }

        foreach (RecordScreenGeometry item in _cachedGeometry.SelectMany(x => x.Value))
            item.IsSelected = false;
        SearchViewModel.SelectionViewModel.ClearSelectedItems();
    }

    /// <summary>
    /// Any change to the shape union triggers a new clustering pass.
    /// </summary>
    private void OnAllScreenGeometryChanged(IChangeSet<ScreenGeometryViewModel> changes)
    {
        ClusterGeometry().SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Falls back to a fixed colour when no origin record is set.
    /// </summary>
    public string FormColor => Origin?.FormColor ?? "#CC6600";

    public Record ContextRecord => Origin?.Record;

    /// <summary>
    /// Null until the first viewport search; afterwards holds whether that search was started by
    /// the user.
    /// </summary>
    public bool? IsUserRequestedViewPortLimited { get; private set; }

    /// <summary>
    /// Shapes of the origin record, built in Load and added to the base geometry.
    /// </summary>
    public IReadOnlyList<RecordScreenGeometry> OriginGeometry { get; private set; }

    public ObservableScreenGeometryCache Points { get; }

    public ObservableScreenGeometryCache Polygons { get; }

    public ObservableScreenGeometryCache Polylines { get; }

    public ObservableScreenGeometryCache Clusters { get; }

    public ObservableScreenGeometryCache Labels { get; }

    protected internal IObservableList<ScreenGeometryViewModel> AllScreenGeometry { get; }

    public IEnumerable<ScreenGeometryViewModel> AllCurrentSearchGeometry => AllScreenGeometry.Items;

    public IObservableCache<ScreenGeometryViewModel, string> ViewportScreenGeometry => _viewportScreenGeometry;

    public override ReadOnlyObservableCollection<ScreenGeometryViewModel> ScreenGeometry => _currentViewportGeometry;

    /// <summary>
    /// A change to IsLoading re-evaluates whether a viewport search can be offered, and losing
    /// permission for multi-select forces the mode off.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName?.Equals(nameof(IsLoading)) == true)
            InvalidateCanSearchViewport();
        if (e.PropertyName == nameof(CanSelectMultiSelectMode) && !CanSelectMultiSelectMode)
            IsMultiSelectMode = false;
    }

    public IProjectStorage Storage { get; }
    /// <summary>
    /// Parsed from the project's stored location each time it is read.
    /// </summary>
    public override Point2D ProjectPosition => PositionUtils.ParseProjectLocationPoint(Storage?.StorageInfo?.Location);

    /// <summary>
    /// A changed origin also raises the two properties derived from it.
    /// </summary>
    public RecordViewModel Origin
    {
        get => _originRecord;
        protected set
        {
            if (SetProperty(ref _originRecord, value))
            {
                OnPropertyChanged(nameof(ContextRecord));
                OnPropertyChanged(nameof(FormColor));
            }
        }
    }

    /// <summary>
    /// The four viewport properties map South, West, North and East of the bounds, and are null
    /// while no bounds are set.
    /// </summary>
    public double? ViewportMinLatitude => ViewportBounds?.South;

    public double? ViewportMinLongitude => ViewportBounds?.West;

    public double? ViewportMaxLatitude => ViewportBounds?.North;

    public double? ViewportMaxLongitude => ViewportBounds?.East;

    /// <summary>
    /// A changed box re-raises the four derived properties, re-evaluates CanSearchViewPort and
    /// re-clusters when there is any geometry.
    /// </summary>
    public GeographicBoundingBox ViewportBounds
    {
        get => _viewportBounds;
        set
        {
            if (SetProperty(ref _viewportBounds, value))
            {
                OnPropertyChanged(nameof(ViewportMaxLatitude));
                OnPropertyChanged(nameof(ViewportMaxLongitude));
                OnPropertyChanged(nameof(ViewportMinLatitude));
                OnPropertyChanged(nameof(ViewportMinLongitude));
                InvalidateCanSearchViewport();
                if (AllScreenGeometry?.Count > 0)
                    ClusterGeometry().SafeFireAndForget(Logger);
            }
        }
    }

    public bool CanSearchViewPort
    {
        get => _canSearchViewPort;
        set => SetProperty(ref _canSearchViewPort, value);
    }

    /// <summary>
    /// Setting routes through OnSetSelectedRecord, which handles re-selection, centring and detail
    /// loading.
    /// </summary>
    public RecordScreenGeometry SelectedRecord
    {
        get => _selectedRecord;
        set => OnSetSelectedRecord(value);
    }

    public ReferenceRecordViewModel SelectedReferenceRecord
    {
        get => _selectedReferenceRecord;
        set => SetProperty(ref _selectedReferenceRecord, value);
    }

    public SearchViewModel SearchViewModel { get; }

    public ICommand SearchHereCommand => _searchHereCommand ??= new AsyncRelayCommand(SearchHere);

    /// <summary>
    /// True when the last search hit its limit, carried a viewport filter, returned at least
    /// MapGeometryLimit results, or when there are more shapes than the limit and the drawn set is
    /// already at it. Example: limit 1000, 1200 shapes, 1000 drawn gives true; with 900 drawn it
    /// depends on the other checks.
    /// </summary>
    public bool IsViewportLimited
    {
        get
        {
            if (SearchViewModel.SearchLimitHit)
                return true;
            if (IsViewportFilterApplied)
                return true;

            if (SearchViewModel?.SearchResults?.Count >= MapGeometryLimit)
                return true;
            if (AllScreenGeometry.Count > MapGeometryLimit && ViewportScreenGeometry.Count >= MapGeometryLimit)
                return true;

            return false;
        }
    }

    /// <summary>
    /// True when any trait filter of the last search is a viewport filter.
    /// </summary>
    protected bool IsViewportFilterApplied => SearchViewModel?.LastSearch?.TraitFilters?.Any(f => f.IsViewportFilter()) == true;

    /// <summary>
    /// Zoom level of camera
    /// </summary>
    public double? ZoomLevel
    {
        // Only a changed zoom re-evaluates CanSearchViewPort; reclustering follows from
        // ViewportBounds.
        get => _zoomLevel;
        set
        {
            if (SetProperty(ref _zoomLevel, value))
            {
                InvalidateCanSearchViewport();
            }
        }
    }

    /// <summary>
    /// Selecting an item in a cluster starts a user-requested viewport search on the thread pool
    /// without awaiting it.
    /// </summary>
    protected override void OnClusterItemSelectionChanged()
    {
        Task.Run(async () => await SearchHere(true)).SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Cluster fields actively being evaluated.
    /// </summary>
    private ClusterInfo _lastCluster; // Previous detection cluster info.
    /// <summary>
    /// Re-entry guard: ClusterGeometry returns at once while a pass is queued or running.
    /// </summary>
    private bool _evaluatingClustering;
    /// <summary>
    /// Set by the last full pass when any shape was clustered or left out, which forces the full
    /// algorithm even when clustering would be disabled.
    /// </summary>
    private bool _hasViewportHiddenGeometry;

    /// <summary>
    /// Chooses between drawing everything, drawing everything because no bounds exist, queuing the
    /// cluster algorithm, or running it inline.
    /// </summary>
    private async Task ClusterGeometry()
    {
        if (_evaluatingClustering)
            return;
        // Disable clusters when display limit isn't hit -- CUAs-4190
        var disableClusters = ShouldDisableClusters();
        // Fast path: nothing was hidden last time, clustering is off and the union fits the draw
        // limit. Example: 120 shapes and no earlier hidden shapes gives 120 < 150, so all 120 are
        // drawn.
        if (!_hasViewportHiddenGeometry & disableClusters && AllScreenGeometry.Count <= MapGeometryLimit)
        {
            var sw = Stopwatch.StartNew();
            _viewportScreenGeometry.EditDiff(AllScreenGeometry.Items, CompareScreenGeometryEquality);
            Logger.LogDebug($"No clustering necessary for {AllScreenGeometry.Count} items {sw.Elapsed.TotalMilliseconds:N3} ms");
            EvaluateLabelOverlaps();
            await InvalidateGeometryCount(_viewportScreenGeometry.Count).ConfigureAwait(false);
            InvalidateIsLoading();
            return;
        }

        // While the map is still loading the bounds may come from the data extent rather than the
        // camera.
        GeographicBoundingBox viewportBounds = GetCurrentViewportBounds();
        // Without any bounds there is nothing to clip against, so every shape is drawn
        // unclustered.
        if (viewportBounds == null)
        {
            Logger.LogWarning("Viewport boundaries not defined so cannot cluster");
            _viewportScreenGeometry.EditDiff(AllScreenGeometry.Items, CompareScreenGeometryEquality);
            EvaluateLabelOverlaps();
            InvalidateIsLoading();
        }
        else if (ClusterOffUiThread)
        {
            // The guard is raised before queueing so further changes do not queue more passes
            // while one is pending.
            _evaluatingClustering = true;
            if (!_clusterChannel.TryWrite(viewportBounds))
                Logger.LogWarning("Failed to kick off cluster algorithm");
            return;
        }
        else
        {
            // The inline path clears the guard in finally so an exception does not leave
            // clustering blocked.
            _evaluatingClustering = true;
            try
            {
                await RunClusterAlgorithm(viewportBounds);
            }
            finally
            {
                _evaluatingClustering = false;
            }
        }
    }

    /// <summary>
    /// Channel handler for one queued viewport box; the cancellation token is not consulted.
    /// </summary>
    private Task PerformCluster(GeographicBoundingBox box, CancellationToken _)
    {
        _evaluatingClustering = true;
        try
        {
            return RunClusterAlgorithm(box);
        }
        finally
        {
            _evaluatingClustering = false;
        }
    }

    /// <summary>
    /// Example: zoom 18 is above 17.5, so clustering is off; with a null zoom the comparison is
    /// false and only the flag and the shape count decide.
    /// </summary>
    private bool ShouldDisableClusters()
    {
        if (DisableClustering || ZoomLevel > NeverClusterZoomLevel)
            return true;
        if (AllScreenGeometry.Count < NeverClusterGeometryCount)
            return true;
        return false;
    }

    /// <summary>
    /// Builds the drawn set for one viewport: shapes near the viewport are drawn directly until the
    /// draw limit, then grouped by overlapping label boxes into cluster markers.
    /// </summary>
    private async Task RunClusterAlgorithm(
        GeographicBoundingBox viewportBounds
    )
    {
        // Determine when we should actually disable clusters
        bool disableClusters = ShouldDisableClusters();
        Dictionary<GeographicBoundingBox, List<QuadItem<ScreenGeometryViewModel>>> clusterSets = new();
        // Margins are 1% of the viewport's size, floored at a tiny value so a zero-sized viewport
        // still yields non-empty boxes. Example: a viewport 0.2 degrees wide gives a width margin
        // of 0.002.
        double minWidth = 0.00000001;
        double widthMargin = Math.Max(viewportBounds.Width * 0.01, minWidth);
        double heightMargin = Math.Max(viewportBounds.Height * 0.01, minWidth);
        // The viewport is widened by the margins so shapes on its edge count as inside.
        viewportBounds = Expand(viewportBounds, heightMargin, widthMargin);
        // The quad tree holds one seed box per cluster; members that join later are not inserted.
        QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree = new(viewportBounds);
        // Counts shapes touching the widened viewport, whether they end up drawn or clustered;
        // shapes after an early break are not counted.
        int wouldHaveBeenVisibleCount = 0;

        Logger.LogDebug(
            $"Cluster evaluation of {AllScreenGeometry.Count} geometry. Last transform: {_transformedCount} ZOOM: {ZoomLevel:N2}");

        // Try to evaluate a maximum number of shapes directly on map, and then have the
        // rest be represented by a cluster marker
        List<ScreenGeometryViewModel> directMapGeometry = new();

        // Keep track of whether any items were not displayed, either because they were
        // off screen or combined into a cluster.
        bool hasViewportHiddenGeometry = false;

        // Basically a mutable boolean, but lazy loaded
        var previouslyVisible =
            new Lazy<HashSet<ScreenGeometryViewModel>>(() =>
                [..ViewportScreenGeometry.Items]);
        foreach (ScreenGeometryViewModel screenGeometryViewModel in
                 AllScreenGeometry.Items)
        {
            // With an extent already present, every shape grows it, including those far outside
            // the viewport.
            if (CurrentExtent != null)
            {
                // When zoomed out beyond the extents, there are gaps in geometry
                AppendToExtent(screenGeometryViewModel);
            }

            // Add screen geometry that are actually on the viewport on whatever zoom level
            if (!viewportBounds.Intersects(screenGeometryViewModel.BoundingBox))
            {
                // A shape outside the viewport is kept only while direct shapes are under
                // ClusteringGeometryLimit and the drawn set is under MapGeometryLimit minus that
                // limit (800 with the defaults), and either the set of earlier drawn shapes has
                // not been built and the drawn set holds all but at most 20 shapes, or the shape
                // was drawn before. Once that set is built, only membership counts.
                if (directMapGeometry.Count < ClusteringGeometryLimit && ViewportScreenGeometry.Count < (MapGeometryLimit - ClusteringGeometryLimit) && 
                    // When a render exists off viewport, let's improve the render performance when panning back to its location
                    (!previouslyVisible.IsValueCreated && ViewportScreenGeometry.Count + 20 >= AllScreenGeometry.Count ||
                    previouslyVisible.Value.Contains(screenGeometryViewModel)))
                {
                    // Limit items added so render and interaction works smooth
                    // If value created, that means the viewport is full so everything else gets clustered
                }
                else
                {
                    // This viewmodel won't ever show in this viewport so further zoom-ins shouldn't bother evaluating it
                    hasViewportHiddenGeometry = true;
                    // Skipped shapes never reach clustering and mark the pass as having hidden
                    // geometry.
                    continue;
                }
            }
            else
            {
                wouldHaveBeenVisibleCount++;
            }

            // Kept off-screen shapes go through the same branches as visible ones.
            if (disableClusters)
            {
                // Add all geometry to direct map
                directMapGeometry.Add(screenGeometryViewModel);
            }
            // Always render actively selected shapes regardless of clustering
            else if (screenGeometryViewModel.IsSelected || screenGeometryViewModel is ActiveEditableVertexViewModel)
                directMapGeometry.Add(screenGeometryViewModel);
            else
                EvaluateItemForCluster(screenGeometryViewModel, wouldHaveBeenVisibleCount > MapGeometryLimit, quadTree, clusterSets, directMapGeometry, widthMargin, heightMargin);

            // The loop stops once the direct list reaches the limit plus 10 (1010 with the
            // defaults).
            if (directMapGeometry.Count >= MapGeometryLimit + 10)
            {
                // one extra over the draw limit
                Logger.LogWarning("More geometry exists than can be displayed");
                break;
            }
        }

        // A pan means the new widened viewport contains the last one and its width changed by less
        // than five margins. Example: width 0.2 and margin 0.002 allow a change of under 0.01.
        bool viewportPanned = viewportBounds.Contains(_lastCluster?.ViewportBounds) && Math.Abs(viewportBounds.Width - (_lastCluster?.ViewportBounds.Width ?? 0)) < widthMargin * 5;
        // Skips the redraw when the in-view count is unchanged, the zoom is the same or the move
        // was a pan, and nothing was hidden.
        if (_lastCluster?.ViewportCount == wouldHaveBeenVisibleCount && (Equals(_lastCluster?.ZoomLevel, ZoomLevel) || viewportPanned) && !hasViewportHiddenGeometry)
            return;
        int clusterItemCount = 0;
        if (clusterSets.Count > 0)
        {
            // Markers already drawn are reused and moved, so the keyed set updates in place
            // instead of replacing them.
            Queue<ClusterMarkerViewModel> reusableClusters = new(_viewportScreenGeometry.Items.OfType<ClusterMarkerViewModel>());
            // Convert to ClusterMarker view models and add to direct draw collection
            foreach (List<QuadItem<ScreenGeometryViewModel>> clusterItem in clusterSets.Values)
            {
                // Only clusters with two or more members become a marker placed at the first
                // member's label point; a lone seed is drawn as itself.
                if (clusterItem.Count > 1)
                {
                    ClusterMarkerViewModel clusterMarker;
                    if (reusableClusters.Count > 0)
                    {
                        clusterMarker = reusableClusters.Dequeue();
                        clusterMarker.Point = clusterItem[0].Item.GetLabelPoint();
                    }
                    else
                    {
                        clusterMarker = new ClusterMarkerViewModel(this, clusterItem[0].Item.GetLabelPoint());
                    }
                    clusterMarker.ClusterItems = clusterItem.Select(i => i.Item).ToList();
                    directMapGeometry.Add(clusterMarker);
                    // A marker hides its members, so the pass counts as having hidden geometry.
                    hasViewportHiddenGeometry = true;
                    clusterItemCount++;
                }
                else if (clusterItem.Count == 1)
                {
                    directMapGeometry.Add(clusterItem[0].Item);
                }
            }
        }

        // The new set holds every shape already drawn and is no larger, so nothing changes and
        // only IsLoading is refreshed.
        if (directMapGeometry.Count <= _viewportScreenGeometry.Count && _viewportScreenGeometry.Items.All(directMapGeometry.Contains))
        {
            InvalidateIsLoading();
            return;
        }

        _hasViewportHiddenGeometry = hasViewportHiddenGeometry;

        // EditDiff removes shapes that are missing, adds new ones and keeps those matched by key
        // or reference.
        _viewportScreenGeometry.EditDiff(directMapGeometry, CompareScreenGeometryEquality);
        EvaluateLabelOverlaps();

        // Stores the widened bounds, so the next pass compares widened with widened.
        _lastCluster = new ClusterInfo(viewportBounds, ZoomLevel, wouldHaveBeenVisibleCount);

        // Count text and the too-many warning are based on shapes touching the viewport, not on
        // shapes drawn.
        await InvalidateGeometryCount(wouldHaveBeenVisibleCount);

        _evaluatingClustering = false;
        // Raised so bindings re-read IsLoading now that the pass has ended.
        OnPropertyChanged(nameof(IsLoading));
    }

    /// <summary>
    /// Chooses the record count text: above the draw limit it warns and shows counts, otherwise it
    /// shows the shape count when the search returned fewer records than the limit but they
    /// produced more shapes.
    /// </summary>
    private async Task InvalidateGeometryCount(int itemsWithinViewPort)
    {
        if (itemsWithinViewPort > MapGeometryLimit)
        {
            Logger.LogWarning($"Showing {AllScreenGeometry.Count} geometry items but {itemsWithinViewPort} are within the viewport");
            // A dismissed toast older than one minute is dropped so a new one can be shown.
            if (_excessMultiWarning?.IsDismissed == true && (DateTime.Now - _excessMultiWarning.TimeStamp).TotalMinutes > 1)
                _excessMultiWarning = null;

            _excessMultiWarning ??= await ToastNotification.ShowWarning(Properties.StringResources.Map_ZoomInToViewGeometry).ConfigureAwait(false);

            // Picks between the in-view-of-total format and the plain count format.
            if (itemsWithinViewPort > AllScreenGeometry.Count)
            {
                SearchViewModel.RecordCountText = string.Format(Properties.StringResources.Map_GeometriesVisibleCountFormat, itemsWithinViewPort, AllScreenGeometry.Count);
                OnPropertyChanged(nameof(IsViewportLimited));
            }
            else
            {
                SearchViewModel.RecordCountText = string.Format(Properties.StringResources.Map_GeometriesCountFormat, itemsWithinViewPort);
            }
        }
        else if (SearchViewModel.RecordCount < MapGeometryLimit && itemsWithinViewPort > SearchViewModel.RecordCount)
        {
            SearchViewModel.RecordCountText = string.Format(Properties.StringResources.Map_GeometriesCountFormat, itemsWithinViewPort);
        }
    }

    /// <summary>
    /// Shapes match by key, or by reference when their keys differ.
    /// </summary>
    private static bool CompareScreenGeometryEquality(ScreenGeometryViewModel arg1, ScreenGeometryViewModel arg2)
    {
        return arg1.GetKey() == arg2.GetKey() || arg1 == arg2;
    }

    /// <summary>
    /// Draws a shape directly or puts it into a cluster. The shape takes the box of its label point
    /// grown by the margins, so shapes whose label points lie within a margin of each other share a
    /// cluster. Up to the draw limit a shape joins a cluster only when it overlaps one already
    /// formed; past the limit every shape is clustered.
    /// </summary>
    private static void EvaluateItemForCluster(ScreenGeometryViewModel item, bool overGeometryLimit,
        QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree,
        Dictionary<GeographicBoundingBox, List<QuadItem<ScreenGeometryViewModel>>> clusterSets,
        List<ScreenGeometryViewModel> directMapGeometry, double widthMargin, double heightMargin)
    {
        // The box is centred on the label point and extends one margin each way. Example: point x
        // 10, y 50 with margins 0.002 gives south 49.998, west 9.998, north 50.002, east 10.002.
        var labelPoint = item.GetLabelPoint();
        var box = new GeographicBoundingBox(labelPoint.Y - heightMargin, labelPoint.X - widthMargin,
            labelPoint.Y + heightMargin, labelPoint.X + widthMargin);
        // A false result means the shape joined no cluster and may not seed one, so it is drawn
        // directly; null means it seeded a new cluster.
        if (AddClusterItem(quadTree, new QuadItem<ScreenGeometryViewModel>(item, box), clusterSets, !overGeometryLimit) == false)
            directMapGeometry.Add(item);
    }

    /// <summary>
    /// Returns true when the item joined existing clusters, false when it overlapped none and
    /// seeding was not allowed, and null when it became a new seed.
    /// </summary>
    private static bool? AddClusterItem(QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree, QuadItem<ScreenGeometryViewModel> currentItem,
            Dictionary<GeographicBoundingBox, List<QuadItem<ScreenGeometryViewModel>>> clusterSets, bool addOnlyIfClustered = false)
    {
        var intersecting = quadTree.GetIntersectingItems(currentItem.Box);
        if (intersecting?.Count > 0)
        {
            AddToExistingCluster(quadTree, currentItem, clusterSets, intersecting);
            return true;
        }

        if (addOnlyIfClustered)
            return false;
        // The new cluster is keyed by its seed box, and only the seed box goes into the tree, so a
        // cluster's footprint stays the size of its seed.
        clusterSets[currentItem.Box] = new List<QuadItem<ScreenGeometryViewModel>> { currentItem };
        quadTree.Insert(currentItem);
        return null;
    }

    /// <summary>
    /// Merges every cluster the item overlaps into the first one, then adds the item. Example:
    /// overlapping seeds A and B moves B's members into A, drops B from the dictionary and the
    /// tree, and appends the item to A.
    /// </summary>
    private static void AddToExistingCluster(QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree, QuadItem<ScreenGeometryViewModel> currentItem,
        Dictionary<GeographicBoundingBox, List<QuadItem<ScreenGeometryViewModel>>> clusterSets,
        List<QuadItem<ScreenGeometryViewModel>> intersecting)
    {
        var previousBox = intersecting[0];
        if (intersecting.Count > 1)
        {
            foreach(var intersect in intersecting)
            {
                // Boxes equal to the first one, or already merged away, are skipped.
                if (previousBox.Box != intersect.Box && clusterSets.ContainsKey(intersect.Box))
                {
                    var existingClusters = clusterSets[intersect.Box];
                    var clusters = clusterSets[previousBox.Box];
                    clusters.AddRange(existingClusters);
                    clusterSets.Remove(intersect.Box);
                    quadTree.Delete(intersect);
                }
            }
        }
        clusterSets[previousBox.Box].Add(currentItem);
    }

    /// <summary>
    /// Grows the box by the offsets on every side, in south, west, north, east order.
    /// </summary>
    private static GeographicBoundingBox Expand(GeographicBoundingBox viewportBounds, double heightOffset, double widthOffset)
    {
        return new(
                viewportBounds.South - heightOffset,
                viewportBounds.West - widthOffset, 
                viewportBounds.North + heightOffset,
                viewportBounds.East + widthOffset
            );
    }

    /// <summary>
    /// Uses the camera bounds once the map is loaded or no longer loading; otherwise, or when those
    /// bounds are null, it uses the data extent, computing it from all shapes if none exists yet.
    /// </summary>
    private GeographicBoundingBox GetCurrentViewportBounds()
    {
        GeographicBoundingBox viewportBounds;
        if (IsLoaded || !IsLoading)
        {
            viewportBounds = ViewportBounds;
            if (viewportBounds != null)
                return viewportBounds;
        }
        if (CurrentExtent == null && AllScreenGeometry.Count > 0)
        {
            UpdateExtent(AllScreenGeometry.Items, true);
        }
        return CurrentExtent ?? ViewportBounds;
    }

    /// <summary>
    /// Label overlaps are re-evaluated once loading ends on a loaded map.
    /// </summary>
    protected override void OnLoadingHelperChanged(object sender, EventArgs e)
    {
        if (IsLoaded && !IsLoading)
            EvaluateLabelOverlaps();

        base.OnLoadingHelperChanged(sender, e);
    }

    /// <summary>
    /// The flag is raised around each label overlap pass and feeds the Labels batching.
    /// </summary>
    [ReactiveProperty]
    public bool EvaluatingLabelOverlap { get; private set; }
    /// <summary>
    /// StartWith supplies the current value so the batching has a state before the first change.
    /// </summary>
    public IObservable<bool> EvaluatingLabelOverlapObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(EvaluatingLabelOverlap))
            .Select(_ => EvaluatingLabelOverlap)
            .StartWith(EvaluatingLabelOverlap);

    /// <summary>
    /// Walks the drawn set from last to first, so each label is tested against labels already
    /// placed later in the array, and those keep their space.
    /// </summary>
    private void EvaluateLabelOverlaps()
    {
        EvaluatingLabelOverlap = true;
        (QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree, double widthMargin, double heightMargin) = InitializeLabelQuadTree();
        var array = _viewportScreenGeometry.Items.ToArray();
        for (int i = array.Length - 1; i >= 0; --i)
        {
            ScreenGeometryViewModel viewportItem = array[i];
            // Labels outside known bounds are marked overlapped; with no bounds at all, existing
            // flags are left unchanged.
            if (ViewportBounds?.Contains(viewportItem.GetLabelPoint()) == true)
            {
                viewportItem.IsLabelOverlapped = IsLabelOverlapped(viewportItem, quadTree, widthMargin, heightMargin);
            }
            else if (ViewportBounds != null)
            {
                viewportItem.IsLabelOverlapped = true;
                // This check is a performance optimization. If label overlap checks run too early, then viewport is basically empty, but future calcuations expect existing items, which get predicated large in batch calculation
            }
        }

        Logger.LogTrace("Updated label overlaps");
        EvaluatingLabelOverlap = false;
    }

    /// <summary>
    /// Returns true when the label's box overlaps one already placed; otherwise it reserves the box
    /// if the label is visible.
    /// </summary>
    private bool IsLabelOverlapped(ScreenGeometryViewModel viewModel, QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree,
        double widthMargin, double heightMargin)
    {
        // With no tree, or for a selected shape or the label of a selected record, the label
        // always shows.
        if (quadTree == null || viewModel.IsSelected || viewModel is RecordLabelGeometry { Parent.IsSelected: true })
            return false;
        const double labelVisibilityZoomThreshold = 20;
        // From zoom 20 on every label shows.
        if (ZoomLevel >= labelVisibilityZoomThreshold)
        {
            return false;
        }

        // Labels with an explicit offset are never treated as overlapped.
        if (viewModel.LabelOffset != null)
        {
            return false;
        }

        var viewPortLabelPoint = viewModel.GetLabelPoint();
        // Width grows with text length, capped at 35 characters. Example: margin 0.002 and a
        // seven-character label give a box from x − 0.002 to x + 0.014; an empty label ends at x.
        int labelLength = String.IsNullOrWhiteSpace(viewModel.Label) ? 0 : Math.Min(35, viewModel.Label.Length);
        GeographicBoundingBox bb = new(
            viewPortLabelPoint.Y,
            // Offset screen width according to the length of the string, incase the label overflows
            viewPortLabelPoint.X - widthMargin,
            viewPortLabelPoint.Y + heightMargin,
            viewPortLabelPoint.X + (widthMargin * labelLength)
        );
        var currentItem = new QuadItem<ScreenGeometryViewModel>(viewModel, bb);
        var intersecting = quadTree.GetIntersectingItems(currentItem.Box);
        if (intersecting?.Count > 0)
        {
            return true;
        }

        // Hidden labels do not take space from others.
        if (viewModel.IsLabelVisible)
            quadTree.Insert(currentItem);

        return false;
    }

    /// <summary>
    /// Uses the same 1% margins as clustering but on the unwidened bounds; without bounds it
    /// returns a null tree, which makes every label show.
    /// </summary>
    private (QuadTree<QuadItem<ScreenGeometryViewModel>> quadTree, double widthMargin, double heightMargin) InitializeLabelQuadTree()
    {
        var viewportBounds = GetCurrentViewportBounds();
        if (viewportBounds != null)
        {
            Logger.LogTrace("Invalidating label quadtree updates");
            var quadTree = new QuadTree<QuadItem<ScreenGeometryViewModel>>(viewportBounds);
            const double minWidth = 0.00000001;
            double widthMargin = Math.Max(viewportBounds.Width * 0.01, minWidth);
            double heightMargin = Math.Max(viewportBounds.Height * 0.01, minWidth);
            return (quadTree, widthMargin, heightMargin);
        }
        Logger.LogDebug("No viewport bounds for label quad tree");
        return default;
    }
    
    /// <summary>
    /// Zoom is set first so the bounds setter's checks and reclustering see the new zoom; if any
    /// bound is null the viewport box is left as it was.
    /// </summary>
    public void UpdateViewPort(double? minLat, double? minLong, double? maxLat, double? maxLong, double? zoomLevel)
    {
        bool zoomChanged = !Equals(zoomLevel, ZoomLevel);
        ZoomLevel = zoomLevel;
        if (minLat is not null && minLong is not null && maxLat is not null && maxLong is not null)
        {
            GeographicBoundingBox newBounds = new(minLat.Value, minLong.Value, maxLat.Value, maxLong.Value);
            if (newBounds != ViewportBounds || zoomChanged)
                ViewportBounds = newBounds;
        }
    }

    public Task SearchHere(bool isUserRequested)
    {
        return SearchHereAsync(isUserRequested);
    }

    /// <summary>
    /// Returns false when the record is among the drawn shapes, which are then selected; true when
    /// it is not drawn. Records are compared with ==.
    /// </summary>
    public Task<bool> OnSearchResultSelected(RecordViewModel result)
    {
        if (ScreenGeometry?.Count > 0)
        {
            // If the selected record is on the map, select it and cease the search operation
            foreach (RecordScreenGeometry screenGeometry in ScreenGeometry.OfType<RecordScreenGeometry>())
            {
                if (screenGeometry.Data == result.Record)
                {
                    SelectedRecord = screenGeometry;
                    return Task.FromResult(false);
                }
            }
        }
        // If the selected record is not on the map, we need to figure a way to zoom to it at some point
        return Task.FromResult(true);
    }

    /// <summary>
    /// Only invoked when Origin is passed a value on initialization
    /// </summary>
    public async Task Load(RecordViewModel origin)
    {
        Origin = origin;
        if (origin != null)
        {
            await SearchViewModel.FilterOptions.SetOriginRecordFilter(origin.Record, true).ConfigureAwait(false);
            if (!origin.HasTraitData)
            {
                await origin.GetTraitData().ConfigureAwait(false);
            }

            if (origin.CachedRecordData?.OfType<RecordData<GeoSpatialTraitData>>().Any() == true)
            {
                OriginGeometry = await ToScreenGeometry(origin).ConfigureAwait(false);
                if (OriginGeometry is not null)
                {
                    foreach (RecordScreenGeometry item in OriginGeometry)
                    {
                        AddGeometry(item);
                    }
                }
            }
        }

        await SearchViewModel.InvalidateSearch(false).ConfigureAwait(false);

        if (CenterPoint == null)
        {
            if (AllScreenGeometry.Count > 0 && CurrentExtent == null)
            {
                UpdateExtent(AllScreenGeometry.Items, true);
            }
            else if (ContextRecord?.BoundingBox is not null)
            {
                CenterPoint = new Point2D(ContextRecord.BoundingBox.Center.X, ContextRecord.BoundingBox.Center.Y);
            }
        }

        if (!IsLoaded)
        {
            IsLoaded = true;
        }
    }

    public async Task SearchHere()
    {
        await SearchHere(true).ConfigureAwait(false);
    }

    /// <summary>
    /// The flag is assigned again after the search so it ends holding this call's value.
    /// </summary>
    private async Task SearchHereAsync(bool isUserRequested = false)
    {
        Logger.LogDebug("Filtering search from current viewport");
        var sw = Stopwatch.StartNew();
        IsUserRequestedViewPortLimited = isUserRequested;
        IsLoading = true;
        await SearchViewModel.InvalidateSearch(true).ConfigureAwait(false);
        sw.Stop();
        Logger.LogDebug($"Finished viewport search after {sw.ElapsedMilliseconds} ms");
        IsUserRequestedViewPortLimited = isUserRequested;
    }

    /// <summary>
    /// Builds a viewport trait filter from the current bounds, swaps it into the applied filter
    /// options and puts it first in the query's trait filters.
    /// </summary>
    private Galsanex.Storage.Model.Query.RecordQuery AddViewportFilter(Galsanex.Storage.Model.Query.RecordQuery query)
    {
        Logger.LogDebug("Adding viewport filter");
        var traitFilters = query.TraitFilters?.ToList() ?? [];

        TraitFilter viewportFilterSchema = new(null, "Viewport")
        {
            ChainLogic = LogicOperator.And,
            Comparison = Comparison.Equal,
            TraitDataType = DataType.GeoSpatial,
            DisplayName = Galsanex.Properties.StringResources.Map_FilteredByMapView,
            MetaData = new Dictionary<string, string>
            {
                {
                    "GeoSpatialQuery", new GeoSpatialQuery
                    {
                        MinLatitude = ViewportMinLatitude,
                        MinLongitude = ViewportMinLongitude,
                        MaxLatitude = ViewportMaxLatitude,
                        MaxLongitude = ViewportMaxLongitude
                    }.Serialize()
                }
            }
        };

        // Avoid thinking that the search panel does not match current filter settings
        bool selectable = false;
        // An existing viewport filter whose serialized query equals the new one leaves the query
        // untouched; otherwise the old option's selectable state is carried over.
        if (traitFilters.Any(f => f.IsViewportFilter()) && this.SearchViewModel.FilterOptions.AdditionalAppliedFilter?.OfType<ViewportFilterOption>().Any() == true)
        {
            // Replace filter with most current
            var existingMetaData = traitFilters.First(f => f.IsViewportFilter());
            if (existingMetaData.MetaData?["GeoSpatialQuery"] == viewportFilterSchema.MetaData["GeoSpatialQuery"])
                return query;
            var vpOption = this.SearchViewModel.FilterOptions.AdditionalAppliedFilter.OfType<ViewportFilterOption>().First();
            selectable = vpOption.IsSelectable;
        }

        // Both suppression flags are raised while the applied filters are replaced and restored to
        // their earlier values afterwards.
        var searchViewOriginalSuppression = this.SearchViewModel.SuppressSearch;
        this.SearchViewModel.SuppressSearch = true;
        var appliedFilterOriginalSuppression = this.SearchViewModel.FilterOptions.SuppressAppliedFilterChanges;
        this.SearchViewModel.FilterOptions.SuppressAppliedFilterChanges = true;
        var appliedFilters = this.SearchViewModel.FilterOptions.AdditionalAppliedFilter?.Where(f => f is not ViewportFilterOption).ToList() ?? [];
        appliedFilters.Add(new ViewportFilterOption(viewportFilterSchema, this.SearchViewModel.FilterOptions) { IsSelectable = selectable });
        this.SearchViewModel.FilterOptions.AdditionalAppliedFilter = appliedFilters;
        this.SearchViewModel.FilterOptions.SuppressAppliedFilterChanges = appliedFilterOriginalSuppression;
        this.SearchViewModel.SuppressSearch = searchViewOriginalSuppression;

        // Earlier viewport filters are removed so the query carries exactly one, at the front.
        foreach (var trait in traitFilters.Where(f => f.IsViewportFilter()).ToList())
        {
            traitFilters.Remove(trait);
        }
        traitFilters.Insert(0, viewportFilterSchema);
        // The query is copied with the new trait filters rather than changed in place.
        query = query with { TraitFilters = traitFilters.ToArray() };
        return query;
    }

    /// <summary>
    /// Removes the viewport filter option and re-applies the filters, clearing the backing field of
    /// the bounds meanwhile so no property change or reclustering fires.
    /// </summary>
    private async Task RunSearchWithoutViewportFilter()
    {
        Logger.LogDebug("Removing viewport filter, because no results found and broader search is necessary");
        var viewportFilter = this.SearchViewModel.FilterOptions.AdditionalAppliedFilter?.OfType<ViewportFilterOption>().FirstOrDefault();
        if (viewportFilter != null)
        {
            this.SearchViewModel.FilterOptions.AdditionalAppliedFilter.Remove(viewportFilter);
            var bounds = ViewportBounds;
            // This is necessary so that the viewport filter being evaluated does not force the bounds into look like the kind you're trying to adjust away from
            _viewportBounds = null;
            await this.SearchViewModel.FilterOptions.InvalidateAppliedFilters();
            _viewportBounds = bounds;
        }
    }

    /// <summary>
    /// Hook for subclasses, run after every successful conversion, including cache hits; the
    /// default does nothing.
    /// </summary>
    protected virtual Task OnConvertToScreenGeometry<T>(RecordViewModel item, IReadOnlyList<T> result)
        where T : ScreenGeometryViewModel
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns cached shapes unless one has lost or deactivated its trait, rebinding them to the
    /// current RecordViewModel; otherwise builds and caches new shapes, returning null when none
    /// result.
    /// </summary>
    private async Task<IReadOnlyList<RecordScreenGeometry>> GetAsScreenGeometry(RecordViewModel candidate)
    {
        if (_cachedGeometry.TryGetValue(candidate.Record, out List<RecordScreenGeometry> geometry))
        {
            if (geometry.Any(g => g.GeoTraitData?.TraitData is null || !g.GeoTraitData.TraitData.IsActive))
            {
                // The trait has been deleted -> unfortunately we cannot detect "changes" in a geo trait
                _cachedGeometry.TryRemove(candidate.Record, out _);
            }
            else
            {
                foreach (var renderer in geometry)
                {
                    if (!ReferenceEquals(renderer.Record, candidate))
                        renderer.UpdateRecordViewModel(candidate);
                }
                return geometry;
            }
        }

        List<IGeospatialGeometryRenderer> geoSpatialTraitData = await GetGeometryForRecord(candidate).ConfigureAwait(false);
        // Shapes are built when the record has geometry renderers or a bounding box.
        if (geoSpatialTraitData?.Count > 0 || candidate.Record?.BoundingBox is not null)
        {
            List<RecordScreenGeometry> result = CreateScreenGeometry(geoSpatialTraitData, candidate);
            if (result?.Count > 0)
            {
                // Past 10,000 cached records the whole cache is dropped, not just old entries.
                if (_cachedGeometry.Count > 10_000)
                {
                    Logger.LogWarning("Purged screen geometry cache because it got too large");
                    _cachedGeometry.Clear();
                }
                _cachedGeometry[candidate.Record] = result;
                return result;
            }
        }

        return null;
    }
    
    /// <summary>
    /// Creates one shape per renderer that has geometry, logging and skipping renderers whose shape
    /// cannot be created.
    /// </summary>
    protected List<RecordScreenGeometry> CreateScreenGeometry(ICollection<IGeospatialGeometryRenderer> geoSpatialTraitData, RecordViewModel recordVm)
    {
        // This creates a default envelope view model for the corresponding Point/Multipoint
        List<RecordScreenGeometry> results = new();

        foreach (IGeospatialGeometryRenderer geospatialTraitDatum in geoSpatialTraitData)
        {
            if (geospatialTraitDatum.HasGeometry)
            {
                RecordScreenGeometry vm = RecordScreenGeometry.Create(recordVm, this, geospatialTraitDatum);
                if (vm is null)
                {
                    Logger.LogWarning(
                        $"Failed to load geometry on record {recordVm.Name}: {geospatialTraitDatum.TraitData.GeoValue}");
                    continue;
                }

                results.Add(vm);

                // Polygons and Envelopes will pretty much always render without complication. However, when the app is
                // viewing a large number of points, then the app will cluster those points into a single marker at the
                // center. In that case, only a few vertices will display when the app does render the polygon vm, so it
                // looks a little silly to show a label with that case. So let's disable labels in the map only for those
                // vm's that result from a huge number or records or for points. This render functionality will still render
                // in other views.
                if (!(SearchViewModel?.SearchResultCount >= 200) && geospatialTraitDatum.Trait?.ValueType !=
                    (int)TraitValueTypes.GeoSpatialValueTypes.Point)
                    continue;

                // Example: with 250 results a polygon's label is hidden; with 50 results a point
                // trait's label is hidden while a polygon keeps its label.
                vm.IsLabelVisible = false;
            }
        }
        return results;
    }

    /// <summary>
    /// List renderers are loaded and expanded into their child renderers; an error on one trait is
    /// logged so the others still render.
    /// </summary>
    private async Task<List<IGeospatialGeometryRenderer>> GetGeometryForRecord(RecordViewModel record)
    {
        var results = new List<IGeospatialGeometryRenderer>();

        IEnumerable<RecordData<GeoSpatialTraitData>> gsTraitData = await GetGeoSpatialTraitData(record).ConfigureAwait(false);

        foreach (RecordData<GeoSpatialTraitData> geoSpatialTrait in gsTraitData)
        {
            try
            {
                var renderer = GeoSpatialTraitDataRenderer.Create(geoSpatialTrait, Storage, Logger);
                if (renderer is GeoSpatialListRenderer gRenderer)
                {
                    await gRenderer.LoadAsync().ConfigureAwait(false);
                    if (gRenderer.Values is not null)
                        results.AddRange(gRenderer.Renderers);
                    else
                        Logger.LogWarning("Failed to render multi-geometry");

                }
                else if (renderer is IGeospatialGeometryRenderer singleRenderer)
                    results.Add(singleRenderer);
                else
                    Logger.LogError($"Unexpected geo renderer type {renderer.GetType()} does not implement {nameof(IGeospatialGeometryRenderer)}");
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"Failed to load GeoSpatial trait data {geoSpatialTrait.Trait.Name} on {record.RecordName}");
            }
        }
        return results;
    }

    /// <summary>
    /// Uses the record's cached trait data when it holds geospatial entries, otherwise fetches them
    /// from the record.
    /// </summary>
    private static async Task<IEnumerable<RecordData<GeoSpatialTraitData>>> GetGeoSpatialTraitData(RecordViewModel record)
    {
        IReadOnlyCollection<RecordData<GeoSpatialTraitData>> gsTraitData;
        if (record.HasTraitData && record.CachedRecordData?.OfType<RecordData<GeoSpatialTraitData>>().Any() == true)
        {
            gsTraitData = record.CachedRecordData.OfType<RecordData<GeoSpatialTraitData>>().ToList();
        }
        else
            gsTraitData = await record.Record.FetchGeoSpatialTraitData();

        return gsTraitData;
    }


    /// <summary>
    /// Stops clustering and search, cancels transforms, waits up to 500 ms for loading to end, then
    /// disposes cached and drawn shapes, each collection in its own try so one failure does not
    /// stop the rest.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            _clusterChannel.Dispose();
            Storage.DataDeleted -= OnStorageDataDeleted;
            SearchViewModel.Dispose();
            _geometryTransformCancellationSource?.Cancel();
            // Spins for at most 500 ms; disposal continues even if loading is still set.
            SpinWait.SpinUntil(() => !IsLoading, TimeSpan.FromMilliseconds(500));
            _transformProgress.Dispose();
            _currentViewportGeometry = null;
            _transformedSearchResultGeometry = null;
            if (_cachedGeometry?.Count > 0)
            {
                try
                {
                    foreach (List<RecordScreenGeometry> geometryCollection in _cachedGeometry.Values)
                    {
                        try
                        {
                            foreach(var screenGeo in geometryCollection)
                            {
                                screenGeo.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex, "Failed to dispose screen geometry");
                        }
                    }

                    // Dispose renderers that weren't bound to the observable collection
                    foreach(var screenGeo in _viewportScreenGeometry.Items)
                        if (!screenGeo.IsDisposed)
                            screenGeo.Dispose();
                }
                catch (InvalidOperationException ex)
                {
                    Logger.LogError(ex, "Failed to clean up cached geometry objects");
                }

                _cachedGeometry.Clear();
                _viewportScreenGeometry.Dispose();
            }
        }
    }

    protected override IEnumerable<ScreenGeometryViewModel> GetAllScreenGeometry()
    {
        return AllScreenGeometry.Items;
    }

    /// <summary>
    /// A limited viewport always allows a viewport search; otherwise it requires loading to be
    /// done, full bounds, the search limit hit and a zoom of at least 10, checked in that order.
    /// </summary>
    protected virtual void InvalidateCanSearchViewport()
    {
        if (IsViewportLimited)
        {
            CanSearchViewPort = true;
            return;
        }

        if (IsLoading)
        {
            CanSearchViewPort = false;
            return;
        }

        if (ViewportMaxLatitude is null || ViewportMaxLongitude is null || ViewportMinLatitude is null || ViewportMinLongitude is null)
        {
            CanSearchViewPort = false;
            return;
        }

        if (SearchViewModel?.SearchLimitHit != true)
        {
            CanSearchViewPort = false;
            return;
        }

        if (ZoomLevel < 10)
        {
            CanSearchViewPort = false;
            return;
        }

        CanSearchViewPort = true;
    }

    /// <summary>
    /// When loading ends and no search is running, checks whether the map should move to the
    /// results.
    /// </summary>
    protected override void OnIsLoadingChanged(bool value)
    {
        base.OnIsLoadingChanged(value);
        if (value || SearchViewModel is null || SearchViewModel.IsSearching)
            return;
        InvalidateZoomExtentOnSearchCompletion();
    }

    /// <summary>
    /// Converts one search result to shapes and advances the progress count whether or not the
    /// conversion succeeded.
    /// </summary>
    private async Task<IEnumerable<RecordScreenGeometry>> TransformToScreenGeometry(RecordViewModel result)
    {
        int transformed = 0;
        try
        {
            // Transforms started after cancellation return nothing for results the superseding
            // search has already dropped. A result still listed is drawn: the newer search lists
            // it again without adding it, so its shapes would never be made.
            if (_geometryTransformCancellationSource?.Token.IsCancellationRequested == true
                && !SearchViewModel.SearchResultsSource.Items.Contains(result))
                return [];
            // The first transform of a batch switches loading on.
            if (!IsLoading)
            {
                IsLoading = true;
                Logger.LogDebug($"Beginning transform results starting with '{result}'. SearchResult count {SearchViewModel.SearchResultsSource.Count}");
            }
            var count = await ToScreenGeometry(result).ConfigureAwait(false);
            transformed = count.Count;
            return count;
        }
        catch(Exception ex)
        {
            Logger.LogDebug(ex, $"Failed to transform record {result.RecordId} to geometry");
            // Logged at debug level and rethrown to the result pipeline.
            throw;
        }
        finally
        {
            Interlocked.Add(ref _transformedCount, transformed);
            // The last result switches progress to indeterminate instead of incrementing, so the
            // bar stays up while clustering runs. Example: total 40 and 39 done makes 39 + 1 = 40.
            if (_transformProgress.Current + 1 == _transformProgress.Total)
            {
                Logger.LogDebug($"Finished transforming {_transformProgress.Total}, but waiting for cluster evaluation");
                _transformProgress.ShowIndeterminate();
            }
            else
            {
                _transformProgress.Increment();
            }
        }
    }

    /// <summary>
    /// Loading mirrors whether the progress message is showing, or has been requested and not
    /// hidden.
    /// </summary>
    protected void InvalidateIsLoading()
    {
        IsLoading = _transformProgress?.IsActive == true;
    }

    private void OnViewportGeometryCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateIsLoading();
        if (e.Action == NotifyCollectionChangedAction.Add && HasExtentCoordinates)
            UpdateExtent(e.NewItems.OfType<ScreenGeometryViewModel>(), false);
    }

    /// <summary>
    /// A failed conversion yields an empty list with a warning, so the pipeline gets no shapes
    /// rather than null.
    /// </summary>
    private async Task<IReadOnlyList<RecordScreenGeometry>> ToScreenGeometry(RecordViewModel item)
    {
        var renderers = await GetAsScreenGeometry(item).ConfigureAwait(false);
        if (renderers is null)
        {
            Logger.LogWarning($"Failed to convert {item.RecordName} to ScreenGeometry");
            return Array.Empty<RecordScreenGeometry>();
        }
        await OnConvertToScreenGeometry(item, renderers).ConfigureAwait(false);
        return renderers;
    }

    private void WhenTransformCompletes(object sender, EventArgs e)
    {
        Logger.LogDebug($"Completed geometry transform of {_transformedCount} in {_transformTimer.ElapsedMilliseconds} ms");
    }

    private Task ToggleMultiSelectMode()
    {
        IsMultiSelectMode = !IsMultiSelectMode;
        return Task.CompletedTask;
    }

    private Task ToggleRectangleSelectionTool()
    {
        IsRectangleSelectionEnabled = !IsRectangleSelectionEnabled;
        return Task.CompletedTask;
    }

    private Task ExitMultiSelectMode()
    {
        IsMultiSelectMode = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Together with the two mode setters this keeps multi-select and measuring from being on at
    /// the same time.
    /// </summary>
    private void OnMeasureSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MeasureSession.IsEngaged) && MeasureSession.IsEngaged)
            IsMultiSelectMode = false;
    }

    private void EndMeasureSession()
    {
        if (MeasureSession.IsEngaged)
            MeasureSession.EndSession();
    }

    /// <summary>
    /// Cancels outstanding transforms, resets progress into an indeterminate state, resets the
    /// extent and may add a viewport filter; progress is reset again when the preview completes.
    /// </summary>
    private void OnPreviewSearch(object sender, PreviewSearchArgs e)
    {
        _geometryTransformCancellationSource?.Cancel();
        _transformProgress?.Reset();
        _transformProgress?.ShowIndeterminate();
        ResetExtent();
        ApplyViewportFilterIfNecessary(e);
        e.Completed += (_, _) =>
        {
            _transformProgress.Reset();
        };
    }

    /// <summary>
    /// Adds the filter when bounds exist and the viewport is limited or a user asked for it, unless
    /// the last search had a viewport filter that is no longer among the applied options.
    /// </summary>
    protected virtual void ApplyViewportFilterIfNecessary(PreviewSearchArgs e)
    {
        if (ViewportBounds != null && (IsViewportLimited || IsUserRequestedViewPortLimited == true))
        {
            if (IsViewportFilterApplied && !SearchViewModel.FilterOptions.AdditionalAppliedFilter.OfType<ViewportFilterOption>().Any())
            {
                Logger.LogDebug("Skipping viewport filter");
            }
            else
                e.Query = AddViewportFilter(e.Query);
        }
    }

    /// <summary>
    /// A new token source and zeroed counters start the next batch of transforms, and clearing the
    /// last cluster prevents the next pass from being skipped.
    /// </summary>
    private void OnPreviewSearchComplete(object sender, PreviewSearchCompletedEventArgs e)
    {
        _geometryTransformCancellationSource = new CancellationTokenSource();
        _transformedCount = 0;
        IsLoading = true;
        _transformTimer.Restart();
        _lastCluster = null;
        if (!IsLoaded)
        {
            // Do not auto-track if records are on the map
            if (e.SearchResults?.Count > 0 && AutoTrack)
            {
                Logger.LogDebug("Disabling auto-track because existing geometry found");
                AutoTrack = false;
            }
        }
    }

    /// <summary>
    /// Event handler for a finished search: clusters when no shapes were transformed, checks
    /// zoom-to-extent, and retries without the viewport filter if that filter left the map empty.
    /// </summary>
    private async void OnSearchCompleted(object sender, AfterSearchCompleteEventArgs e)
    {
        if (_transformedCount == 0)
        {
            // With no transforms, no geometry change fires, so clustering has to be started here.
            await e.HandleAsync(async () => await ClusterGeometry()).ConfigureAwait(false);
        }

        if (!IsLoading && !_transformProgress.IsActive)
        {
            InvalidateZoomExtentOnSearchCompletion();
            // Search result did not match current viewport, so search again without applying the viewport filter
            if (AllScreenGeometry.Count == 0 && IsViewportFilterApplied)
            {
                await RunSearchWithoutViewportFilter();
            }
        }

        // Progress and loading are reset unconditionally and IsViewportLimited is raised for
        // bindings.
        _transformProgress.Reset();
        IsLoading = false;
        OnPropertyChanged(nameof(IsViewportLimited));
    }

    /// <summary>
    /// The query of the previous zoom-to-extent check, compared against the next search.
    /// </summary>
    private Galsanex.Storage.Model.Query.RecordQuery _lastSearchFilters;
    /// <summary>
    /// Zooms when a search without text or metadata is followed by one with metadata and the
    /// viewport is not limited, or when IsExtentAdjustmentRequired says so; the current query is
    /// then remembered.
    /// </summary>
    private void InvalidateZoomExtentOnSearchCompletion()
    {
        bool zoomToExtent = false;
        if (string.IsNullOrEmpty(_lastSearchFilters?.SearchString))
        {
            if (String.IsNullOrEmpty(SearchViewModel.LastSearch?.SearchString) && (_lastSearchFilters?.QueryMetaData?.Count ?? 0) <= 0 &&
                SearchViewModel.LastSearch?.QueryMetaData?.Count > 0 && !IsViewportLimited)
            {
                // A changeset with 0 initial results has just returned at least 1 result
                zoomToExtent = true;
            }
        }

        if (zoomToExtent)
        {
            Logger.LogDebug("First data added, requesting zoom to extent");
            RaiseZoomToExtentRequest();
        }
        else if (IsExtentAdjustmentRequired(_lastSearchFilters, SearchViewModel.LastSearch))
        {
            Logger.LogDebug("Search results narrowed, requesting zoom to extent");
            RaiseZoomToExtentRequest();
        }
        _lastSearchFilters = SearchViewModel.LastSearch;
    }

    protected override async Task TryZoomToExtent()
    {
        if (IsViewportLimited)
        {
            // When the viewport is limited, the search results are cut off in one direction (e.g. search extent bigger only on the east side than viewport)
            // To zoom properly, we run a very resource light calculation to get the total geographical extent of search results that are within the search limit but not necessarily the viewport. This will give a proper zoom extent in one direction and within the extent of the viewport in the other
            await TryUpdateTotalExtent();
        }
        // Else, we can just zoom on current extent, because it'll be accurate

        await base.TryZoomToExtent();
    }

    /// <summary>
    /// If the last search has no bounding box, reruns a copy with no limit, no viewport filters and
    /// the bounding-box-only option, and then uses the box found in the copy's metadata as the
    /// current extent.
    /// </summary>
    private async Task TryUpdateTotalExtent()
    {
        // Strip viewport filter if present
        var query = SearchViewModel.LastSearch;
        if (query != null)
        {
            if (query.QueryMetaData?.BoundingBox == null)
            {
                Logger.LogInformation("Computing extent for viewport limited search results");
                var meta = query.QueryMetaData ?? new QueryMetaData();
                meta.BoundingBoxQueryOptions = BoundingBoxQueryOptions.BoundingBoxOnly;
                query = query with
                {
                    QueryMetaData = meta,
                    TraitFilters = query.TraitFilters?.Where(t => !t.IsViewportFilter()).ToArray()
                };
                query = query with { Limit = null };
                await Storage.SearchRecords(query);
            }
            // If the rerun leaves no bounding box in the metadata, the extent is left as it was.
            var geoBounds = query.QueryMetaData?.BoundingBox;
            if (geoBounds != null)
            {
                if (SearchViewModel.LastSearch?.QueryMetaData != query.QueryMetaData)
                {
                    SearchViewModel.UpdateLastSearchMetaData(query.QueryMetaData);
                }
                // The box maps MinY and MinX to south and west, MaxY and MaxX to north and east.
                CurrentExtent = new GeographicBoundingBox(geoBounds.MinY, geoBounds.MinX, geoBounds.MaxY, geoBounds.MaxX);
            }
        }
    }

    /// <summary>
    /// Ordered rules decide whether the map should move: a first search always moves, and a search
    /// matching the previous one apart from viewport filters never does.
    /// </summary>
    private bool IsExtentAdjustmentRequired(Galsanex.Storage.Model.Query.RecordQuery previousSearch, Galsanex.Storage.Model.Query.RecordQuery currentSearch)
    {
        // If previous search was null that is always a reposition
        if (previousSearch is null)
            return true;
        if (currentSearch is null)
            return false;

        // If object searches match that means we do not want to reposition
        if (currentSearch.Matches(previousSearch, false, filter => !filter.IsViewportFilter()))
            return false;

        // Free-text search changes, indicates hitting Enter, which we want to move the map for.
        if (!string.IsNullOrEmpty(currentSearch.SearchString) && String.IsNullOrEmpty(previousSearch.SearchString))
        {
            // Text added where there was none moves the map only when the new extent fits inside
            // the old view.
            return IsNarrowingExtent();
        }
        if (currentSearch.SearchString != null && previousSearch.SearchString != null)
        {
            if (!currentSearch.SearchString.Equals(previousSearch.SearchString))
            {
                // Example: "pump" followed by "pump station" is a change and moves the map when
                // narrowing or all shapes are off screen; identical strings end at the next check
                // with no move.
                return ShouldReposition();
            }
            if (previousSearch.SearchString.Contains(currentSearch.SearchString))
            {
                return false;
            }
        }

        // If new filters have been added..
        if (currentSearch.RecordTypeFilters?.Length > (previousSearch.RecordTypeFilters?.Length ?? 0))
        {
            return ShouldReposition();
        }

        if (currentSearch.RecordTypeFilters != null && currentSearch.RecordTypeFilters.Length == previousSearch.RecordTypeFilters?.Length)
        {
            foreach (var rtFilter in currentSearch.RecordTypeFilters)
            {
                // The marker value for no record types ends the check with no move.
                if (rtFilter == "no__record__types__")
                    return false;
                if (!previousSearch.RecordTypeFilters.Contains(rtFilter))
                {
                    return true;
                }
            }
        }

        // A viewport filter in the current search keeps the map where it is.
        if (currentSearch.TraitFilters?.Any(t => t.IsViewportFilter()) == true)
        {
            return false;
        }

        if (currentSearch.TraitFilters?.Length > (previousSearch.TraitFilters?.Length ?? 0))
        {
            return ShouldReposition();
        }

        if (currentSearch.TraitFilters != null && currentSearch.TraitFilters.Length == previousSearch.TraitFilters?.Length)
        {
            foreach (var tFilter in currentSearch.TraitFilters)
            {
                if (!previousSearch.TraitFilters.Contains(tFilter))
                {
                    return ShouldReposition();
                }
            }
        }
        // With no filter change, the map moves only when every shape is off screen and the
        // viewport is not limited.
        return AllGeometryOffScreen() && !IsViewportLimited;

        bool ShouldReposition() => IsNarrowingExtent() || AllGeometryOffScreen();

        // Recomputes the extent and reports true when there is no earlier view or extent, or when
        // the earlier one contains the new extent.
        bool IsNarrowingExtent()
        {
            var currentExtent = (ViewportBounds ?? PreviousExtent);
            // Invalidate extent before checking it
            InvalidateExtent();
            return currentExtent == null || currentExtent.Contains(CurrentExtent);
        }

        // False when there are no bounds or no shapes, otherwise true only when no shape's box
        // lies within the bounds.
        bool AllGeometryOffScreen()
        {
            var bounds = ViewportBounds;
            if (bounds == null || AllScreenGeometry.Count == 0)
                return false;

            return AllScreenGeometry.Items.All(k => !bounds.Contains(k.BoundingBox));
        }
    }

    /// <summary>
    /// Get/Set selected record
    /// </summary>
    protected virtual void OnSetSelectedRecord(RecordScreenGeometry value)
    {
        RecordScreenGeometry selectedRecord = _selectedRecord;
        if (value is not null && value == selectedRecord)
        {
            _selectedRecord = null;
        }
        if (value is not null)
        {
            // A record counts as off-screen only once viewport bounds are known. An off-screen
            // record is brought into view by centring on its label point.
            bool isOffScreen = ViewportBounds is not null && !ViewportBounds.Intersects(value.BoundingBox);
            if (isOffScreen)
            {
                CenterPoint = value.GetLabelPoint();
            }
        }

        if (SetProperty(ref _selectedRecord, value))
        {
            if (selectedRecord is not null)
                selectedRecord.IsSelected = false;
            if (value is not null)
            {
                // Move the map selection
                value.IsSelected = true;
                // Detail loading is not awaited; failures are only logged.
                value.LoadDetails().SafeFireAndForget(e => Logger.LogError(e, "Failed to load record details"));
            }
        }
    }

    /// <summary>
    /// Auto-tracking is blocked while any items are selected in the search panel.
    /// </summary>
    protected override bool CanAutoTrack()
    {
        return base.CanAutoTrack() && SearchViewModel?.SelectionViewModel?.SelectedItems?.Count is null or 0;
    }
    
    /// <summary>
    /// When a deleted record has the selected record's Id, the selected shape is disposed and the
    /// selection cleared.
    /// </summary>
    private void OnStorageDataDeleted(object sender, DataObjectChangedEventArgs e)
    {
        if (SelectedRecord is null)
            return;

        if (e.DataObjects.OfType<Record>().Any(f => f.Id == SelectedRecord?.Data?.Id))
        {
            Logger.LogInformation("Selected map record has been deleted");
            if (SelectedRecord is not null)
            {
                SelectedRecord.Dispose();
                SelectedRecord = null;
            }
        }
    }

    /// <summary>
    /// Holds the total and done counts and at most one progress message; every change is made under
    /// one lock and is ignored after disposal.
    /// </summary>
    private sealed class GeometryTransformProgress : IDisposable
    {
        private readonly object _progressLock = new object();
        private readonly Stopwatch _lastUpdate = new();
        private bool _disposed;
        private ProgressMessage _progressMessage;

        /// <summary>
        /// Total number of transforms left
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// Current transform operation
        /// </summary>
        public int Current { get; private set; }

        /// <summary>
        /// Indicates whether the screen progress is actively being shown
        /// </summary>
        public bool IsActive => _progressMessage?.IsShowing == true || _progressMessage?.IsShowRequested == true && _progressMessage?.IsHideRequested != true;

        /// <summary>
        /// The disposed flag is set under the lock so only the first call disposes the message,
        /// which happens outside the lock.
        /// </summary>
        public void Dispose()
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
            }

            _progressMessage?.DisposeAsync().AsTask().SafeFireAndForget();
            _progressMessage = null;
        }

        public void AddCount(int count)
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                Total += count;
            }
            SendProgress();
        }

        /// <summary>
        /// Increments are ignored while there is no total.
        /// </summary>
        public void Increment()
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                if (Total <= 0)
                    return;
                Current += 1;
            }
            SendProgress();
        }

        /// <summary>
        /// Hides and drops the message, so the next progress or indeterminate call creates a new
        /// one.
        /// </summary>
        public void Reset()
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                Total = 0;
                Current = 0;
                _progressMessage?.Hide().SafeFireAndForget();
                _progressMessage = null;
            }
        }

        /// <summary>
        /// An existing message is kept as it is; only a missing one is created and shown.
        /// </summary>
        public void ShowIndeterminate()
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                if (_progressMessage == null)
                {
                    _progressMessage = new ProgressMessage();
                    _progressMessage.Show().SafeFireAndForget();
                }
            }
        }

        public event EventHandler TransformComplete;

        /// <summary>
        /// Negative totals are clamped to zero and the done count restarts; a zero total sends no
        /// progress.
        /// </summary>
        public void UpdateTotal(int total)
        {
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                Total = Math.Max(total, 0);
                Current = 0;
                if (Total <= 0)
                    return;
            }
            SendProgress();
        }

        /// <summary>
        /// Percentage is done / total × 100, truncated. Example: 3 of 8 gives 37. At 100 the
        /// message is hidden unless indeterminate, the counts reset and completion is raised; other
        /// updates are throttled to one per ProgressUpdateThrottle milliseconds.
        /// </summary>
        private void SendProgress()
        {
            bool complete = false;
            lock (_progressLock)
            {
                if (_disposed)
                    return;
                Progress progress = Current < 0 || Total <= 0 ? Progress.Indeterminate : Progress.Determinate((int)((double)Current / Total * 100));

                if (progress.ProgressPercentage >= 100)
                {
                    if (_progressMessage?.Progress.IsIndeterminate != true)
                        _progressMessage?.Hide().SafeFireAndForget();
                    Total = 0;
                    Current = 0;
                    complete = true;
                }
                if (_progressMessage == null)
                {
                    _progressMessage = new ProgressMessage();
                    _progressMessage.UpdateProgress(progress);
                    _progressMessage.Show().SafeFireAndForget();
                    _lastUpdate.Restart();
                }
                else if (!_lastUpdate.IsRunning || _lastUpdate.Elapsed.TotalMilliseconds > ProgressUpdateThrottle)
                {
                    _progressMessage.UpdateProgress(progress);
                    _lastUpdate.Restart();
                }
            }

            if (!complete)
                return;

            // The completion event is raised after the lock is released.
            TransformComplete?.Invoke(this, EventArgs.Empty);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Managed cleanup runs first: DisposeAsyncCore disposes the cluster channel's cancellation
        // source, which the synchronous channel dispose in Dispose(true) would then cancel.
        Dispose(true);
        await DisposeAsyncCore(true).ConfigureAwait(false);
#pragma warning disable CA1816
        // Finalization is suppressed because both disposal paths have already run.
        GC.SuppressFinalize(this);
#pragma warning restore CA1816
    }

    /// <summary>
    /// Subclasses can override this to add asynchronous cleanup; the base disposes the cluster
    /// channel.
    /// </summary>
    protected virtual async Task DisposeAsyncCore(bool disposing)
    {
        await _clusterChannel.DisposeAsync();
    }
    
    /// <summary>
    /// These limits are static, so they are shared by every instance and the constructor's
    /// assignments change them for all.
    /// </summary>
    public static int ClusteringGeometryLimit { get; set; } = 200;
    /// <summary>
    /// Minimum milliseconds between progress message updates.
    /// </summary>
    public static int ProgressUpdateThrottle { get; set; } = 80;
    public static int MapGeometryLimit { get; set; } = 1000;
    ILogger IMapViewModel.Logger => Logger;
    
    /// <summary>
    /// Cluster algorithm <see cref="ClusterGeometry"/>
    /// </summary>
    /// <param name="ZoomLevel">Zoom level at time of evalutation</param>
    /// <param name="ViewportCount">Number of geometry items within the current viewport</param>
    private record ClusterInfo(GeographicBoundingBox ViewportBounds, double? ZoomLevel, int ViewportCount);
}
