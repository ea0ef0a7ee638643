/*
 * Connects a Google Map on Android to the shared map view model. It builds the marker, polygon,
 * polyline and circle managers once and hands them to the point, cluster, label, polygon,
 * polyline, location and graticule objects that draw through them. Camera callbacks flow from
 * CameraListener into UpdatePositioning and out to every camera-aware element. Touch, marker,
 * polygon and polyline callbacks flow from MapInteractionListener into hit tests and then into tap
 * events or click commands. RepositionMap, SetPadding and SetBaseMapLayer drive the camera,
 * padding and background. Dispose detaches the listeners before disposing the drawing objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils;
using Android.Gms.Maps.Utils.Collections;
using Android.Views;
using AsyncAwaitBestPractices;
using GARRINIX.Units;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using MapTileSource = Galsanex.ViewModel.Map.MapTileSource;
using Point2D = GARRINIX.Geometry.Point2D;
using Polygon = Android.Gms.Maps.Model.Polygon;
using Polyline = Android.Gms.Maps.Model.Polyline;
using Marker = Android.Gms.Maps.Model.Marker;
using UnitSystem = LorroMex.Units.UnitSystem;
using Galsanex.ViewModel.Utility;
using Xamarin.Forms.Internals;
using AngularPositionFormat = Galsanex.ViewModel.AngularPositionFormat;
using Galsanex.Droid;
using GARRINIX.Positioning;

namespace Galsanex.Droid.Map;

/// <summary>
/// Manages the objects used to display <see cref="SmartMapView"/> annotations on Android.
/// </summary>
internal sealed class SmartMapElementManager : IDisposable
{
    /// <summary>
    /// A LatLng at latitude 0 and longitude 0.
    /// </summary>
    internal static readonly LatLng DefaultPosition = new(0, 0);

    #region Z-Index Constants

    /// <summary>
    /// Google Maps draws overlays with a higher z-index on top. From the bottom up, the order is:
    /// online base map 100, offline base map 200, graticule 300, polygons 400, polylines 500,
    /// clusters 600, location 700, points 800, labels 900 and the selected item 1000.
    /// </summary>
    public const float ClusterMarkerZIndex = 600f;
    public const float GraticuleZIndex = 300f;
    public const float LabelMarkerZIndex = 900f;
    public const float LocationMarkerZIndex = 700f;
    public const float OfflineBaseMapZIndex = 200f;
    public const float OnlineBaseMapZIndex = 100f;
    public const float PointMarkerZIndex = 800f;
    public const float PolygonZIndex = 400f;
    public const float PolylineZIndex = 500f;
    public const float SelectedItemIndex = 1000f;

    #endregion

    /// <summary>
    /// Shared by both location markers, so it is disposed only after they are.
    /// </summary>
    private readonly CircleManager _circleManager;
    /// <summary>
    /// Receives OnCameraChange and OnCameraIdle in insertion order. The scale and bounds
    /// calculators are added first, so they are notified before the graticule layer that was given
    /// them in the constructor.
    /// </summary>
    private readonly List<ICameraAware> _cameraAwareElements = [];
    private readonly GoogleMap _googleMap;
    private readonly GraticuleLayer _graticuleLayer;
    /// <summary>
    /// Every entry is assigned the same theme on each UpdateTheme call.
    /// </summary>
    private readonly List<IAppThemeAware> _themeAwareElements = [];
    /// <summary>
    /// Shared by the point, cluster, label, polygon and polyline collections, so IsLoading and
    /// LoadingChanged reflect all five of them.
    /// </summary>
    private readonly LoadingHelper _loadingHelper;
    private readonly MapScaleCalculator _mapScaleCalculator;
    private readonly SmartMapView _mapView;
    /// <summary>
    /// Draws a location marker for the device's current position.
    /// </summary>
    private readonly MyLocationMarker _myLocation;
    private readonly OfflineLayerCollection _offlineLayerCollection;
    /// <summary>
    /// A collection of points being displayed on the map.
    /// </summary>
    private readonly PointCollection _pointCollection;
    /// <summary>
    /// A collection of clusters being displayed on the map.
    /// </summary>
    private readonly ClusterCollection _clusterCollection;
    /// <summary>
    /// A collection of labels being displayed on the map.
    /// </summary>
    private readonly LabelCollection _labelCollection;
    /// <summary>
    /// A collection of polygons being displayed on the map.
    /// </summary>
    private readonly PolygonCollection _polygonCollection;
    /// <summary>
    /// Draws <see cref="_polygonCollection"/> items on the map.
    /// </summary>
    private readonly PolygonManager _polygonManager;
    /// <summary>
    /// A collection of polylines being displayed on the map.
    /// </summary>
    private readonly PolylineCollection _polylineCollection;
    /// <summary>
    /// Shared with the graticule layer, which draws its lines through it as well.
    /// </summary>
    private readonly PolylineManager _polylineManager;
    /// <summary>
    /// Draws markers on the <see cref="_googleMap"/>
    /// </summary>
    private readonly SmartMarkerManager _smartMarkerManager;
    /// <summary>
    /// Draws a location marker for the current target position.
    /// </summary>
    private readonly MyLocationMarker _targetLocation;

    /// <summary>
    /// Sum of the left and right padding in pixels, written by SetPadding and read when
    /// RepositionMap fits rotated bounds.
    /// </summary>
    private double _horizontalMapPadding;
    /// <summary>
    /// Sum of the top and bottom padding in pixels, written by SetPadding.
    /// </summary>
    private double _verticalMapPadding;

    /// <summary>
    /// If a base map is configured on an Android device, it is rendered as a tile overlay.
    /// </summary>
    private BaseMapLayer? _baseMapOverlay;
    /// <summary>
    /// The position built by the last RepositionMap call whose camera change may still be in
    /// flight. It is cleared by AnimateCameraCallback.OnFinish, by a non-animated move, and by the
    /// bounds-only path. While it is set, values a caller leaves unchanged are taken from it
    /// instead of from the mid-animation camera.
    /// </summary>
    private CameraPosition? _pendingCameraPosition;
    /// <summary>
    /// The last bounds fitted together with a bearing. RepositionMap compares against it, so
    /// repeating the same bounds and bearing does not refit the camera.
    /// </summary>
    private LatLngBounds? _lastMapRotationBounds;

    /// <exception cref="System.ArgumentNullException"><paramref name="googleMap" /> or <paramref name="mapView" /> is null.</exception>
    public SmartMapElementManager(GoogleMap googleMap, SmartMapView mapView, Context context)
    {
        // The context is not null-checked here; it is passed straight to the location markers,
        // graticule and marker collections.
        _googleMap = googleMap ?? throw new ArgumentNullException(nameof(googleMap));
        _mapView = mapView ?? throw new ArgumentNullException(nameof(mapView));
        _loadingHelper = new LoadingHelper();

        // Built before the graticule layer, which takes both this calculator and the bounds
        // calculator as inputs.
        _mapScaleCalculator = new MapScaleCalculator(googleMap, mapView);
        _cameraAwareElements.Add(_mapScaleCalculator);

        var mapBoundCalculator = new MapBoundsCalculator(googleMap, mapView);
        _cameraAwareElements.Add(mapBoundCalculator);

        // The drawing managers are created before any collection or marker that draws through
        // them.
        _smartMarkerManager = new SmartMarkerManager(googleMap);
        _polygonManager = new PolygonManager(googleMap);
        _polylineManager = new PolylineManager(googleMap);
        _circleManager = new CircleManager(googleMap);

        // The target marker gets a null marker manager and an extra string argument, unlike
        // _myLocation below.
        _targetLocation = new MyLocationMarker(context, _circleManager, null, "#4CF1F8E9");

        _cameraAwareElements.Add(_targetLocation);
        _themeAwareElements.Add(_targetLocation);

        _myLocation = new MyLocationMarker(context, _circleManager, _smartMarkerManager);
        _cameraAwareElements.Add(_myLocation);
        _themeAwareElements.Add(_myLocation);

        _graticuleLayer = new GraticuleLayer(context, _polylineManager, _smartMarkerManager, _mapScaleCalculator, mapBoundCalculator);
        _cameraAwareElements.Add(_graticuleLayer);
        _themeAwareElements.Add(_graticuleLayer);

        _pointCollection = new PointCollection(context, _smartMarkerManager, _loadingHelper);
        _themeAwareElements.Add(_pointCollection);

        // Vertex clicks bypass the tap events and run the vertex's click command directly. Dispose
        // removes this handler.
        _pointCollection.EditVertexClicked += WhendEditVertexClicked;

        _clusterCollection = new ClusterCollection(context, _smartMarkerManager, _loadingHelper);
        _themeAwareElements.Add(_clusterCollection);

        _labelCollection = new LabelCollection(context, _smartMarkerManager, _loadingHelper);
        _themeAwareElements.Add(_labelCollection);

        _polygonCollection = new PolygonCollection(_polygonManager, _loadingHelper);
        _cameraAwareElements.Add(_polygonCollection);

        _polylineCollection = new PolylineCollection(_polylineManager, _loadingHelper);
        _cameraAwareElements.Add(_polylineCollection);

        _offlineLayerCollection = new OfflineLayerCollection(googleMap);

        // One listener instance serves the idle, move and move-started callbacks, so its
        // stopwatches and last known position cover all three.
        var cameraListener = new CameraListener(this);
        googleMap.SetOnCameraIdleListener(cameraListener);
        googleMap.SetOnCameraMoveListener(cameraListener);
        googleMap.SetOnCameraMoveStartedListener(cameraListener);

        // A single instance handles the touch interception and every click callback. This lets the
        // polygon and polyline click handlers read the touch position and tolerance recorded when
        // the touch began.
        var mapEventListener = new MapInteractionListener(this);
        _pointCollection.SetOnMarkerClickListener(mapEventListener);
        _polygonCollection.SetOnPolygonClickListener(mapEventListener);
        _polylineCollection.SetOnPolylineClickListener(mapEventListener);
        _clusterCollection.SetOnMarkerClickListener(mapEventListener);
        _labelCollection.SetOnMarkerClickListener(mapEventListener);
        mapView.SetOnInterceptTouchEventListener(mapEventListener);
        googleMap.SetOnMarkerClickListener(mapEventListener);
        googleMap.SetOnMapClickListener(mapEventListener);
    }

    /// <summary>
    /// Bearing, Bounds, Position, Tilt and Zoom are a snapshot of the camera taken by
    /// UpdatePositioning; SetPadding also refreshes Bounds. They are default values until the first
    /// camera callback.
    /// </summary>
    public float Bearing { get; private set; }
    public LatLngBounds? Bounds { get; private set; }
    /// <summary>
    /// Gets whether or not the manager is loading any geometry.
    /// </summary>
    public bool IsLoading => _loadingHelper?.Loading ?? false;
    public LatLng Position { get; private set; }
    /// <summary>
    /// The currently active application theme.
    /// </summary>
    public AppTheme Theme { get; private set; }
    public float Tilt { get; private set; }
    public float Zoom { get; private set; }
    
    #region IDisposable

    public void Dispose()
    {
        // Listeners are detached first, so no map callback can reach the collections and managers
        // after they are disposed below.
        _googleMap.SetOnCameraIdleListener(null);
        _googleMap.SetOnCameraMoveListener(null);
        _googleMap.SetOnCameraMoveStartedListener(null);
        _pointCollection.SetOnMarkerClickListener(null);
        _clusterCollection.SetOnMarkerClickListener(null);
        _labelCollection.SetOnMarkerClickListener(null);
        _polygonCollection.SetOnPolygonClickListener(null);
        _polylineCollection.SetOnPolylineClickListener(null);
        _mapView.SetOnInterceptTouchEventListener(null);
        _googleMap.SetOnMarkerClickListener(null);
        _googleMap.SetOnMapClickListener(null);

        _pointCollection.EditVertexClicked -= WhendEditVertexClicked;

        // The base map overlay may be null when SetBaseMapLayer selected a built-in Google map
        // type.
        _baseMapOverlay?.Dispose();
        _graticuleLayer?.Dispose();
        _polygonCollection?.Dispose();
        _polylineCollection?.Dispose();
        _myLocation?.Dispose();
        _targetLocation?.Dispose();
        _pointCollection?.Dispose();
        _clusterCollection?.Dispose();
        _labelCollection?.Dispose();
        _polygonManager?.Dispose();
        _polylineManager?.Dispose();
        _circleManager?.Dispose();
        _smartMarkerManager?.Dispose();
    }

    #endregion

    public void BindPoints(IEnumerable<ScreenGeometryViewModel>? points) => _pointCollection.Bind(points);
    
    public void BindClusters(IEnumerable<ScreenGeometryViewModel>? clusters) => _clusterCollection.Bind(clusters);

    public void BindLabels(IEnumerable<ScreenGeometryViewModel>? labels) => _labelCollection.Bind(labels);
    
    public void BindPolygons(IEnumerable<ScreenGeometryViewModel>? polygons) => _polygonCollection.Bind(polygons);

    public void BindPolylines(IEnumerable<ScreenGeometryViewModel>? polylines) => _polylineCollection.Bind(polylines);

    public void BindReferenceLayers(IEnumerable<OfflineLayerOption>? layers) => _offlineLayerCollection.Bind(layers);

    public event EventHandler<ClusterTappedEventArgs>? ClusterTapped;

    public event EventHandler<GeometryTappedEventArgs>? GeometryTapped;

    /// <summary>
    /// Sent when map data is loading.
    /// </summary>
    public event EventHandler LoadingChanged
    {
        // Subscribers attach directly to the shared LoadingHelper, so the sender they receive is
        // that helper, not this manager.
        add => _loadingHelper.LoadingChanged += value;
        remove => _loadingHelper.LoadingChanged -= value;
    }
    
    public event EventHandler<MapClickedEventArgs>? MapClicked;

    public event EventHandler<MapTouchEventArgs>? MapTouch;

    public event EventHandler<MapScaleChangedEventArgs> MapScaleChanged
    {
        // Forwards to the scale calculator, which is notified of camera changes through
        // _cameraAwareElements.
        add => _mapScaleCalculator.MapScaleChanged += value;
        remove => _mapScaleCalculator.MapScaleChanged -= value;
    }

    /// <summary>
    /// Builds at most one camera update from the optional arguments and returns without touching
    /// the camera when nothing differs. There are three outcomes: a full camera position
    /// (optionally fitted to rotated bounds), a plain bounds fit when only unrotated bounds are
    /// given, or no update. With animate false the move is applied at once and nothing stays
    /// pending.
    /// </summary>
    public void RepositionMap(LatLng? target = null, double? zoom = null, double? tilt = null, double? bearing = null, LatLngBounds? bounds = null, bool animate = true)
    {
        // Change detection compares against the live camera, not against _pendingCameraPosition.
        CameraPosition currentPosition = _googleMap.CameraPosition;
        CameraUpdate? cameraUpdate = null;
        
        // Any difference larger than double.Epsilon counts as a change, which in practice is any
        // difference at all.
        bool targetChanged =
            target != null && (
                Math.Abs(currentPosition.Target.Latitude - target.Latitude) > double.Epsilon ||
                Math.Abs(currentPosition.Target.Longitude - target.Longitude) > double.Epsilon);

        bool zoomChanged = zoom.HasValue && Math.Abs(zoom.Value - currentPosition.Zoom) > double.Epsilon;
        bool tiltChanged = tilt.HasValue && Math.Abs(tilt.Value - currentPosition.Tilt) > double.Epsilon;
        bool bearingChanged = bearing.HasValue && Math.Abs(bearing.Value - currentPosition.Bearing) > double.Epsilon;

        bool hasNewBoundsForRotation() =>
            bearing.HasValue
            && bounds != null
            && (_lastMapRotationBounds == null || !LatLngBoundsMatch(bounds, _lastMapRotationBounds));

        // A bounds change alone only counts when a bearing is also given and the bounds differ
        // from the last rotated bounds fit, or no rotated bounds fit has been recorded yet.
        if (targetChanged || zoomChanged || tiltChanged || bearingChanged || hasNewBoundsForRotation())
        {
            // Used only for the rotated bounds zoom below. It falls back to the current bearing
            // when the caller gives none.
            double bearingValue = bearing ?? currentPosition.Bearing;

            var positionBuilder = new CameraPosition.Builder();
            // The bounds center replaces this target further down when bounds are given.
            positionBuilder.Target(target ?? currentPosition.Target);

            // Unchanged values prefer the pending position, so a second call during an animation
            // keeps the first call's target values. For example, if call one animates zoom from 10
            // to 15 and call two passes only a target halfway through, call two reuses zoom 15
            // from the pending position rather than the live 12.5.
            if (zoomChanged)
                positionBuilder.Zoom((float)zoom!.Value);
            else
                positionBuilder.Zoom(_pendingCameraPosition?.Zoom ?? currentPosition.Zoom);

            if (tiltChanged)
                positionBuilder.Tilt((float)tilt!.Value);
            else
                positionBuilder.Tilt(_pendingCameraPosition?.Tilt ?? currentPosition.Tilt);

            if (bearingChanged)
                positionBuilder.Bearing((float)bearing!.Value);
            else
                positionBuilder.Bearing(_pendingCameraPosition?.Bearing ?? currentPosition.Bearing);

            // This branch is also reached when bounds come without a bearing but another value
            // changed. In that case the current bearing is used for the fit. The fitted zoom
            // overrides any zoom the caller passed.
            if (bounds != null)
            {
                positionBuilder.Target(bounds.Center);

                // Recorded even when no bearing was given, so a later call with the same bounds
                // and a bearing is not treated as new bounds.
                _lastMapRotationBounds = bounds;

                Position ConvertLatLngToPosition(LatLng latLng) => new(latLng.Latitude, latLng.Longitude);
                
                var boundsRepresentation = new BoundsCoordinateRepresentation(
                    ConvertLatLngToPosition(bounds.Northeast),
                    ConvertLatLngToPosition(bounds.Southwest),
                    ConvertLatLngToPosition(bounds.Center));

                // Falls back to a density of 1 when the app resources or display metrics are
                // unavailable.
                float screenDensity = Platform.AppContext.Resources?.DisplayMetrics?.Density ?? 1.0f;
                // The view size in pixels, less the stored padding, is divided by the density to
                // give device-independent units for the rotation helper.
                double horizontalPaddingInDeviceIndependentUnits = (_mapView.Width - (_horizontalMapPadding * 2)) / screenDensity;
                double verticalPaddingInDeviceIndependentUnits = (_mapView.Height - _verticalMapPadding) / screenDensity;
                double rotatedBoundsZoomLevel = MapBoundsRotationHelper.GetRotatedBoundsZoomLevel(boundsRepresentation, bearingValue, horizontalPaddingInDeviceIndependentUnits, verticalPaddingInDeviceIndependentUnits);

                positionBuilder.Zoom((float)rotatedBoundsZoomLevel);
            }

            // Stored before the camera call, so OnFinish or the non-animated branch can clear it
            // afterwards.
            _pendingCameraPosition = positionBuilder.Build();

            cameraUpdate = CameraUpdateFactory.NewCameraPosition(_pendingCameraPosition);
        }
        else if (bounds != null && !bearing.HasValue)
        {
            _pendingCameraPosition = null;
            // Fits the bounds with 0 pixels of extra padding; the map padding from SetPadding
            // still applies.
            cameraUpdate = CameraUpdateFactory.NewLatLngBounds(bounds, 0);
        }

        if (cameraUpdate == null)
            return;

        try
        {
            if (animate)
            {
                // Stops any animation in flight first. A stopped animation's callback receives
                // OnCancel, which leaves _pendingCameraPosition holding the position just built.
                _googleMap.StopAnimation();

                // Animates over 200 milliseconds, and the callback clears the pending position
                // when the animation finishes.
                _googleMap.AnimateCamera(cameraUpdate, 200, new AnimateCameraCallback(this));
            }
            else
            {
                _googleMap.MoveCamera(cameraUpdate);
                // MoveCamera applies the update immediately, so nothing remains pending.
                _pendingCameraPosition = null;
            }
        }
        catch (Java.Lang.IllegalStateException ex)
        {
            // Temporary try/catch
            // Can be removed after this bug :https://issuetracker.google.com/issues/36966887 is fixed.
            Log.Warning("SmartMapRenderer", $"MoveToRegion exception: {ex}");
        }
    }

    /// <summary>
    /// Receives the end of an animation started by RepositionMap. Only OnFinish clears the pending
    /// position; OnCancel leaves it in place.
    /// </summary>
    private class AnimateCameraCallback : Java.Lang.Object, GoogleMap.ICancelableCallback
    {
        private readonly SmartMapElementManager _mapElementManager;

        public AnimateCameraCallback(SmartMapElementManager mapElementManager)
        {
            _mapElementManager = mapElementManager;
        }

        public void OnCancel()
        {
        }

        public void OnFinish()
        {
            _mapElementManager._pendingCameraPosition = null;
        }
    }

    public void SetBaseMapLayer(MapTileLayerSource? baseMapLayer)
    {
        // The previous overlay is removed before a new map type or overlay is chosen, so at most
        // one base map overlay exists.
        _baseMapOverlay?.Dispose();
        _baseMapOverlay = null;

        // The three Google sources switch the built-in map type and add no overlay. Every other
        // source, and null, sets MapTypeNone and draws tiles at the online base map z-index.
        if (baseMapLayer?.Source is MapTileSource.GoogleHybrid)
            _googleMap.MapType = GoogleMap.MapTypeHybrid;
        else if (baseMapLayer?.Source is MapTileSource.GoogleRoadmap)
            _googleMap.MapType = GoogleMap.MapTypeNormal;
        else if (baseMapLayer?.Source is MapTileSource.GoogleSatellite)
            _googleMap.MapType = GoogleMap.MapTypeSatellite;
        else
        {
            _googleMap.MapType = GoogleMap.MapTypeNone;
            if (baseMapLayer != null)
                _baseMapOverlay = BaseMapLayer.AddToMap(_googleMap, baseMapLayer, OnlineBaseMapZIndex);
            // We use a basemap for a blank map because the basemap allows us to present a background color that matches the apps theme.
            else
            {
                // The empty provider is coloured from the active app theme at the time of the
                // call.
                _baseMapOverlay = BaseMapLayer.AddToMap(_googleMap, new EmptyTileOverlayProvider(AppThemeHelper.GetThemeSurfaceColor(AppThemeHelper.ActiveTheme))
                {
                    Theme = AppThemeHelper.ActiveTheme
                }, OnlineBaseMapZIndex);
            }
        }

        // The derived theme depends on the overlay or map type chosen above, so it is recomputed
        // here.
        UpdateTheme();
    }

    public void SetCoordinateDisplayFormat(AngularPositionFormat coordinateDisplayFormat) => _myLocation.CoordinateDisplayFormat = coordinateDisplayFormat;

    public void SetGraticuleVisible(bool visible) => _graticuleLayer.IsVisible = visible;

    /// <summary>
    /// Passing null forwards the null to the marker unchanged.
    /// </summary>
    public void SetMyLocation(GnssPosition? position)
    {
        _myLocation.SetLocation(position);
    }

    /// <summary>
    /// Converts padding from device-independent units to pixels, applies it to the map and
    /// refreshes Bounds. For example, Left 16 and Right 16 at density 2.75 give 44 pixels per side
    /// and a stored horizontal sum of 88. Off the main thread the work is queued, so padding and
    /// Bounds change only after this call returns.
    /// </summary>
    public void SetPadding(Thickness padding)
    {
        void SetPadding()
        {
            var density = DeviceDisplay.MainDisplayInfo.Density;

            _horizontalMapPadding = (padding.Left * density) + (padding.Right * density);
            _verticalMapPadding = (padding.Top * density) + (padding.Bottom  * density);

            // Each side is truncated to an int, while the stored sums keep the fractional pixels.
            _googleMap.SetPadding(
                (int)(padding.Left * density),
                (int)(padding.Top * density),
                (int)(padding.Right * density),
                (int)(padding.Bottom * density));

            // Padding changes the visible region, so Bounds is read again from the projection
            // rather than waiting for a camera callback.
            Bounds = _googleMap.Projection.VisibleRegion.LatLngBounds;
        }

        // Google Map objects may only be used on the main thread, hence the marshalling.
        if (MainThread.IsMainThread)
            SetPadding();
        else
            MainThread.BeginInvokeOnMainThread(SetPadding);
    }

    public void SetShowMyLocation(bool showMyLocation)
    {
        _myLocation.IsVisible = showMyLocation;
    }

    public void SetShowTargetLocation(bool showLocation)
    {
        _targetLocation.IsVisible = showLocation;
    }

    public void SetTargetLocation(GnssPosition? position)
    {
        _targetLocation.SetLocation(position);
    }

    public void SetUnitSystem(UnitSystem unitSystem) => _myLocation.UnitSystem = unitSystem;
    
    public event EventHandler<AppThemeChangedEventArgs>? ThemeChanged;
    
    /// <summary>
    /// Derives the map's theme from what is actually drawn. An overlay's dark-background flag wins;
    /// satellite and hybrid count as dark; otherwise the active app theme applies. For example,
    /// switching from roadmap to satellite under a light app theme yields Dark and raises
    /// ThemeChanged once. Calling again reassigns Dark to every element but raises nothing.
    /// </summary>
    public void UpdateTheme()
    {
        AppTheme theme = _baseMapOverlay != null ? 
            _baseMapOverlay.IsDarkBackground ? AppTheme.Dark : AppTheme.Light 
            : _googleMap.MapType switch
            {
                GoogleMap.MapTypeSatellite => AppTheme.Dark,
                GoogleMap.MapTypeHybrid => AppTheme.Dark,
                _ => AppThemeHelper.ActiveTheme
            };

        // Elements are updated on every call, even when the theme did not change, so newly shown
        // elements pick it up.
        _themeAwareElements.ForEach(e => e.Theme = theme);

        if (Theme == theme)
            return;

        Theme = theme;

        ThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(theme));
    }

    /// <summary>
    /// Sent when the user pans or zooms to a new viewport.
    /// </summary>
    public event EventHandler? UserChangedViewport;

    /// <summary>
    /// This event is fired each time that the <see cref="LatLngBounds"/> displayed by these controls changes.
    /// </summary>
    public event EventHandler? ViewportChanged;

    private void RaiseClusterTapped(IEnumerable<ScreenGeometryViewModel> geometries)
    {
        ClusterTapped?.Invoke(this, new ClusterTappedEventArgs(geometries));
    }

    private void RaiseGeometryTapped(ScreenGeometryViewModel geometry)
    {
        GeometryTapped?.Invoke(this, new GeometryTappedEventArgs(geometry));
    }

    private void RaiseMapClicked(LatLng point)
    {
        MapClicked?.Invoke(this, new MapClickedEventArgs(new Position(point.Latitude, point.Longitude)));
    }

    private void RaiseUserChangedViewport() => UserChangedViewport?.Invoke(this, EventArgs.Empty);

    private void RaiseTouchEvent(MapTouchEventArgs args) => MapTouch?.Invoke(this, args);

    /// <summary>
    /// Copies the current camera and visible bounds into the public properties, then raises
    /// ViewportChanged. Handlers therefore see the new values.
    /// </summary>
    private void UpdatePositioning()
    {
        CameraPosition position = _googleMap.CameraPosition;

        Bounds = _googleMap.Projection.VisibleRegion.LatLngBounds;
        Position = position.Target;
        Zoom = position.Zoom;
        Bearing = position.Bearing;
        Tilt = position.Tilt;
        ViewportChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses the single-geometry SelectGeometry, which runs the click command directly and raises
    /// neither GeometryTapped nor ClusterTapped. The event args must carry a vertex with a click
    /// command.
    /// </summary>
    private void WhendEditVertexClicked(object? sender, EditVertexClickEvenArgs e)
    {
        MapInteractionListener.SelectGeometry(e.Vertex!);
    }

    #region Equality

    /// <summary>
    /// A difference below double.Epsilon can only be zero, so all four corner coordinates must be
    /// exactly equal for a match.
    /// </summary>
    private static bool LatLngBoundsMatch(LatLngBounds source, LatLngBounds target)
    {
        if (Math.Abs(source.Southwest.Latitude - target.Southwest.Latitude) < double.Epsilon
            && Math.Abs(source.Southwest.Longitude - target.Southwest.Longitude) < double.Epsilon
            && Math.Abs(source.Northeast.Latitude - target.Northeast.Latitude) < double.Epsilon
            && Math.Abs(source.Northeast.Longitude - target.Northeast.Longitude) < double.Epsilon)
            return true;

        return false;
    }

    #endregion

    /// <summary>
    /// Throttles viewport updates while the camera moves and does a full update when it stops.
    /// _lastViewportPositioningUpdate runs from construction. _lastMoveStart runs only during a
    /// move.
    /// </summary>
    private sealed class CameraListener : Java.Lang.Object, GoogleMap.IOnCameraIdleListener, GoogleMap.IOnCameraMoveListener, GoogleMap.IOnCameraMoveStartedListener
    {
        private readonly SmartMapElementManager _manager;

        /// <summary>
        /// Retains the last state of the camera.
        /// </summary>
        /// <remarks>The lifetime of this field extends beyond the scope of a given <see cref="GoogleMap.IOnCameraIdleListener.OnCameraIdle"/> method.
        /// Therefore, I'm not pooling these resources between callback method invocations. If this object is invalidated before
        /// my code is finished with it, I'll get a "Carrier value is no longer valid" error.</remarks>
        private CameraPosition? _lastKnownPosition;

        /// <summary>
        /// Time since the last UpdatePositioning made by this listener.
        /// </summary>
        private readonly Stopwatch _lastViewportPositioningUpdate = Stopwatch.StartNew();
        /// <summary>
        /// Time since the current move began; it is stopped after each throttled update and on
        /// idle.
        /// </summary>
        private readonly Stopwatch _lastMoveStart = new Stopwatch();

        public CameraListener(SmartMapElementManager elementManager)
        {
            _manager = elementManager;
        }

        /// <summary>
        /// Called when the camera view has finished changing.
        /// </summary>
        public void OnCameraIdle()
        {
            // If no move callback was seen, one is run first, so camera-aware elements get an
            // OnCameraChange before OnCameraIdle.
            if (_lastKnownPosition == null)
                OnCameraMove();

            _manager.UpdatePositioning();
            _manager._cameraAwareElements.ForEach(e => e.OnCameraIdle());

            // Restarting here means a move that begins within one second of idle gets no throttled
            // update until that second has passed.
            _lastViewportPositioningUpdate.Restart();
            _lastMoveStart.Stop();
        }

        /// <summary>
        /// Called repeatedly while the camera view is changing.
        /// </summary>
        public void OnCameraMove()
        {
            // Stop does not reset the elapsed time, so Restart here starts each new measurement
            // from zero.
            if (!_lastMoveStart.IsRunning)
                _lastMoveStart.Restart();


            // If more than one second has passed since the last MapPositioningChanged update,
            // and more than a half second has passed since the current camera move was initiated, raise the event.
            if (_lastViewportPositioningUpdate.ElapsedMilliseconds > 1000 && _lastMoveStart.ElapsedMilliseconds > 500)
            {
                _manager.UpdatePositioning();
                _lastMoveStart.Stop();
                _lastViewportPositioningUpdate.Restart();
            }

            CameraPosition position = _manager._googleMap.CameraPosition;
            // Elements are notified only when the camera actually differs from the previous
            // callback.
            if (!CameraChanged(position))
                return;
            _manager._cameraAwareElements.ForEach(e => e.OnCameraChange(position));
        }

        /// <summary>
        /// Called when the camera view starts to change.
        /// </summary>
        public void OnCameraMoveStarted(int reason)
        {
            // Camera moves started by this manager's own camera calls are excluded. Gestures and
            // other API-initiated moves are reported.
            if (reason != GoogleMap.OnCameraMoveStartedReasonDeveloperAnimation)
                _manager.RaiseUserChangedViewport();
        }

        /// <summary>
        /// Compares with the previous call's position and always stores the new one in the finally
        /// block. The first call after construction reports a change.
        /// </summary>
        private bool CameraChanged(CameraPosition position)
        {
            try
            {
                // Return early because if there is no LastKnownPosition, then the camera has definitely changed.
                if (_lastKnownPosition is null)
                    return true;

                // Otherwise, see if any of the camera parameters have changed ...
                return
                    Math.Abs(_lastKnownPosition.Target.Latitude - position.Target.Latitude) > double.Epsilon ||
                    Math.Abs(_lastKnownPosition.Target.Longitude - position.Target.Longitude) > double.Epsilon ||
                    Math.Abs(_lastKnownPosition.Zoom - position.Zoom) > float.Epsilon ||
                    Math.Abs(_lastKnownPosition.Bearing - position.Bearing) > float.Epsilon ||
                    Math.Abs(_lastKnownPosition.Tilt - position.Tilt) > float.Epsilon;
            }
            finally
            {
                _lastKnownPosition = position;
            }
        }
    }

    /// <summary>
    /// Turns touches and Google Map click callbacks into tap events or click commands.
    /// InterceptTouchEvent records the touch position and a metre tolerance on each down event, and
    /// the later polygon and polyline click handlers reuse them.
    /// </summary>
    private sealed class MapInteractionListener : Java.Lang.Object,
        GoogleMap.IOnMarkerClickListener, GoogleMap.IOnMapClickListener, GoogleMap.IOnPolygonClickListener, GoogleMap.IOnPolylineClickListener, SmartMapView.IOnInterceptTouchEventListener
    {
        /// <summary>
        /// A raw pixel tolerance that is scaled by the display density before use.
        /// </summary>
        private const int LineSelectionToleranceInPixels = 10;

        /// <summary>
        /// Caches the calculation that converts <see cref="LineSelectionToleranceInPixels" /> to device independent units when this object is used on a thread
        /// with no main display preferences.
        /// </summary>
        private static readonly Lazy<int> ScaledLineSelectionToleranceInPixels = new(() => (int)Math.Ceiling(LineSelectionToleranceInPixels * DeviceDisplay.MainDisplayInfo.Density));

        private readonly SmartMapElementManager _elementManager;
        /// <summary>
        /// The ground distance covered by the scaled tolerance, measured horizontally from the last
        /// down position. It is recalculated on each down event and passed to touch events and
        /// polyline hit tests.
        /// </summary>
        private double _selectionToleranceInMeters;
        /// <summary>
        /// The map position of the last down event, or null before any touch.
        /// </summary>
        private LatLng? _touchPosition;

        public MapInteractionListener(SmartMapElementManager elementManager)
        {
            _elementManager = elementManager;
        }

        /// <summary>
        /// Raises MapTouch for the position under the finger. A handled event stops the parent from
        /// intercepting, but only consumes non-Start motions, so a down event still reaches the
        /// map.
        /// </summary>
        public bool OnTouchEvent(MotionEvent ev)
        {
            Android.Graphics.Point ePoint = new((int)ev.GetX(), (int)ev.GetY());
            LatLng point = _elementManager._googleMap.Projection.FromScreenLocation(ePoint);
            var touchMotionType = ToTouchMotionType(ev);

            var eventArgs = new MapTouchEventArgs(new Position(point.Latitude, point.Longitude), touchMotionType, _selectionToleranceInMeters);
            _elementManager.RaiseTouchEvent(eventArgs);

            if (eventArgs.Handled)
            {
                // Disallow the pan/zoom gestures of the map view if we handled the touch event.
                _elementManager._mapView.Parent?.RequestDisallowInterceptTouchEvent(true);

                if (touchMotionType != TouchMotionType.Start)
                    return true;
            }

            return false;
        }

        public bool InterceptTouchEvent(MotionEvent ev)
        {
            Android.Graphics.Point ePoint = new((int)ev.GetX(), (int)ev.GetY());
            LatLng point = _elementManager._googleMap.Projection.FromScreenLocation(ePoint);

            // Only a down event updates the stored position and tolerance; move and up events
            // reuse them.
            if (ev.Action == MotionEventActions.Down)
            {
                _touchPosition = point;
                
                Android.Graphics.Point selectionToleranceOffset = new(ePoint.X + ScaledLineSelectionToleranceInPixels.Value, ePoint.Y);
                LatLng selectionToleranceTarget = _elementManager._googleMap.Projection.FromScreenLocation(selectionToleranceOffset);
                // SphericalUtil returns the great-circle distance in metres between the two
                // projected points.
                _selectionToleranceInMeters = SphericalUtil.ComputeDistanceBetween(_touchPosition, selectionToleranceTarget);
            }

            var touchMotionType = ToTouchMotionType(ev);

            var eventArgs = new MapTouchEventArgs(new Position(point.Latitude, point.Longitude), touchMotionType, _selectionToleranceInMeters);
            _elementManager.RaiseTouchEvent(eventArgs);

            if (eventArgs.Handled)
            {
                // Disallow the pan/zoom gestures of the map view if we handled the touch event.
                // NOTE: This doesn't work when the touch is coming from the WebView.
                _elementManager._mapView.Parent?.RequestDisallowInterceptTouchEvent(true);

                // Returning false for a handled Start keeps the down event flowing so the map can
                // still recognise later clicks.
                if (touchMotionType != TouchMotionType.Start)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Groups Android motion actions into start, move and end. Every other action, including
        /// ones not listed, becomes FeatureDetect.
        /// </summary>
        private static TouchMotionType ToTouchMotionType(MotionEvent ev)
        {
            return ev.Action switch
            {
                MotionEventActions.ButtonRelease or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_BUTTON_RELEASE
                MotionEventActions.Cancel or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_CANCEL
                MotionEventActions.HoverExit or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_HOVER_EXIT
                MotionEventActions.PointerUp or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_POINTER_UP
                MotionEventActions.Pointer1Up or
                MotionEventActions.Pointer2Up or
                MotionEventActions.Up => TouchMotionType.End, // https://developer.android.com/reference/android/view/MotionEvent#ACTION_UP
                MotionEventActions.ButtonPress or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_BUTTON_PRESS
                MotionEventActions.Down or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_DOWN
                MotionEventActions.PointerDown or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_POINTER_DOWN
                MotionEventActions.Pointer1Down or
                MotionEventActions.Pointer2Down or
                MotionEventActions.HoverEnter => TouchMotionType.Start, // https://developer.android.com/reference/android/view/MotionEvent#ACTION_HOVER_ENTER
                MotionEventActions.Move or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_MOVE
                MotionEventActions.HoverMove => TouchMotionType.Move, // https://developer.android.com/reference/android/view/MotionEvent#ACTION_HOVER_MOVE
                MotionEventActions.Mask or
                MotionEventActions.Outside or // https://developer.android.com/reference/android/view/MotionEvent#ACTION_OUTSIDE
                MotionEventActions.PointerIndexMask or
                MotionEventActions.Scroll => TouchMotionType.FeatureDetect, // https://developer.android.com/reference/android/view/MotionEvent#ACTION_SCROLL
                _ => TouchMotionType.FeatureDetect
            };
        }

        public void OnMapClick(LatLng point)
        {
            _elementManager.RaiseMapClicked(point);
        }

        /// <summary>
        /// Hit tests by marker position first, then falls back to matching the marker object.
        /// Returning false lets Google Maps apply its default marker-click behaviour.
        /// </summary>
        public bool OnMarkerClick(Marker marker)
        {
            // DEV NOTE: Google Maps doesn't detect clicks of very big markers, for example, ones that occupy an enter polygon.
            // Therefore, we will first hit test based on marker position, then look for the marker.

            if (_elementManager.Bounds != null && marker.Position != null)
            {
                var ne = new Point2D(_elementManager.Bounds.Northeast.Longitude, _elementManager.Bounds.Northeast.Latitude);
                var sw = new Point2D(_elementManager.Bounds.Southwest.Longitude, _elementManager.Bounds.Southwest.Latitude);
                // Measures the diagonal between the visible corners, so the tolerance is 1 percent
                // of it. For example, a 2000 m diagonal gives 20 m.
                GeoDistance boundsWidth = ne.DistanceTo(sw);
                double selectionTolerance = boundsWidth.Meters * 0.01;
                // Point2D takes longitude first, then latitude, matching the corners above.
                Point2D position = new(marker.Position.Longitude, marker.Position.Latitude);

                var clickableGeometry = new List<ScreenGeometryViewModel>();
                clickableGeometry.AddRange(_elementManager._pointCollection.FindGeometryForPosition(position, selectionTolerance));
                clickableGeometry.AddRange(_elementManager._polygonCollection.FindGeometryForPosition(position, selectionTolerance));
                clickableGeometry.AddRange(_elementManager._polylineCollection.FindGeometryForPosition(position, selectionTolerance));
                clickableGeometry.AddRange(_elementManager._clusterCollection.FindGeometryForPosition(position, selectionTolerance));
                clickableGeometry.AddRange(_elementManager._labelCollection.FindGeometryForPosition(position, selectionTolerance));

                if (clickableGeometry.Count > 0)
                {
                    // The list overload raises GeometryTapped for one visible match and
                    // ClusterTapped for several.
                    SelectGeometry(clickableGeometry);
                    return true;
                }
            }

            // Only points, clusters and labels own markers, so polygons and polylines are not
            // searched here.
            var geometry = _elementManager._pointCollection.FindGeometryForMarker(marker)
                           ?? _elementManager._clusterCollection.FindGeometryForMarker(marker)
                           ?? _elementManager._labelCollection.FindGeometryForMarker(marker);

            if (geometry == null)
                return false;

            // The single-geometry overload runs the click command directly without raising a tap
            // event.
            SelectGeometry(geometry);
            return true;
        }

        /// <summary>
        /// Combines the polygons under the last touch, the clicked polygon and polylines within
        /// tolerance of the touch. If none is selectable, the click is treated as a map click.
        /// </summary>
        public void OnPolygonClick(Polygon polygon)
        {
            IEnumerable<ScreenGeometryViewModel> polygonHitTestResults = HitTestPolygons(polygon) ?? Array.Empty<ScreenGeometryViewModel>();

            if (!SelectGeometry(polygonHitTestResults.Concat(HitTestPolylines(_touchPosition)))
                && _touchPosition != null)
            {
                // Reset the selection
                OnMapClick(_touchPosition);
            }
        }

        /// <summary>
        /// Collects the geometry of every polygon under the last touch and appends the clicked
        /// polygon's geometry unless it is already there, so it appears once.
        /// </summary>
        private IEnumerable<ScreenGeometryViewModel> HitTestPolygons(Polygon polygon)
        {
            IEnumerable<ScreenGeometryViewModel>? geometriesAtPosition = HitTestPolygons(_touchPosition)?.ToList();
            var geometryAtPolygon = _elementManager._polygonCollection.GetGeometry(polygon);

            if (geometryAtPolygon is not null)
            {
                if (geometriesAtPosition is null || !geometriesAtPosition.Any())
                    geometriesAtPosition = new[] { geometryAtPolygon };
                else if (!geometriesAtPosition.Contains(geometryAtPolygon))
                    geometriesAtPosition = geometriesAtPosition.Concat(new[] { geometryAtPolygon });
            }

            return geometriesAtPosition!;
        }

        /// <summary>
        /// The clicked polyline's geometry may be null; SelectGeometry drops nulls. Polygons under
        /// the last touch are offered alongside it, and the result is ignored.
        /// </summary>
        public void OnPolylineClick(Polyline polyline)
        { 
            SelectGeometry(Enumerable.Concat(
                new [] { _elementManager._polylineCollection.GetGeometry(polyline) }, 
                HitTestPolygons(_touchPosition)));
        }

        /// <summary>
        /// Runs the click command on the thread pool without awaiting it. The geometry's
        /// ClickCommand must not be null.
        /// </summary>
        internal static void SelectGeometry(ScreenGeometryViewModel geometry)
        {
            Task.Run(async () => await geometry.ClickCommand!.ExecuteAsync().ConfigureAwait(continueOnCapturedContext: false))
                .SafeFireAndForget();
        }

        /// <summary>
        /// An empty result when no touch has been recorded yet.
        /// </summary>
        private IEnumerable<ScreenGeometryViewModel> HitTestPolygons(LatLng? position)
        {
            if (position == null)
                return Array.Empty<ScreenGeometryViewModel>();

            return _elementManager._polygonCollection.GetGeometry(position);
        }

        /// <summary>
        /// Uses the tolerance from the last down event, so a zoom between touch and click keeps the
        /// old metre value.
        /// </summary>
        private IEnumerable<ScreenGeometryViewModel> HitTestPolylines(LatLng? position)
        {
            if (position == null)
                return Array.Empty<ScreenGeometryViewModel>();

            return _elementManager._polylineCollection.GetGeometry(position, _selectionToleranceInMeters);
        }

        /// <summary>
        /// Drops null, invisible and command-less geometry, then removes duplicates before
        /// counting. The return value says whether any tap event was raised.
        /// </summary>
        private bool SelectGeometry(IEnumerable<ScreenGeometryViewModel> geometries)
        {
            var geos = geometries.Where(g => g?.ClickCommand != null && g.IsVisible).Distinct().ToList();

            if (geos.Count == 1)
            {
                _elementManager.RaiseGeometryTapped(geos[0]);
            }
            else if (geos.Count > 0)
            {
                _elementManager.RaiseClusterTapped(geos);
            }

            return geos.Count > 0;
        }
    }
}
