/*
 * Backs a map screen. It holds the displayed screen geometry in a DynamicData source list, tracks
 * the geographic extent that geometry covers, and follows GNSS positions from the geolocator to
 * keep a current location and optionally auto-track it. The constructor wires everything
 * reactively: geometry changes flow through a bound read-only collection into
 * OnScreenGeometryChanged, settings streams feed the unit system and coordinate format, and
 * position events update CurrentLocation and then raise CenterOnGps while auto-tracking. Adding
 * geometry widens the extent, while removing geometry clears it so the next append rebuilds it
 * from all geometry once loading has finished. Mouse edit and manual capture exclude each other,
 * with GPS as the fallback, and the active mode is reported through LastEditMode. Subscriptions
 * are tied to the view model with DisposeWith, and Dispose detaches the plain event handlers.
 */
using System; using ObservablePropertyAttribute = CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using GARRINIX; using GARRINIX.Devices;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.Units;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galsanex.Model;
using Galsanex.ViewModel.Map.GeometrySelectionTools;

namespace Galsanex.ViewModel.Map
{
	public partial class MapViewModel : 
		ViewModelBase, 
		IMapViewModel, 
		ICurrentLocation
    {
        /// <summary>
        /// Kept so the lazily created LocationSourceHud can be given the same logger factory.
        /// </summary>
        readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Formatted text of CenterPoint, recomputed whenever the center, coordinate format or unit
        /// system changes; see the constructor.
        /// </summary>
        readonly ReadOnlyObservableProperty<string> _centerPointFormattedDisplay;
        /// <summary>
        /// Generated AutoTrack property. While it is true, each received position raises
        /// CenterOnGps when CanAutoTrack allows it, and switching it on raises CenterOnGps once.
        /// </summary>
        [ObservableProperty, ReactiveProperty] bool autoTrack;

        #region Private Fields

        MapTileLayerSource _baseMapLayerSource;
        bool _canCaptureManual;
        bool _canMouseEdit;
        AsyncRelayCommand _centerOnGeolocatorPosition;
        Point2D _centerPoint;
        GnssPosition _currentLocation;
        bool _isDisposed;
        bool _isLoaded;
        bool _isLoading;
        bool _isManualCapture;
        bool _isMouseEdit;
        AsyncRelayCommand _manualEditCommand;
        /// <summary>
        /// Null until geometry with bounds has been measured, and null again after ResetExtent; the
        /// Min/Max latitude and longitude properties read from it.
        /// </summary>
        GeographicBoundingBox _currentExtent;
        ReadOnlyObservableCollection<ScreenGeometryViewModel> _screenGeometry;
        AsyncRelayCommand _toggleAutoTrackCommand;
        /// <summary>
        /// Starts as None; the ViewContext getter also falls back to None if null is assigned.
        /// </summary>
        ViewContext _viewContext = ViewContext.None;
        AsyncRelayCommand _zoomToExtentCommand;
        readonly ReadOnlyObservableProperty<UnitSystem> _unitSystem;
        readonly ReadOnlyObservableProperty<GeographicPositionFormat> _coordinateDisplayFormat;

        /// <summary>
        /// Created on first access of LocationSourceHud.
        /// </summary>
        LocationSourceHudViewModel _locationSourceHud;

        #endregion Private Fields

        /// <summary>
        /// autoTrack defaults to true, so a new map follows the GPS position unless the caller
        /// passes false.
        /// </summary>
        public MapViewModel(IMapLayerService layers, IGeoLocator geoLocator, IGeometryMeasurements geometryMeasurements, IAppSettings appSettings, IApplication app, ILoggerFactory loggerFactory, bool autoTrack = true)
            : base(loggerFactory)
        {
            // Required services throw ArgumentNullException when null.
            Layers = layers ?? throw new ArgumentNullException(nameof(layers));
            GeoLocator = geoLocator ?? throw new ArgumentNullException(nameof(geoLocator));
            GeometryMeasurements = geometryMeasurements ?? throw new ArgumentNullException(nameof(geometryMeasurements));
            Settings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            App = app ?? throw new ArgumentNullException(nameof(app));
            _loggerFactory = loggerFactory;
            this.autoTrack = autoTrack;
            // The measure session is disposed together with this view model.
            MeasureSession = new Measuring.MeasureSessionViewModel(appSettings, geometryMeasurements, loggerFactory).DisposeWith(this);

            // IsLoading reads this helper, so its LoadingChanged event must be forwarded as an
            // IsLoading change.
            _loadingHelper = new LoadingHelper();
            _loadingHelper.LoadingChanged += OnLoadingHelperChanged;

            // Binds the source list into ScreenGeometry and hands every individual change to
            // OnScreenGeometryChanged, which subclasses can override to react to additions and
            // removals.
            ScreenGeometrySource.Connect()
                .Bind(out _screenGeometry)
                .Subscribe(changes =>
                {
                    foreach (var change in changes)
                    {
                        OnScreenGeometryChanged(change);
                    }
                })
                .DisposeWith(this);

            _unitSystem = Settings.ObserveSettingChanged(s => s.UnitSystem)
                .Select(t => t.Value)
                .AsReadOnlyObservableProperty(this, nameof(UnitSystem))
                .DisposeWith(this);
            // A missing coordinate system settings object falls back to the defaults, so the
            // format stream always has a value to read.
            _coordinateDisplayFormat = Settings.ObserveSettingChanged(s => (s.CoordinateSystemSettings ?? CoordinateSystemSettings.GetDefault()).AngularCoordinateFormat)
                .Select(t => t.Value)
                .AsReadOnlyObservableProperty(this, nameof(CoordinateDisplayFormat))
                .DisposeWith(this);
            // Null centers are filtered out. CombineLatest only produces text once a center, a
            // format and a unit system have each arrived, then re-runs FormatCenterPoint whenever
            // any of the three changes.
            _centerPointFormattedDisplay = CenterPointObservable
                .Where(p => p is not null)
                .CombineLatest(_coordinateDisplayFormat, _unitSystem, FormatCenterPoint)
                .AsReadOnlyObservableProperty(this, nameof(CenterPointFormattedDisplay))
                .DisposeWith(this);

            // IsLoading notifications can fire without the combined value changing, so
            // DistinctUntilChanged keeps only real transitions, and Skip(1) drops the value
            // emitted at subscription so the handler sees changes only.
            IsLoadingObservable
                .DistinctUntilChanged()
                .Skip(1)
                .Subscribe(HandleIsLoadingChanged)
                .DisposeWith(this);
            // Only transitions to true reach the handler. The StartWith value counts, so
            // constructing with autoTrack true raises CenterOnGps once during construction.
            AutoTrackObservable
                .DistinctUntilChanged()
                .Where(enabled => enabled)
                .SubscribeAsync(CenterOnGpsWhenAutoTrackEnabled)
                .DisposeWith(this);
            // Second subscription to PositionChanged, alongside WhenPositionChanges below. This
            // one also re-evaluates tracking after updating the location, and its handler is
            // removed when the subscription is disposed.
            Observable.FromEventPattern<GnssPositionReceivedEventArgs>(AddPositionChangedHandler, RemovePositionChangedHandler)
                .SubscribeAsync(OnPositionReceived)
                .DisposeWith(this);

            // Plain event handlers that Dispose removes again.
            GeoLocator.PositionChanged += WhenPositionChanges;
            Settings.SettingsChanged += OnSettingsChanged;
            Layers.BaseMapLayerUpdated += WhenTileLayerChanges;
            _baseMapLayerSource = Layers.SelectedTileLayer;
            // A last position is only taken over when the geolocator is currently listening.
            _currentLocation = GeoLocator.IsListening ? GeoLocator.LastReceivedPosition : null;
            // Fallback color used when there is no position.
            CurrentLocationColor = _currentLocation?.GetAccuracyColor() ?? "#1face3";
        }

        /// <summary>
        /// Emits the current AutoTrack at subscription and again on each AutoTrack change
        /// notification; each subscriber gets its own stream.
        /// </summary>
        public IObservable<bool> AutoTrackObservable =>
            this.ObservePropertyChanged()
                .Where(x => x.PropertyName == nameof(AutoTrack))
                .Select(_ => AutoTrack)
                .StartWith(AutoTrack);

        /// <summary>
        /// Same pattern as AutoTrackObservable. Because IsLoading also reflects the loading helper,
        /// consumers can receive repeated equal values.
        /// </summary>
        public IObservable<bool> IsLoadingObservable =>
            this.ObservePropertyChanged()
                .Where(x => x.PropertyName == nameof(IsLoading))
                .Select(_ => IsLoading)
                .StartWith(IsLoading);

        /// <summary>
        /// Same pattern; it emits null while no center is set.
        /// </summary>
        public IObservable<Point2D> CenterPointObservable =>
            this.ObservePropertyChanged()
                .Where(x => x.PropertyName == nameof(CenterPoint))
                .Select(_ => CenterPoint)
                .StartWith(CenterPoint);

        /// <summary>
        /// Asks for a typed coordinate, starting from the map center. The entered coordinate
        /// becomes the map center, which manual capture then uses.
        /// </summary>
        protected virtual Task ShowManualCoordinateDialog()
        {
            // Falls back to the extent-based center, then to a default point, so the dialog always
            // has a starting coordinate.
            var center = CenterPoint ?? GetBestCenter() ?? new Point2D();
            // The message takes a 3D point, so a plain 2D center is given an elevation of 0.
            var message = new ManualCoordinateMessage(center as Point3D ?? new Point3D(center.X, center.Y, 0));
            message.AfterHidden(async m =>
            {
                // A null result leaves the map unchanged.
                if (m.ResultCoordinate is null)
                {
                    return;
                }

                // AutoTrack is turned off first so later position updates do not raise CenterOnGps
                // and pull the map away from the entered coordinate. Both assignments raise
                // property changes and run on the UI thread.
                await App.InvokeOnUIAsync(() =>
                {
                    AutoTrack = false;
                    CenterPoint = m.ResultCoordinate;
                }).ConfigureAwait(false);
            });
            return message.Show();
        }

        public IApplication App { get; }
        public Measuring.MeasureSessionViewModel MeasureSession { get; }
        /// <summary>
        /// Uses the C# field keyword as backing storage.
        /// </summary>
        public bool CanSelectMultiSelectMode { get; set => SetProperty(ref field, value); }

        protected virtual void OnLoadingHelperChanged(object sender, EventArgs e)
        {
            // Forwards helper changes as an IsLoading change, which also feeds
            // IsLoadingObservable.
            OnPropertyChanged(nameof(IsLoading));
        }
        
        GeometryEditMode _lastEditMode = GeometryEditMode.Gps;
        
        public GeometryEditMode LastEditMode
        {
            get => _lastEditMode;
            private set
            {
                if (SetProperty(ref _lastEditMode, value))
                {
                    // Only actual changes are reported, together with whether the geolocator was
                    // listening at that moment.
                    App.TrackEvent("geometry_edit_mode_changed", new Dictionary<string, string>
                    {
                        { "mode", value.ToString() },
                        { "gps", GeoLocator.IsListening.ToString() }
                    });
                }
            }
        }
        
        [ReactiveProperty]
        public bool IsLoading
        {
            // True while either the protected flag is set or the loading helper reports loading.
            get => _isLoading || _loadingHelper.Loading;
            protected set => SetProperty(ref _isLoading, value);
        }

        int _heading;
        public int Heading 
        { 
            get => _heading; 
            set => SetProperty(ref _heading, value); 
        }

        readonly LoadingHelper _loadingHelper;
        /// <summary>
        /// Delegates to the loading helper, whose state IsLoading includes.
        /// </summary>
        public IDisposable EnableLoading() => _loadingHelper.EnableLoading();

        /// <summary>
        /// Built on first access and disposed with this view model.
        /// </summary>
        public LocationSourceHudViewModel LocationSourceHud => _locationSourceHud ??= new LocationSourceHudViewModel(GeoLocator, Settings, GeometryMeasurements, App, _loggerFactory).DisposeWith(this);

        public IGeometryMeasurements GeometryMeasurements { get; }
        public UnitSystem UnitSystem => _unitSystem.Value;
        public GeographicPositionFormat CoordinateDisplayFormat => _coordinateDisplayFormat.Value;

        public MapTileLayerSource BaseMapLayerSource
        {
            get => _baseMapLayerSource;
            set
            {
                // A null selection is stored locally but not pushed to the layer service. If
                // setting the layer makes the service raise BaseMapLayerUpdated,
                // WhenTileLayerChanges assigns the same value back, SetProperty returns false, and
                // the round trip ends.
                if (SetProperty(ref _baseMapLayerSource, value) && value is not null)
                {
                    Layers.SelectedTileLayer = value;
                }
            }
        }

        public bool CanMouseEdit
        {
            get => _canMouseEdit;
            set => SetProperty(ref _canMouseEdit, value);
        }

        public AsyncRelayCommand CenterOnGeolocatorPositionCommand =>
            _centerOnGeolocatorPosition ??= new AsyncRelayCommand(async () =>
            {
                // Without a listening geolocator the GNSS configuration prompt is shown first.
                // Centering still proceeds afterwards with whatever CurrentLocation holds then,
                // which can be null.
                if (!GeoLocator.IsListening)
                {
                    GnssConfigurationMessage message = new();
                    await message.Show().ConfigureAwait(false);
                }
                // CenterPoint is set before CenterOnGps is raised so handlers can read the updated
                // center.
                await App.InvokeOnUIAsync(async () =>
                {
                    CenterPoint = CurrentLocation;
                    await RaiseCenterOnGps().ConfigureAwait(false);
                }).ConfigureAwait(false);
            });

        public string CenterPointFormattedDisplay => _centerPointFormattedDisplay.Value;

        public bool HasExtentCoordinates
        {
            get
            {
                // No extent at all means no coordinates.
                if (CurrentExtent is null)
                {
                    return false;
                }

                // An extent whose latitude bounds are both exactly 0 is treated as empty as well.
                if (MinLatitude is 0.0 && MaxLatitude is 0.0)
                {
                    return false;
                }
                    
                return true;
            }
        }

        public bool IsLoaded
        {
            get => _isLoaded;
            protected set => SetProperty(ref _isLoaded, value);
        }

        public bool IsMouseEdit
        {
            get => _isMouseEdit;
            set
            {
                // Mouse edit and manual capture exclude each other. Turning mouse edit on clears
                // manual capture, and turning it off falls back to GPS mode only when manual
                // capture is not active.
                if (SetProperty(ref _isMouseEdit, value))
                {
                    if (value)
                    {
                        IsManualCapture = false;
                        LastEditMode = GeometryEditMode.MouseEdit;
                    }
                    else if (!IsManualCapture)
                    {
                        LastEditMode = GeometryEditMode.Gps;
                    }
                }
            }
        }

        public IMapLayerService Layers { get; }

        public AsyncRelayCommand ManualCoordinateCommand =>
            _manualEditCommand ??= new AsyncRelayCommand(ShowManualCoordinateDialog);

        /// <summary>
        /// These are null while CurrentExtent is null; the CurrentExtent setter raises their change
        /// notifications.
        /// </summary>
        public double? MaxLatitude => _currentExtent?.North;

        public double? MaxLongitude => _currentExtent?.East;

        public double? MinLatitude => _currentExtent?.South;

        public double? MinLongitude => _currentExtent?.West;

        public GeographicBoundingBox CurrentExtent
        {
            get => _currentExtent;
            set
            {
                // The old extent is kept as PreviousExtent only when one existed, so this setter
                // never overwrites PreviousExtent with null.
                var prev = _currentExtent;
                if (SetProperty(ref _currentExtent, value))
                {
                    if (prev is not null)
                        PreviousExtent = prev;
                    
                    OnPropertyChanged(nameof(MaxLatitude));
                    OnPropertyChanged(nameof(MaxLongitude));
                    OnPropertyChanged(nameof(MinLatitude));
                    OnPropertyChanged(nameof(MinLongitude));
                }
            }
        }

        /// <summary>
        /// Last non-null extent, set by the CurrentExtent setter and by ResetExtent.
        /// </summary>
        internal GeographicBoundingBox? PreviousExtent { get; private set; }

        public bool ShowAutoTrack
        {
            // Reads as on only when tracking is possible, so the toggle shows off while there is
            // no location even if AutoTrack is true.
            get => CanAutoTrack() && AutoTrack;
            set
            {
                // When the toggle already shows on, the chosen value is applied directly. When it
                // shows off, only a request to turn it on is acted upon.
                if (ShowAutoTrack)
                {
                    //go ahead and apply the value that was selected
                    AutoTrack = value;
                }
                else if(value)
                {
                    //the selected one changed, so let's attempt to change auto track too!
                    if (this as ISearchableMapViewModel is { } map)
                    {
                        // A searchable map drops its selected record and all selected items before
                        // tracking starts.
                        map.SelectedRecord = null;
                        map.ClearAllSelectedItems();
                    }

                    // If AutoTrack was off, it is enabled and mouse edit stops. If it was already
                    // on but CanAutoTrack failed, CenterOnGps is raised again instead.
                    if (!AutoTrack)
                    {
                        AutoTrack = true;
                        IsMouseEdit = false;
                    }
                    else
                    {
                        //already enabled, but hasn't been set yet
                        //center on gps to try and fix the issue
                        RaiseCenterOnGps().SafeFireAndForget(Logger);
                    }
                }
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The base notification goes first; ShowAutoTrack is then refreshed because it derives
            // from AutoTrack.
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(AutoTrack))
            {
                OnPropertyChanged(nameof(ShowAutoTrack));
            }
        }

        public bool ShowCenterOnGps
        {
            get
            {
                // Requires both a location and a listening geolocator.
                if (CurrentLocation is null)
                    return false;

                return GeoLocator.IsListening;
            }
        }

        public AsyncRelayCommand ToggleAutoTrackCommand =>
            _toggleAutoTrackCommand ??= new AsyncRelayCommand(async () =>
            {
                // Without a listening geolocator the configuration prompt appears. If AutoTrack
                // was off, the command then stops; if it was on, it is switched off below.
                if (!GeoLocator.IsListening)
                {
                    GnssConfigurationMessage message = new();
                    await message.Show().ConfigureAwait(false);
                    if (!AutoTrack)
                    {
                        return;
                    }
                }

                AutoTrack = !AutoTrack;
            });

        public AsyncRelayCommand ZoomToExtentCommand =>
            _zoomToExtentCommand ??= new AsyncRelayCommand(TryZoomToExtent);

        protected virtual Task TryZoomToExtent()
        {
            // Tracking is turned off first so the next position update does not recenter on GPS
            // after the zoom.
            AutoTrack = false;
            RaiseZoomToExtentRequest();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Single source of displayed geometry; ScreenGeometry is the bound read-only view of it.
        /// </summary>
        protected SourceList<ScreenGeometryViewModel> ScreenGeometrySource { get; } = new();

        public GnssPosition? CurrentLocation
        {
            get
            {
                // A stored location wins. Otherwise the geolocator's last position is used while
                // it is listening, else null.
                if (_currentLocation is not null)
                {
                    return _currentLocation;
                }
                else if (GeoLocator?.IsListening == true)
                {
                    return GeoLocator.LastReceivedPosition;
                }

                return null;
            }
            set
            {
                if (SetProperty(ref _currentLocation, value))
                {
                    // ShowCenterOnGps and the location color both derive from the location, so
                    // they are refreshed here.
                    OnPropertyChanged(nameof(ShowCenterOnGps));
                    CurrentLocationColor = value?.GetAccuracyColor() ?? "#1face3";
                }
            }
        }

        public bool IsDisposed
        {
            get => _isDisposed;
            set => SetProperty(ref _isDisposed, value);
        }

        public ViewContext ViewContext
        {
            get => _viewContext ?? ViewContext.None;
            set => _viewContext = value;
        }

        public IAppSettings Settings { get; }
        public IGeoLocator GeoLocator { get; }

        /// <summary>
        /// Read straight from settings, unlike UnitSystem, which comes from the observed setting
        /// stream; OnSettingsChanged raises its change.
        /// </summary>
        public UnitSystem Units => Settings.UnitSystem;

        public virtual ReadOnlyObservableCollection<ScreenGeometryViewModel> ScreenGeometry => _screenGeometry;

        [ReactiveProperty]
        public Point2D CenterPoint
        {
            get => _centerPoint;
            set => SetProperty(ref _centerPoint, value);
        }

        /// <summary>
        /// Null by default and overridable.
        /// </summary>
        public virtual Point2D? ProjectPosition => null;

        public bool IsManualCapture
        {
            get => _isManualCapture;
            set
            {
                if (SetProperty(ref _isManualCapture, value))
                {
                    OnManualCaptureChanged();
                }
            }
        }

        public bool CanCaptureManual
        {
            get => _canCaptureManual;
            set
            {
                // Losing the ability to capture manually also ends any active manual capture.
                if (SetProperty(ref _canCaptureManual, value))
                {
                    if (!value)
                    {
                        IsManualCapture = false;
                    }
                }
            }
        }

        public MapCustomizationOptions MapCustomizationOptions => Settings.MapCustomizationOptions;

        AsyncRelayCommand _showMapRotateCommand;

        public AsyncRelayCommand ShowMapRotateCommand => _showMapRotateCommand ??= new(ShowMapRotate);

        private Task ShowMapRotate() => new MapRotateOptionsMessage(this).Show();

        [ObservableProperty]
        public partial string CurrentLocationColor { get; private set; }

        ILogger IMapViewModel.Logger => Logger;

        #region Public Events

        /// <summary>
        /// Raised by auto-tracking, the center command and ShowAutoTrack when the map should center
        /// on the GPS position.
        /// </summary>
        public event EventHandler<AsyncEventArgs>? CenterOnGps;

        public async Task RaiseCenterOnGps() => await CenterOnGps.InvokeAsync(this, new()).ConfigureAwait(false);

        public void AddGeometry(IEnumerable<ScreenGeometryViewModel> geometryToAdd)
        {
            // Materialized once because the items are enumerated twice: once for the extent and
            // once for the source list.
            var viewModels = geometryToAdd as IList<ScreenGeometryViewModel> ?? geometryToAdd.ToList();
            // The extent is widened before the items are added. If no extent exists yet,
            // AppendToExtent rebuilds it from the geometry already in the source and then includes
            // these items.
            UpdateExtent(viewModels);
            ScreenGeometrySource.AddRange(viewModels);
        }

        public void AddGeometry(ScreenGeometryViewModel geometry)
        {
            // Uses the geometry's bounding box; a null box leaves all four edges to the current
            // extent.
            AppendToExtent(geometry);
            ScreenGeometrySource.Add(geometry);
        }

        public void DeselectWithin(IMapGeometrySelection selectionTool)
        {
            // Only clears selection, and unlike SelectWithin it does not expand cluster markers
            // into their items.
            IEnumerable<ScreenGeometryViewModel>? selectableCollection = GetSelectableGeometry();
            if (selectableCollection is null)
            {
                return;
            }

            foreach (var geometry in selectableCollection)
            {
                if (selectionTool.IsWithin(geometry))
                    geometry.IsSelected = false;
            }
        }

        public Point2D? GetBestCenter()
        {
            // The midpoint of the extent comes first. Example: south 10, north 20, west 30 and
            // east 50 give X 40 and Y 15, with X as longitude.
            if (MinLatitude.HasValue && MinLongitude.HasValue && MaxLatitude.HasValue && MaxLongitude.HasValue)
            {
                var latitude = (MaxLatitude.Value + MinLatitude.Value) / 2;
                var longitude = (MaxLongitude.Value + MinLongitude.Value) / 2;
                return new Point2D(longitude, latitude);
            }

            // The fallbacks, in order, are the current center, the bottom-left corner of the first
            // geometry, the stored location, and finally the geolocator's last position while it
            // is listening.
            if (CenterPoint is not null)
            {
                return CenterPoint;
            }

            if (ScreenGeometry?.Count > 0)
            {
                var bottomLeft = ScreenGeometry.FirstOrDefault()?.GetBottomLeft();
                if (bottomLeft is not null)
                {
                    return bottomLeft;
                }
            }

            if (CurrentLocation is not null)
            {
                return CurrentLocation;
            }

            if (GeoLocator?.LastReceivedPosition is not null && GeoLocator.IsListening)
            {
                return GeoLocator.LastReceivedPosition;
            }

            return null;
        }

        public void InvalidateExtent()
        {
            // Rebuilding is skipped until geometry has loaded and while loading is in progress, so
            // the extent is not computed from a partial set.
            if (!IsLoaded || IsLoading)
            {
                return;
            }

            // Recomputes from all geometry, replacing the current extent rather than widening it.
            UpdateExtent(GetAllScreenGeometry(), true);
        }

        public bool IsSelectable(ScreenGeometryViewModel geometry)
        {
            var collection = GetSelectableGeometry();
            return collection?.Contains(geometry) == true;
        }

        public bool RemoveGeometry(ScreenGeometryViewModel vm)
        {
            // A missing item is logged and leaves the extent untouched.
            var removed = ScreenGeometrySource.Remove(vm);
            if (!removed)
            {
                Logger.LogWarning($"Failed to find {vm.Label} in screen geometry to remove");
                return false;
            }

            // Removal can shrink the extent, which appending cannot express, so the extent is
            // cleared and rebuilt on the next append.
            ResetExtent();

            return true;
        }

        public void RemoveGeometry(IEnumerable<ScreenGeometryViewModel> itemsToRemove)
        {
            ScreenGeometrySource.RemoveMany(itemsToRemove);
            ResetExtent();
        }

        public void ReplaceGeometry(ScreenGeometryViewModel original, ScreenGeometryViewModel destination)
        {
            ScreenGeometrySource.Replace(original, destination);
        }

        public virtual void SelectWithin(IMapGeometrySelection selectionTool, bool append)
        {
            IEnumerable<ScreenGeometryViewModel>? selectableCollection = GetSelectableGeometry();
            if (selectableCollection is null)
            {
                return;
            }

            bool changedAny = false;

            foreach (var geometry in selectableCollection)
            {
                bool is_within = selectionTool.IsWithin(geometry);
                // This reduces to is_within || !append: geometry inside the tool is always
                // selected, and geometry outside is deselected only when not appending. Example:
                // with append true, an outside item keeps its current selection.
                bool update_required = is_within || (!append && !is_within);

                if (update_required)
                {
                    changedAny |= UpdateGeometrySelection(geometry, is_within);
                }
            }

            // Subclasses are notified only if some cluster item went from unselected to selected.
            if (changedAny)
            {
                OnClusterItemSelectionChanged();
            }

        }

        /// <summary>
        /// Updates the selection state for a geometry view model. For cluster markers, this updates
        /// the selection state of the contained items.
        /// </summary>
        /// <param name="geometry">The geometry to update.</param>
        /// <param name="isSelected">The selection state to set.</param>
        /// <returns>True if a cluster item became selected, otherwise false.</returns>
        private bool UpdateGeometrySelection(ScreenGeometryViewModel geometry, bool isSelected)
        {
            // Cluster markers are not selected themselves; their items are.
            if (geometry is ClusterMarkerViewModel clusterMarker)
            {
                return UpdateClusterSelection(clusterMarker, isSelected);
            }

            geometry.IsSelected = isSelected;
            return false;
        }

        /// <summary>
        /// Updates the selection state for all items within a cluster.
        /// </summary>
        /// <param name="clusterMarker">The cluster marker containing the items to update.</param>
        /// <param name="isSelected">The selection state to set on all cluster items.</param>
        /// <returns>True if a cluster item became selected, otherwise false.</returns>
        private bool UpdateClusterSelection(ClusterMarkerViewModel clusterMarker, bool isSelected)
        {
            var changed = false;

            foreach (var clusterItem in clusterMarker.ClusterItems)
            {
                // changed latches to true at the first item that was unselected; deselecting never
                // sets it.
                if (isSelected && !changed)
                {
                    changed = !clusterItem.IsSelected;
                }

                clusterItem.IsSelected = isSelected;
            }

            return changed;
        }

        protected virtual void OnClusterItemSelectionChanged()
        {
        }

        public event EventHandler ZoomToExtentRequested;

        protected internal virtual void RaiseZoomToExtentRequest()
        {
            ZoomToExtentRequested?.Invoke(this, EventArgs.Empty);
        }

        protected internal void ResetExtent()
        {
            // Writes the field directly, so the CurrentExtent setter and its Min/Max notifications
            // are bypassed; PreviousExtent is kept here instead.
            if (_currentExtent is not null)
            {
                Logger.LogDebug("Resetting extent");
                PreviousExtent = _currentExtent;
            }
            _currentExtent = null;
        }

        #endregion Public Events

        #region Protected Methods

        protected virtual bool CanAutoTrack()
        {
            // By default, tracking needs a known location.
            return CurrentLocation is not null;
        }

        protected override void Dispose(bool disposing)
        {
            // Position, settings and layer handlers are detached, geometry items are disposed
            // before the source list, and ScreenGeometry is set to null.
            base.Dispose(disposing);
            if (disposing)
            {
                if(GeoLocator is not null)
                {
                    GeoLocator.PositionChanged -= WhenPositionChanges;
                }
                IsDisposed = true;
                IsLoading = false;
                ScreenGeometrySource.Items.ForEach(i => i.TryDispose());
                ScreenGeometrySource.Dispose();
                _screenGeometry = null;
                Settings.SettingsChanged -= OnSettingsChanged;
                Layers.BaseMapLayerUpdated -= WhenTileLayerChanges;
                Logger.LogDebug("Cleaned up map view model");
            }
        }

        /// <summary>
        /// Used by InvalidateExtent; overriding it changes what the rebuilt extent covers.
        /// </summary>
        protected virtual IEnumerable<ScreenGeometryViewModel> GetAllScreenGeometry()
        {
            return ScreenGeometrySource.Items;
        }

        /// <summary>
        /// Used by selection. A null result turns SelectWithin and DeselectWithin into no-ops and
        /// makes IsSelectable return false.
        /// </summary>
        protected virtual IEnumerable<ScreenGeometryViewModel>? GetSelectableGeometry()
        {
            return ScreenGeometry;
        }

        protected virtual void OnIsLoadingChanged(bool value)
        {
        }

        protected virtual void OnManualCaptureChanged()
        {
            if (IsManualCapture)
            {
                IsMouseEdit = false;
                LastEditMode = GeometryEditMode.ManualTarget;
            }
            else if (!IsMouseEdit)
            {
                LastEditMode = GeometryEditMode.Gps;
            }
        }

        protected virtual void OnScreenGeometryChanged(Change<ScreenGeometryViewModel> change)
        {
            // IsLoaded becomes true at the first change that leaves geometry in the source outside
            // of loading; nothing here resets it.
            if (ScreenGeometrySource.Count > 0 && !IsLoading)
            {
                IsLoaded = true;
            }
        }

        protected void UpdateExtent(IEnumerable<ScreenGeometryViewModel> viewModelsAdded, bool reset = false)
        {
            if (reset)
            {
                ResetExtent();
            }

            // Start values sit at the opposite ends of the valid ranges, so the first geometry's
            // bounds replace them. east gathers the smallest X and west the largest X, matching
            // the argument order of the calls below.
            double north = -90;
            double south = 90;
            double west = -180;
            double east = 180;
            bool any = false;

            //min/max stuff taken from here
            // https://stackoverflow.com/a/24058891
            foreach (var vmAdd in viewModelsAdded)
            {
                //Don't include extents from the saved position marker
                if (!vmAdd.ExcludeFromExtentAndHitTest)
                {
                    // Geometry without computable bounds does not contribute to the extent.
                    if (vmAdd.GetBottomLeft() is not { } min || vmAdd.GetTopRight() is not { } max)
                    {
                        continue;
                    }

                    if (east.Equals(0) || min.X < east)
                    {
                        east = min.X;
                    }

                    if (south.Equals(0) || min.Y < south)
                    {
                        south = min.Y;
                    }

                    if (west.Equals(0) || max.X > west)
                    {
                        west = max.X;
                    }

                    if (north.Equals(0) || max.Y > north)
                    {
                        north = max.Y;
                    }

                    any = true;
                }
            }

            // We can't do these if none were actually in the list. Doing so can cause NaN to be passed to the extent.
            if (!any)
            {
                return;
            }

            if (reset)
            {
                // With reset the extent is replaced; otherwise it is merged with the current one.
                // Example: bounds X 30..50 and Y 10..20 become south 10, west 30, north 20, east
                // 50.
                SetCurrentExtent(south, east, north, west);
                return;
            }
            AppendToExtent(south, east, north, west);

        }

        protected void AppendToExtent(ScreenGeometryViewModel geoTrait)
        {
            AppendToExtent(geoTrait.BoundingBox);
        }

        protected void AppendToExtent(GeographicBoundingBox? boundingBox)
        {
            AppendToExtent(boundingBox?.South, boundingBox?.West, boundingBox?.North, boundingBox?.East);
        }

        protected void AppendToExtent(GeoSpatialTraitData geoTrait)
        {
            // Takes Enumerable Min and Max over all values and merges the outermost edges into the
            // extent.
            var minWest = geoTrait.Values.Min(m => m.MinX);
            var minSouth = geoTrait.Values.Min(m => m.MinY);
            var maxNorth = geoTrait.Values.Max(m => m.MaxY);
            var maxEast = geoTrait.Values.Max(m => m.MaxX);
            AppendToExtent(minSouth, minWest, maxNorth, maxEast);
        }

        protected void AppendToExtent(double? newSouth, double? newWest, double? newNorth, double? newEast)
        {
            double? true_south = null;
            double? true_west = null;
            double? true_north = null;
            double? true_east = null;

            // With no extent, a full rebuild is tried first. If that is skipped or finds no
            // bounds, nothing is appended.
            if (CurrentExtent is null)
            {
                InvalidateExtent();
                if (CurrentExtent is null)
                {
                    Logger.LogWarning("Cannot append to an extent that does not exist");
                    return;
                }
            }

            // Each edge takes the further-out of the new and current value, and a null or NaN new
            // edge keeps the current one. Example: current S10 W30 N20 E50 and new S5 W40 N25 E45
            // give S5 W30 N25 E50.
            if (newWest is not null && !double.IsNaN(newWest.Value))
            {
                true_west = Math.Min(newWest.Value, MinLongitude ?? newWest.Value);
            }

            if (newSouth is not null && !double.IsNaN(newSouth.Value))
            {
                true_south = Math.Min(newSouth.Value, MinLatitude ?? newSouth.Value);
            }

            if (newNorth is not null && !double.IsNaN(newNorth.Value))
            {
                true_north = Math.Max(newNorth.Value, MaxLatitude ?? newNorth.Value);
            }

            if (newEast is not null && !double.IsNaN(newEast.Value))
            {
                true_east = Math.Max(newEast.Value, MaxLongitude ?? newEast.Value);
            }

            // All other values are NaN
            true_west ??= MinLongitude;
            true_south ??= MinLatitude;
            true_north ??= MaxLatitude;
            true_east ??= MaxLongitude;

            SetCurrentExtent(true_south, true_west, true_north, true_east);
        }

        protected void SetCurrentExtent(double? south, double? west, double? north, double? east)
        {
            // Any null or NaN edge leaves the extent as it is.
            if (south is null || double.IsNaN(south.Value))
                return;
            if (west is null || double.IsNaN(west.Value))
                return;
            if (north is null || double.IsNaN(north.Value))
                return;
            if (east is null || double.IsNaN(east.Value))
                return;

            CurrentExtent = new GeographicBoundingBox(south.Value, west.Value, north.Value, east.Value);
        }

        protected void SetCurrentExtent(Point2D bottomLeft, Point2D topRight)
        {
            // Unions the two corners with the current extent: the smaller X is passed as west and
            // the larger X as east.
            var true_east = Math.Min(bottomLeft.X, MinLongitude ?? bottomLeft.X);
            var true_south = Math.Min(bottomLeft.Y, MinLatitude ?? bottomLeft.Y);
            var true_north = Math.Max(topRight.Y, MaxLatitude ?? topRight.Y);
            var true_west = Math.Max(topRight.X, MaxLongitude ?? topRight.X);
            SetCurrentExtent(true_south, true_east, true_north, true_west);
        }

        protected virtual void WhenPositionChanges(object sender, GnssPositionReceivedEventArgs e)
        {
            // Only updates the location; tracking is handled by the observable subscription in the
            // constructor.
            UpdateCurrentLocation(e.Position);
        }

        protected virtual void OnSettingsChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(Units));
            OnPropertyChanged(nameof(MapCustomizationOptions));
            if (Settings.MapGeometryLimit is not null)
            {
                // Assigned on SearchableMapViewModel rather than on this instance.
                SearchableMapViewModel.MapGeometryLimit = Settings.MapGeometryLimit.Value;
            }
		}

		#endregion Protected Methods

		#region Private Methods

		private async Task InvalidateCurrentPositionTracking()
        {
            // ShowAutoTrack depends on CurrentLocation through CanAutoTrack, so it is refreshed on
            // every position.
            OnPropertyChanged(nameof(ShowAutoTrack));
            if (AutoTrack && CanAutoTrack())
            {
                await RaiseCenterOnGps().ConfigureAwait(false);
            }
        }

        private void UpdateCurrentLocation(GnssPosition? position)
        {
            if(position is null)
            {
                // A lost position marks the last fix invalid. The location is kept while the
                // geolocator still listens and dropped otherwise.
                if(CurrentLocation is not null)
                {
                    CurrentLocation.FixQuality = FixQuality.Invalid;
                    CurrentLocation.FixType = FixType.NotAvailable;
                    CurrentLocation = GeoLocator.IsListening ? CurrentLocation : null;
                }
            }
            else
            {
                CurrentLocation = position;
            }
        }

        private void WhenTileLayerChanges(object sender, EventArgs e)
        {
            BaseMapLayerSource = Layers.SelectedTileLayer;
        }

        private void AddPositionChangedHandler(EventHandler<GnssPositionReceivedEventArgs> handler)
        {
            GeoLocator.PositionChanged += handler;
        }

        private void RemovePositionChangedHandler(EventHandler<GnssPositionReceivedEventArgs> handler)
        {
            GeoLocator.PositionChanged -= handler;
        }

        private async Task OnPositionReceived(EventPattern<GnssPositionReceivedEventArgs> pattern)
        {
            UpdateCurrentLocation(pattern.EventArgs.Position);
            await InvalidateCurrentPositionTracking();
        }

        private void HandleIsLoadingChanged(bool loading)
        {
            Logger.LogDebug($"MAP IsLoading: {loading} count: {ScreenGeometry?.Count}");
            OnIsLoadingChanged(loading);
        }

        private Task CenterOnGpsWhenAutoTrackEnabled(bool autoTrackEnabled)
        {
            // The argument is always true here because the stream filters on it.
            return RaiseCenterOnGps();
        }

        private string FormatCenterPoint(Point2D position, GeographicPositionFormat format, UnitSystem unitSystem)
        {
            // Format and unit system are not passed on. They are parameters so that CombineLatest
            // re-runs this method when either setting changes.
            return GeometryMeasurements.GetDisplayValue(position, GeometryDisplayOptions.Default);
        }

        #endregion Private Methods
    }
}
