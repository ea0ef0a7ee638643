/*
 * Backs the map tab of a workspace. It wraps an EditableWorkspaceMap, which the caller may pass in
 * or which is built here from the app's service container. It tunes the map's search view model so
 * that every query returns only records that carry geospatial data, with no sort and at most the
 * map geometry limit. Changes to the map's properties are turned into change notices for the GPS
 * and mapping flags that bindings read. On show, it loads the map and, once per instance, offers a
 * GPS connection dialog for an empty map, then centres the map on the first position received.
 * Back navigation unwinds the active feature, label edits and the selection, and Dispose removes
 * every subscription made in the constructor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceMapViewModel : WorkspaceTabViewModel, ISearchableWorkspace
{
    #region Fields

    /// <summary>
    /// Set when the GPS prompt is shown, or on the first show of a map that already has content. It
    /// is never cleared, so the prompt appears at most once for each instance.
    /// </summary>
    private bool _gpsConnectPromptShown;
    /// <summary>
    /// Only CreateMapViewModel assigns this. When the caller supplies a map it stays null, and
    /// OnShow then skips both the GPS prompt and the centring.
    /// </summary>
    private IGeolocationManager _locationManager;

    #endregion

    /// <summary>
    /// On the MapImportApp platform the toolbar gets only search, export and layers. Every other
    /// platform also gets import, the project editor and GPS management.
    /// </summary>
    public WorkspaceMapViewModel(IWorkspaceHost host, EditableWorkspaceMap? map = null)
        : base(WorkspaceType.Map, host, host.App.Platform == ApplicationPlatform.MapImportApp
            ? [
                WorkspaceToolbarItems.Search,
                WorkspaceToolbarItems.Export,
                WorkspaceToolbarItems.Layers
            ]
            :
            [
                WorkspaceToolbarItems.Search,
                WorkspaceToolbarItems.Export,
                WorkspaceToolbarItems.Layers,
                WorkspaceToolbarItems.Import,
                WorkspaceToolbarItems.ProjectEditor,
                WorkspaceToolbarItems.ManageGps
            ])
    {
        Map = map ?? CreateMapViewModel(host);

        // SearchViewModel reads through to Map, so Map must be assigned before these lines run.
        // The limit set here matches the cap that OnPreviewSearch applies, and the total count is
        // still fetched when that cap cuts off the results.
        SearchViewModel.FetchTotalResultCountIfLimitHit = true;
        SearchViewModel.CanSort = false;
        SearchViewModel.CanShowColumnSelector = false;
        SearchViewModel.Limit = SearchableMapViewModel.MapGeometryLimit;
        SearchViewModel.PreviewSearch += OnPreviewSearch;
        SearchViewModel.PropertyChanged += OnSearchViewModelPropertyChanged;
        SearchViewModel.SearchComplete += OnSearchComplete;
        SearchViewModel.FilterOptions.AppliedFiltersChanged += OnAppliedFiltersChanged;

        // Every handler attached here is detached again in Dispose.
        Map.LabelManager.IsLabelEditChanged += OnLabelEditingChanged;
        Map.PropertyChanged += OnMapPropertyChanged;
    }

    /// <summary>
    /// This should not be used to control positions received callback (UI updates).  Use IGeoLocator.IsListening
    /// </summary>
    public bool IsGpsAccuracyVisible
    {
        // True while GPS mapping is active or whenever the map's geolocator is listening. A
        // missing geolocator counts as not listening.
        get
        {
            if (IsGpsMappingActive)
            {
                return true;
            }
            else if (Map.GeoLocator?.IsListening ?? false)
            {
                return true;
            }

            return false;
        }
    }

    public bool IsGpsMappingActive
    {
        get
        {
            // Needs all three: a feature being mapped, manual capture off and a geolocator that is
            // listening. A null geolocator gives false.
            if (!IsMappingActive)
            {
                return false;
            }

            if (Map.IsManualCapture)
            {
                return false;
            }

            if (Map.GeoLocator?.IsListening != true)
            {
                return false;
            }

            return true;
        }
    }

    public bool IsMappingActive
    {
        get
        {
            return Map.HasActiveMapFeature;
        }
    }

    /// <summary>
    /// Checks the host's current workspace type, not this instance. Any map-type workspace in front
    /// of the host gives true.
    /// </summary>
    public bool IsMapVisible
    {
        get
        {
            if (Host.CurrentWorkspace is not { } current)
            {
                return false;
            }

            if (current.Type != WorkspaceType.Map)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The backing `field` is updated through SetProperty, so a change notice is raised only when
    /// the value actually changes.
    /// </summary>
    public double BottomChromeHeight
    {
        get { return field; }
        set { SetProperty(ref field, value); }
    }

    /// <summary>
    /// Hides the base Map with the editable type. This view model reads every map member through
    /// it.
    /// </summary>
    public new EditableWorkspaceMap Map { get; }

    public new ScreenChangeMessage Message
    {
        // The `as` cast yields null when the host's message is of another type, even though the
        // result is marked non-null.
        get { return (Host.Message as ScreenChangeMessage)!; }
    }

    public ContextualRecordTypesViewModel ContextualRecordTypes
    {
        get { return Host.ContextualRecordTypes; }
    }

    public AsyncRelayCommand ShowGnssConfigCommand
    {
        // The command is created on first access and reused after that. The same applies to every
        // command property in this class.
        get { return _showGnssConfigCommand ??= new AsyncRelayCommand(ShowGnssConfig); }
    }
    private AsyncRelayCommand _showGnssConfigCommand;

    public AsyncRelayCommand ShowMapLayersCommand
    {
        get { return _showMapLayersCommand ??= new AsyncRelayCommand(ShowMapLayers); }
    }
    private AsyncRelayCommand _showMapLayersCommand;

    /// <summary>
    /// The sub text is appended only after a search has set RecordCount. With DisplayText "Map" and
    /// SubText "(12)" the result is "Map (12)"; before any count exists it is just "Map".
    /// </summary>
    public override string SmartDisplayText
    {
        get
        {
            if (SearchViewModel.RecordCount.HasValue
                && !string.IsNullOrEmpty(SubText))
            {
                return $"{DisplayText} {SubText}";
            }
            else
            {
                return DisplayText;
            }
        }
    }

    public bool ShowSearchOptions { get; set; } = true;

    /// <summary>
    /// Enter manual capture mode.  This intercepts live GPS position updates and allows a user to conduct after-the-fact mapping
    /// by tapping on the screen to set vertices for the new feature
    /// </summary>
    public AsyncRelayCommand ToggleManualCaptureCommand
    {
        get { return _toggleManualCaptureCommand ??= new AsyncRelayCommand(ToggleManualCapture); }
    }
    private AsyncRelayCommand _toggleManualCaptureCommand;

    public SearchViewModel SearchViewModel
    {
        get => Map.SearchViewModel;
    }

    public AsyncRelayCommand ToggleMouseEditCommand
    {
        get { return _toggleMouseEditCommand ??= new AsyncRelayCommand(ToggleMouseEdit); }
    }
    private AsyncRelayCommand _toggleMouseEditCommand;

    public AsyncRelayCommand ToggleMultiSelectCommand
    {
        get { return _toggleMultiSelectCommand ??= new AsyncRelayCommand(ToggleMultiSelectionMode); }
    }
    private AsyncRelayCommand _toggleMultiSelectCommand;

    private Task ToggleMultiSelectionMode()
    {
        Map.IsMultiSelectMode = !Map.IsMultiSelectMode;
        return Task.CompletedTask;
    }

    private Task ToggleMouseEdit()
    {
        Map.IsMouseEdit = !Map.IsMouseEdit;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports true whenever OnNavigateBack has something to unwind: an active feature, a selected
    /// record or label editing.
    /// </summary>
    public override bool CanNavigateBack()
    {
        if (Map.ActiveMapFeature is not null)
        {
            return true;
        }

        if (Map.SelectedRecord != null)
        {
            return true;
        }

        if (Map.LabelManager.IsLabelEditEnabled)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// One back press handles every pending state. The active feature's cancel is awaited first,
    /// then label edits are cancelled, then the selection is cleared. Each branch marks the args as
    /// handled.
    /// </summary>
    public override async Task OnNavigateBack(BackNavigationArgs args)
    {
        if (Map.ActiveMapFeature is not null)
        {
            args.Handled = true;
            await Map.ActiveMapFeature.CancelCommand.ExecuteAsync(null);
        }

        if (Map.LabelManager.IsLabelEditEnabled)
        {
            Map.LabelManager.CancelLabelEdits();
            args.Handled = true;
        }

        if (Map.SelectedRecord != null)
        {
            args.Handled = true;
            Map.SelectedRecord = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Map is disposed here even when the caller supplied it, so this view model takes
        // ownership of any map passed to the constructor.
        base.Dispose(disposing);

        if (disposing)
        {
            SearchViewModel.PreviewSearch -= OnPreviewSearch;
            SearchViewModel.PropertyChanged -= OnSearchViewModelPropertyChanged;
            SearchViewModel.SearchComplete -= OnSearchComplete;
            SearchViewModel.FilterOptions.AppliedFiltersChanged -= OnAppliedFiltersChanged;
            Map.LabelManager.IsLabelEditChanged -= OnLabelEditingChanged;
            Map.PropertyChanged -= OnMapPropertyChanged;
            Map.Dispose();
        }
    }

    protected override async Task OnShow(bool isReshow)
    {
        // Viewport filters are hidden again on every show, as well as whenever the applied filters
        // change.
        SearchViewModelExtensions.HideViewportFilters(SearchViewModel);

        // The map reloads when the host's contextual record types have been replaced, or when it
        // is neither loaded nor loading. This avoids starting a second load while one is already
        // running.
        if (Map.ContextualRecordTypes != Host.ContextualRecordTypes
            || (!Map.IsLoaded && !Map.IsLoading))
        {
            await Map.Load(Host.ContextualRecordTypes).ConfigureAwait(false);
        }

        if (isReshow)
        {
            // A reshow forces the search to run again, so records changed while the tab was hidden
            // appear on the map.
            await SearchViewModel.InvalidateSearch(force: true);
        }

        // An empty viewport with no search results is treated as a new map.
        if (Map.ViewportScreenGeometry.Count == 0
            && SearchViewModel.SearchResultsSource.Count == 0)
        {
            // New map, show gps dialog to connect to a receiver
            var geoLocation = _locationManager;
            // The prompt needs a location manager that has no position yet, is not listening and
            // has not prompted before.
            if (geoLocation is not null
                && (geoLocation.LastReceivedPosition is null
                    && geoLocation.IsListening == false
                    && _gpsConnectPromptShown == false))
            {
                Logger.LogDebug($"Showing connect GPS because map is empty");
                _gpsConnectPromptShown = true;

                // Both handlers are attached before the dialog is shown, and OnGpsConfigHidden
                // detaches both of them. A position that arrives while the dialog is open can
                // therefore centre the map at once.
                var configVM = new GnssConfigurationMessage();
                configVM.Hidden += OnGpsConfigHidden;
                geoLocation.PositionChanged += OnInitialPositionReceived;
                await configVM.Show().ConfigureAwait(false);
            }
            else if (geoLocation?.LastReceivedPosition is not null
                && Map.CenterPoint != geoLocation.LastReceivedPosition)
            {
                await App.InvokeOnUIAsync(async () =>
                {
                    Map.CenterPoint = geoLocation.LastReceivedPosition;
                    await Map.RaiseCenterOnGps().ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
        }
        else
        {
            // On the first show of a map with content, the view zooms to the data's extent. This
            // also marks the prompt as done, so a later empty state does not trigger it.
            if (!isReshow)
            {
                Map.RaiseZoomToExtentRequest();
                _gpsConnectPromptShown = true;
            }
        }
    }

    /// <summary>
    /// Resolves the map's dependencies from the app's service container. It also stores the
    /// geolocation manager in _locationManager, which the GPS prompt flow depends on.
    /// </summary>
    private EditableWorkspaceMap CreateMapViewModel(IWorkspaceHost host)
    {
        var services = host.App.Ioc;
        var loggerFactory = services.Get<ILoggerFactory>();
        _locationManager = services.Get<IGeolocationManager>();

        var map = new EditableWorkspaceMap(host, services.Get<IMapLayerService>(), _locationManager, host.Storage,
            host.App, services.Get<Model.IAppSettings>(), services.Get<IGeometryMeasurements>(), loggerFactory);

        return map;
    }

    private bool HasFilterChangesBeyondViewPort(RecordQuery modifiedQuery, RecordQuery lastSearch)
    {
        // Check for added/removed record type filters
        if (modifiedQuery.RecordTypeFilters?.Length != lastSearch.RecordTypeFilters?.Length)
        {
            return true;
        }

        // Check for added/removed "regular" filters
        bool matchesExcludingViewport = modifiedQuery.Matches(lastSearch,
            includeLimit: true,
            traitFilterFilterOut: null);

        if (!matchesExcludingViewport)
        {
            return true;
        }

        // Check for new filters other than ViewportFilterOption
        var newViewportFilters = (modifiedQuery.TraitFilters?.Where(t => t.GetType() != typeof(ViewportFilterOption)) ?? []);

        var lastViewportFilters = (lastSearch.TraitFilters?.Where(t => t.GetType() != typeof(ViewportFilterOption)) ?? []);

        var addedViewportFilters = newViewportFilters
            .Except(lastViewportFilters);

        if (addedViewportFilters.Any())
        {
            return true;
        }

        // Check record type filters for new additions
        if (modifiedQuery.RecordTypeFilters is not null)
        {
            if (lastSearch.RecordTypeFilters is null)
            {
                return true;
            }

            var addedTypes = modifiedQuery.RecordTypeFilters
                .Except(lastSearch.RecordTypeFilters);

            if (addedTypes.Any())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ignored while this tab is not selected.
    /// </summary>
    private void OnAppliedFiltersChanged(object sender, AsyncEventArgs e)
    {
        if (IsSelected == false)
        {
            return;
        }

        SearchViewModelExtensions.HideViewportFilters(SearchViewModel);
    }

    /// <summary>
    /// Runs when the GPS dialog closes. If the receiver is already listening and has a position,
    /// the map is centred on it. It then detaches itself and the initial-position handler, so later
    /// positions no longer move the map.
    /// </summary>
    private async void OnGpsConfigHidden(object sender, AsyncEventArgs e)
    {
        if (_locationManager.IsListening
            && _locationManager.LastReceivedPosition != null)
        {
            // Gps turned on and receiving while the configuration was open.
            // (OnInitialPositionReceived has not been called)
            await e.HandleAsync(async () =>
            {
                await App.InvokeOnUIAsync(async () =>
                {
                    Map.CenterPoint = _locationManager.LastReceivedPosition;
                    await Map.RaiseCenterOnGps().ConfigureAwait(false);
                });
            }).ConfigureAwait(false);
        }

        if (sender is GnssConfigurationMessage configMessage)
        {
            configMessage.Hidden -= OnGpsConfigHidden;
        }

        _locationManager.PositionChanged -= OnInitialPositionReceived;
    }

    /// <summary>
    /// A null position means the signal was lost. The handler stays attached until the first real
    /// position, then detaches and centres the map on it; UI errors are logged rather than thrown.
    /// </summary>
    private void OnInitialPositionReceived(object sender, GnssPositionReceivedEventArgs e)
    {
        if (e.Position == null)
        {
            // Position lost signal
            return;
        }

        _locationManager.PositionChanged -= OnInitialPositionReceived;

        App.InvokeOnUIAsync(async () =>
        {
            Map.CenterPoint = e.Position;
            await Map.RaiseCenterOnGps().ConfigureAwait(false);
        }).SafeFireAndForget(Logger);
    }

    /// <summary>
    /// Hides the host's default toolbar options while label editing is on, and restores them when
    /// it ends.
    /// </summary>
    private void OnLabelEditingChanged(object sender, EventArgs e)
    {
        Host.ShowDefaultToolbarOptions = !Map.LabelManager.IsLabelEditEnabled;
    }

    /// <summary>
    /// Turns map property changes into change notices for the derived flags on this view model. A
    /// change in the active feature also updates the host's tab strip and workspace selector, which
    /// depend on whether mapping is active.
    /// </summary>
    private void OnMapPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EditableWorkspaceMap.HasActiveMapFeature):
                OnPropertyChanged(nameof(IsMappingActive));
                OnPropertyChanged(nameof(IsGpsMappingActive));
                OnPropertyChanged(nameof(IsGpsAccuracyVisible));
                Host.RaisePropertyChanged(nameof(IWorkspaceHost.ShowSelectableWorkspaces));
                Host.RaisePropertyChanged(nameof(IWorkspaceHost.IsTabStripVisible));
                break;

            case nameof(EditableWorkspaceMap.IsManualCapture):
            case nameof(EditableWorkspaceMap.CurrentLocation):
                OnPropertyChanged(nameof(IsGpsMappingActive));
                OnPropertyChanged(nameof(IsGpsAccuracyVisible));
                break;
        }
    }

    /// <summary>
    /// Runs before each search and rewrites the query. The query gains a filter that keeps only
    /// records with geospatial data, unless an equal filter is already present. Sorting is cleared
    /// and the limit is capped: a null limit, or one of 5000 above a limit of 1000, becomes 1000,
    /// while a smaller limit is kept.
    /// </summary>
    private void OnPreviewSearch(object sender, PreviewSearchArgs e)
    {
        var query = e.Query;

        // Only include records that have a GeoSpatial value
        var filters = query.TraitFilters?.ToList() ?? [];

        var geoSpatialFilter = new TraitFilter(null, null)
        {
            TraitDataType = DataType.GeoSpatial,
            Comparison = Comparison.IsNotNullOrEmpty,
            ChainLogic = LogicOperator.Or
        };

        if (!filters.Contains(geoSpatialFilter))
        {
            filters.Add(geoSpatialFilter);
        }
        else
        {
            Logger.LogWarning("Query already contained a filter that will restrict to GeoSpatial data");
        }

        // The query is a record, so `with` builds a new instance. Only assigning it back to
        // e.Query passes the change on to the search.
        query = query with { TraitFilters = [.. filters], SortOption = null };

        if (!query.Limit.HasValue || query.Limit > SearchableMapViewModel.MapGeometryLimit)
        {
            Logger.LogDebug($"Reducing query limit from {query.Limit} to {SearchableMapViewModel.MapGeometryLimit}");
            query = query with { Limit = SearchableMapViewModel.MapGeometryLimit };
        }

        e.Query = query;

        // IsBusy goes true here and is reset when the search view model reports that IsSearching
        // has changed.
        IsBusy = true;
    }

    private void OnSearchComplete(object sender, AfterSearchCompleteEventArgs e)
    {
        UpdateTabSubTextWithCount(SearchViewModel);
    }

    private void OnSearchViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change on the search view model copies IsSearching into IsBusy, not only
        // changes to IsSearching itself.
        IsBusy = SearchViewModel.IsSearching;

        if (e.PropertyName == nameof(SearchViewModel.RecordCount))
        {
            UpdateTabSubTextWithCount(SearchViewModel);
        }
    }

    /// <summary>
    /// Each call creates a new dialog. Unlike the OnShow prompt, it attaches no position handlers.
    /// </summary>
    private Task ShowGnssConfig()
    {
        var showGnssConfig = new GnssConfigurationMessage();
        return showGnssConfig.Show();
    }

    private Task ShowMapLayers()
    {
        return Map.ShowMapLayerSelector();
    }

    /// <summary>
    /// Switches between live GPS vertices and tap-to-place capture. The change flows back through
    /// OnMapPropertyChanged to refresh the GPS flags.
    /// </summary>
    private Task ToggleManualCapture()
    {
        Map.IsManualCapture = !Map.IsManualCapture;
        return Task.CompletedTask;
    }
}
