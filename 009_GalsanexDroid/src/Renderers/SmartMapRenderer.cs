/*
 * Android renderer that shows a SmartMap on a Google Maps view and keeps the element's bindable
 * properties and the native camera in step. Until OnMapReady creates a SmartMapElementManager,
 * property changes have no native target; SyncMapProperties then pushes the current values in one
 * pass. Changes to the element flow to the manager or through RepositionMap. Camera changes flow
 * back through UpdateBoundsFromCameraPosition, which sets _ignorePositionUpdates while it writes
 * the properties so those writes do not move the camera again. Region moves that arrive before the
 * map is ready are kept in _pendingBounds and applied during the next sync.
 */
using System;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using System.ComponentModel;
using Galsanex.Droid.Map;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Map;
using Galsanex.Views.Map.Models.Layers;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;
using MapSpan = Xamarin.Forms.Maps.MapSpan;

namespace Galsanex.Droid.Renderers
{
    public class SmartMapRenderer : MapRenderer
    {
        /// <summary>
        /// Null until OnMapReady and again after Dispose, so every forwarding call uses ?. and does
        /// nothing while it is null.
        /// </summary>
        private SmartMapElementManager _elementManager = null;
        /// <summary>
        /// True only while UpdateBoundsFromCameraPosition writes camera values into the element;
        /// RepositionMap and both message handlers return early during that time.
        /// </summary>
        private bool _ignorePositionUpdates = false;
        /// <summary>
        /// Holds only the latest region requested before the manager existed; SyncMapProperties
        /// takes it and clears it.
        /// </summary>
        private LatLngBounds _pendingBounds = null;

        public SmartMapRenderer(Context context) : base(context)
        {
            // Removed in Dispose(true); while this subscription exists, the event keeps a
            // reference to this renderer.
            AppThemeHelper.ThemeChanged += WhenSystemThemeChanges;
        }

        public SmartMap SmartMap => Element as SmartMap;

        public SmartMapView SmartMapView => Control as SmartMapView;

        protected override MapView CreateNativeControl()
        {
            // No built-in base tiles are requested, and OnMapReady sets MapTypeNone again on the
            // native map.
            GoogleMapOptions options = new GoogleMapOptions().InvokeMapType(GoogleMap.MapTypeNone);
            return new SmartMapView(Context, options);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AppThemeHelper.ThemeChanged -= WhenSystemThemeChanges;

                if (_elementManager != null)
                {
                    // Handlers are detached before Dispose so the manager cannot call back into a
                    // renderer that is being torn down.
                    _elementManager.ViewportChanged -= WhenViewportChanges;
                    _elementManager.UserChangedViewport -= WhenUserChangesViewport;
                    _elementManager.ClusterTapped -= WhenClusterTapped;
                    _elementManager.GeometryTapped -= WhenGeometryTapped;
                    _elementManager.MapClicked -= WhenMapClicked;
                    _elementManager.MapTouch -= WhenMapTouched;
                    _elementManager.MapScaleChanged -= WhenMapScaledChanged;
                    _elementManager.ThemeChanged -= WhenMapThemeChanged;
                    _elementManager.LoadingChanged -= WhenLoadingChanged;
                    _elementManager.Dispose();
                    _elementManager = null;
                }
            }
            
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);

            // Unsubscribing first keeps repeated element changes from registering duplicate
            // handlers, and passing Map as the source limits delivery to messages sent by the
            // current element.
            MessagingCenter.Unsubscribe<Xamarin.Forms.Maps.Map, MapSpan>(this, "MapMoveToRegion");
            MessagingCenter.Unsubscribe<Xamarin.Forms.Maps.Map, MapControlHelper.MapMoveWithBearing>(this, "MoveMapWithBearing");
            MessagingCenter.Subscribe<Xamarin.Forms.Maps.Map, MapSpan>(this, "MapMoveToRegion", OnMoveToRegionMessage, Map);
            MessagingCenter.Subscribe<Xamarin.Forms.Maps.Map, MapControlHelper.MapMoveWithBearing>(this, "MoveMapWithBearing", OnMoveToRegionWithBearingMessage, Map);

            // The replaced element stops driving this renderer; SyncMapProperties removes the
            // handler before adding it again, so it is attached once.
            if (e.OldElement is SmartMap oldSmartMap)
            {
                oldSmartMap.RegionRequested -= WhenRegionIsRequested;
            }

            // SmartMap already reflects the new element here, so the subscription follows
            // whichever element is current.
            if (SmartMap != null)
            {
                SmartMap.RegionRequested += WhenRegionIsRequested;
            }

            if (e.NewElement is SmartMap smartMap)
            {
                SyncMapProperties(smartMap);
            }
            else
            {
                // Without a SmartMap, every bound collection is cleared from the native map.
                _elementManager?.BindPoints(null);
                _elementManager?.BindPolygons(null);
                _elementManager?.BindPolylines(null);
                _elementManager?.BindReferenceLayers(null);
                _elementManager?.BindClusters(null);
                _elementManager?.BindLabels(null);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Element.BindingContext == null) { return; }

            // The checks are independent ifs, but a single event carries only one property name,
            // so at most one branch runs.
            if (e.PropertyName == SmartMap.ViewportBoundsProperty.PropertyName)
            {
                RepositionMap();
            }

            if (e.PropertyName == SmartMap.ZoomLevelProperty.PropertyName)
            {
                RepositionMap(zoom: SmartMap.ZoomLevel);
            }

            if (e.PropertyName == SmartMap.CenterPositionProperty.PropertyName)
            {
                Point2D position = SmartMap.CenterPosition;

                // Returning here ends the whole handler, which is harmless because no other branch
                // can match this property name.
                if (position == null || _ignorePositionUpdates)
                {
                    return;
                }

                LatLng latLng = new LatLng(position.Y, position.X);
                
                // ignoreBounds stops the bound ViewportBounds from overriding the new center.
                RepositionMap(latLng, ignoreBounds: true);
            }
            
            if (e.PropertyName == SmartMap.ShowGraticuleProperty.PropertyName)
            {
                _elementManager?.SetGraticuleVisible(SmartMap.ShowGraticule);
            }

            if (e.PropertyName == SmartMap.PointItemsSourceProperty.PropertyName)
            {
                _elementManager?.BindPoints(SmartMap.PointItemsSource);
            }

            if (e.PropertyName == SmartMap.ClusterItemsSourceProperty.PropertyName)
            {
                _elementManager?.BindClusters(SmartMap.ClusterItemsSource);
            }

            if (e.PropertyName == SmartMap.LabelItemsSourceProperty.PropertyName)
            {
                _elementManager?.BindLabels(SmartMap.LabelItemsSource);
            }

            if (e.PropertyName == SmartMap.PolylineItemsSourceProperty.PropertyName)
            {
                _elementManager?.BindPolylines(SmartMap.PolylineItemsSource);
            }

            if (e.PropertyName == SmartMap.PolygonItemsSourceProperty.PropertyName)
            {
                _elementManager?.BindPolygons(SmartMap.PolygonItemsSource);
            }

            if (e.PropertyName == SmartMap.OfflineLayersProperty.PropertyName)
            {
                _elementManager?.BindReferenceLayers(SmartMap.OfflineLayers);
            }

            if (e.PropertyName == SmartMap.MyLocationProperty.PropertyName)
            {
                _elementManager?.SetMyLocation(SmartMap.MyLocation);
            }

            if (e.PropertyName == SmartMap.ShowMyLocationProperty.PropertyName)
            {
                _elementManager?.SetShowMyLocation(SmartMap.ShowMyLocation);
            }

            if (e.PropertyName == SmartMap.TargetLocationProperty.PropertyName)
            {
                _elementManager?.SetTargetLocation(SmartMap.TargetLocation);
            }

            if (e.PropertyName == SmartMap.ShowTargetLocationProperty.PropertyName)
            {
                _elementManager?.SetShowTargetLocation(SmartMap.ShowTargetLocation);
            }

            if (e.PropertyName == SmartMap.MapPaddingProperty.PropertyName)
            {
                // Padding changes the visible area, so bounds, center, zoom, tilt and bearing are
                // read back from the camera afterwards.
                _elementManager?.SetPadding(SmartMap.MapPadding);
                
                // Recalculate the bounds since the padding may have changed.
                if (((BindableObject)SmartMap).BindingContext is WorkspaceMapViewModel workspaceMapViewModel && workspaceMapViewModel.Map != null && !workspaceMapViewModel.Map.DisableClustering)
                {
                    // Clustering is switched off for the read-back and switched on again only when
                    // it was on before; otherwise the read-back runs directly.
                    workspaceMapViewModel.Map.DisableClustering = true;
                    UpdateBoundsFromCameraPosition();
                    workspaceMapViewModel.Map.DisableClustering = false;
                }
                else
                {
                    UpdateBoundsFromCameraPosition();
                }
            }

            if (e.PropertyName == SmartMap.BearingProperty.PropertyName)
            {
                RepositionMap(bearing: SmartMap.Bearing);
            }

            if (e.PropertyName == SmartMap.TiltProperty.PropertyName)
            {
                RepositionMap(tilt: SmartMap.Tilt);
            }

            if (e.PropertyName == SmartMap.BaseMapLayerProperty.PropertyName)
            {
                _elementManager?.SetBaseMapLayer(SmartMap.BaseMapLayer);
            }

            if (e.PropertyName == SmartMap.CoordinateDisplayFormatProperty.PropertyName)
            {
                _elementManager?.SetCoordinateDisplayFormat(SmartMap.CoordinateDisplayFormat);
            }

            if (e.PropertyName == SmartMap.UnitSystemProperty.PropertyName)
            {
                _elementManager?.SetUnitSystem(SmartMap.UnitSystem);
            }
        }

        protected override void OnMapReady(GoogleMap nativeMap)
        {
            base.OnMapReady(nativeMap);

            // Applies the dark style from raw resources and hides the built-in controls and
            // location layer.
            nativeMap.SetMapStyle(MapStyleOptions.LoadRawResourceStyle(Context, Resource.Raw.map_dark));
            nativeMap.UiSettings.ZoomControlsEnabled = false;
            nativeMap.UiSettings.MapToolbarEnabled = false;
            nativeMap.UiSettings.MyLocationButtonEnabled = false;
            nativeMap.UiSettings.IndoorLevelPickerEnabled = false;
            nativeMap.UiSettings.CompassEnabled = false;
            nativeMap.MyLocationEnabled = false;
            nativeMap.MapType = GoogleMap.MapTypeNone;

            // For an element that is not a SmartMap no manager is created, so all later forwarding
            // stays inactive.
            if (!(Element is SmartMap smartMap)) { return; }

            _elementManager = new SmartMapElementManager(nativeMap, SmartMapView, Context);
            _elementManager.ViewportChanged += WhenViewportChanges;
            _elementManager.UserChangedViewport += WhenUserChangesViewport;
            _elementManager.ClusterTapped += WhenClusterTapped;
            _elementManager.GeometryTapped += WhenGeometryTapped;
            _elementManager.MapClicked += WhenMapClicked;
            _elementManager.MapTouch += WhenMapTouched;
            _elementManager.MapScaleChanged += WhenMapScaledChanged;
            _elementManager.ThemeChanged += WhenMapThemeChanged;
            _elementManager.LoadingChanged += WhenLoadingChanged;
            // Syncing first applies any pending bounds; the initial position follows; the element
            // hears that the map is ready only after both.
            SyncMapProperties(smartMap);
            UpdateInitialPosition();
            ((ISmartMapController)smartMap).SendMapReady();
        }

        /// <summary>
        /// Returns the bound ViewportBounds as a LatLngBounds, or null when nothing is bound or the
        /// bounds already match the manager's current bounds exactly. Callers therefore reposition
        /// only when the two differ.
        /// </summary>
        private LatLngBounds GetUpdateBoundsFromBindings()
        {
            if (Element == null) { return null; }

            if (SmartMap.ViewportBounds == null) { return null; }

            double south = SmartMap.ViewportBounds.South;
            double north = SmartMap.ViewportBounds.North;
            double east = SmartMap.ViewportBounds.East;
            double west = SmartMap.ViewportBounds.West;

            LatLngBounds viewportBounds = _elementManager?.Bounds;

            if (viewportBounds != null && 
                Math.Abs(viewportBounds.Southwest.Latitude - south) < double.Epsilon &&
                Math.Abs(viewportBounds.Southwest.Longitude - west) < double.Epsilon &&
                Math.Abs(viewportBounds.Northeast.Latitude - north) < double.Epsilon &&
                Math.Abs(viewportBounds.Northeast.Longitude - east) < double.Epsilon)
            {
                return null;
            }

            return new LatLngBounds(new LatLng(south, west), new LatLng(north, east));
        }
        
        private void MoveToRegion(MapSpan span, bool animate, double? bearing = null)
        {
            // A missing span, a center at 0,0 or a zero radius is treated as no request.
            if (span == null || (span.Center.Latitude == 0 && span.Center.Longitude == 0) || span.Radius.Meters == 0)
            {
                return;
            }

            // Latitudes are limited to the range -85 to 85, near the edge of the map's Mercator
            // projection.
            span = span.ClampLatitude(85, -85);
            
            LatLngBounds.Builder builder = new LatLngBounds.Builder();
            // The corners are the center plus and minus half the extent. For example, center (10,
            // 20) with 2 by 4 degrees gives southwest (9, 18) and northeast (11, 22).
            builder.Include(new LatLng(span.Center.Latitude - span.LatitudeDegrees / 2, span.Center.Longitude - span.LongitudeDegrees / 2));
            builder.Include(new LatLng(span.Center.Latitude + span.LatitudeDegrees / 2, span.Center.Longitude + span.LongitudeDegrees / 2));

            try
            {
                // Before the map is ready, the region is stored, and a later request replaces an
                // earlier one.
                if (_elementManager == null)
                {
                    _pendingBounds = builder.Build();
                }
                else
                {
                    if (SmartMap.SuppressRepositions) { return; }

                    _elementManager.RepositionMap(null, null, null, bearing, builder.Build(), animate);
                }
            }
            catch (Java.Lang.IllegalStateException ex)
            {
                // The failure is logged and swallowed so that a rejected camera move does not
                // propagate.
                MainActivity.App.Logger.Error("Failed to reposition map", ex);
            }
        }
        
        private void OnMoveToRegionMessage(Xamarin.Forms.Maps.Map map, MapSpan span)
        {
            if (_ignorePositionUpdates)
            {
                return;
            }

            MoveToRegion(span, true);
        }

        private void OnMoveToRegionWithBearingMessage(Xamarin.Forms.Maps.Map map, MapControlHelper.MapMoveWithBearing mapMoveInformation)
        {
            if (_ignorePositionUpdates)
            {
                return;
            }

            MoveToRegion(mapMoveInformation.MapSpan, true, mapMoveInformation.Bearing);
        }

        /// <summary>
        /// Guards run first: feedback suppression, then SuppressRepositions. Bounds are chosen in
        /// order: none when ignoreBounds is set, else the bound ViewportBounds when they differ
        /// from the camera, else fallbackBounds. The call always runs on the main thread, directly
        /// or by posting.
        /// </summary>
        private void RepositionMap(LatLng target = null, double? zoom = null, double? tilt = null, double? bearing = null, LatLngBounds fallbackBounds = null, bool animate = true, bool ignoreBounds = false)
        {
            if (_ignorePositionUpdates)
            {
                return;
            }

            // A missing SmartMap counts as suppressed.
            if (SmartMap?.SuppressRepositions ?? true)
            {
                return;
            }

            // Bounds are resolved on the calling thread, before any posting to the main thread.
            LatLngBounds bounds = ignoreBounds ? null : GetUpdateBoundsFromBindings() ?? fallbackBounds;

            if (Xamarin.Essentials.MainThread.IsMainThread)
            {
                _elementManager?.RepositionMap(target, zoom, tilt, bearing, bounds, animate);
            }
            else
            {
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => _elementManager?.RepositionMap(target, zoom, tilt, bearing, bounds, animate));
            }
        }

        private void SyncMapProperties(SmartMap smartMap)
        {
            // Runs only once the manager exists; OnMapReady calls it again, so element changes
            // made earlier are not lost.
            if (_elementManager == null) { return; }
            _elementManager.SetShowMyLocation(smartMap.ShowMyLocation);
            _elementManager.SetShowTargetLocation(smartMap.ShowTargetLocation);
            _elementManager.SetMyLocation(smartMap.MyLocation);
            _elementManager.SetTargetLocation(smartMap.TargetLocation);
            _elementManager.SetGraticuleVisible(smartMap.ShowGraticule);
            _elementManager.SetPadding(smartMap.MapPadding);
            _elementManager.SetBaseMapLayer(smartMap.BaseMapLayer);
            _elementManager.BindPolygons(smartMap.PolygonItemsSource);
            _elementManager.BindPolylines(smartMap.PolylineItemsSource);
            _elementManager.BindPoints(smartMap.PointItemsSource);
            _elementManager.BindClusters(smartMap.ClusterItemsSource);
            _elementManager.BindLabels(smartMap.LabelItemsSource);
            _elementManager.BindReferenceLayers(smartMap.OfflineLayers);
            _elementManager.SetCoordinateDisplayFormat(smartMap.CoordinateDisplayFormat);
            _elementManager.SetUnitSystem(smartMap.UnitSystem);

            // Removing before adding keeps exactly one handler even though OnElementChanged also
            // attaches it.
            smartMap.RegionRequested -= WhenRegionIsRequested;
            smartMap.RegionRequested += WhenRegionIsRequested;

            LatLngBounds bounds = _pendingBounds;
            _pendingBounds = null;
            
            if (bounds != null)
            {
                // Pending bounds are applied without animation.
                _elementManager.RepositionMap(null, null, null, null, bounds, false);
            }
        }

        private void UpdateBoundsFromCameraPosition()
        {
            // Reading the field once keeps the rest of the method on one manager instance.
            SmartMapElementManager manager = _elementManager;

            if (manager == null)
            {
                return;
            }

            LatLngBounds viewportBounds = manager.Bounds;
            LatLng position = manager.Position;
            double zoom = manager.Zoom;
            double tilt = manager.Tilt;
            double bearing = manager.Bearing;
            // Nothing is written back until the camera reports both bounds and a target.
            if (viewportBounds == null || position == null) { return; }

            try
            {
                // Set before any element property is written, so the writes below do not send the
                // camera back to the old values.
                _ignorePositionUpdates = true;
                
                LatLng east = viewportBounds.Northeast;
                LatLng west = viewportBounds.Southwest;
                GeographicBoundingBox bbox = new GeographicBoundingBox(west.Latitude, west.Longitude, east.Latitude, east.Longitude);
                double latitudeDegrees = Math.Max(Math.Abs(east.Latitude - west.Latitude), Math.Abs(east.Latitude - west.Latitude));
                double longitudeDegrees = Math.Max(Math.Abs(west.Longitude - east.Longitude), Math.Abs(east.Longitude - west.Longitude));
                // The span is centered on the camera target and covers the bounds' latitude and
                // longitude extents in degrees.
                MapSpan mapSpan = new MapSpan(new Position(position.Latitude, position.Longitude), latitudeDegrees, longitudeDegrees);

                Element.SetVisibleRegion(mapSpan);
                // Map.MoveToRegion sends a MapMoveToRegion message; with the flag set,
                // OnMoveToRegionMessage ignores it.
                Element.MoveToRegion(mapSpan);

                // Each property is written only when it differs, and through SetValueFromRenderer,
                // to avoid needless change notifications.
                if (SmartMap.ViewportBounds == null || bbox != SmartMap.ViewportBounds)
                {
                    SmartMap.SetValueFromRenderer(SmartMap.ViewportBoundsProperty, bbox);
                }

                if (SmartMap.CenterPosition == null || Math.Abs(SmartMap.CenterPosition.Y - position.Latitude) > double.Epsilon || Math.Abs(SmartMap.CenterPosition.X - position.Longitude) > double.Epsilon)
                {
                    double? z = SmartMap.CenterPosition.GetZ();
                    // A Z value from the previous center is kept by writing a Point3D instead of a
                    // Point2D.
                    SmartMap.SetValueFromRenderer(SmartMap.CenterPositionProperty, z == null ? new Point2D(position.Longitude, position.Latitude) : new Point3D(position.Longitude, position.Latitude, z.Value));
                }

                if (Math.Abs(SmartMap.ZoomLevel - zoom) > double.Epsilon)
                {
                    SmartMap.SetValueFromRenderer(SmartMap.ZoomLevelProperty, zoom);
                }

                if (Math.Abs(SmartMap.Tilt - tilt) > double.Epsilon)
                {
                    SmartMap.SetValueFromRenderer(SmartMap.TiltProperty, tilt);
                }

                if (Math.Abs(SmartMap.Bearing - bearing) > double.Epsilon)
                {
                    SmartMap.SetValueFromRenderer(SmartMap.BearingProperty, bearing);
                }
            }
            finally
            {
                // The flag is cleared even if a write throws. If the bound bounds still differ
                // from the camera afterwards, a reposition toward them is posted to the main
                // thread.
                _ignorePositionUpdates = false;

                LatLngBounds updateBoundsFromBindings = GetUpdateBoundsFromBindings();

                if (updateBoundsFromBindings != null)
                {
                    Device.BeginInvokeOnMainThread(() => RepositionMap());
                }
            }
        }
        
        /// <summary>
        /// Picks a starting view. If the camera is already away from 0,0 its state is read back.
        /// Otherwise the bound center is used, and failing that MyLocation, with a 0.01-degree
        /// animated span. A position of 0,0 counts as unset here.
        /// </summary>
        private void UpdateInitialPosition()
        {
            Position position = default;

            if (_elementManager.Position != null && (_elementManager.Position.Latitude != 0 || _elementManager.Position.Longitude != 0) )
            {
                UpdateBoundsFromCameraPosition();
            }
            else if (SmartMap.CenterPosition != null && (SmartMap.CenterPosition.X != 0 ||  SmartMap.CenterPosition.Y != 0))
            {
                position = new Position(SmartMap.CenterPosition.Y, SmartMap.CenterPosition.X);
            }
            else if (SmartMap.MyLocation != null)
            {
                position = new Position(SmartMap.MyLocation.Latitude, SmartMap.MyLocation.Longitude);
            }

            // Position stays at its default when the camera branch ran or no source was available,
            // and then no move is made.
            if (position != default)
            {
                MoveToRegion(new MapSpan(position, 0.01, 0.01), true);
            }
        }

        private void WhenClusterTapped(object sender, ClusterTappedEventArgs e)
        {
            ((ISmartMapController)SmartMap).SendClusterTapped(e.Geometries);
        }

        private void WhenGeometryTapped(object sender, GeometryTappedEventArgs e)
        {
            ((ISmartMapController)SmartMap).SendGeometryTapped(e.Geometry);
        }

        private void WhenLoadingChanged(object sender, EventArgs e)
        {
            ((ISmartMapController)SmartMap)?.UpdateIsLoading(_elementManager.IsLoading);
        }

        private void WhenMapClicked(object sender, MapClickedEventArgs e)
        {
            ((ISmartMapController)SmartMap).SendMapClicked(e);
        }

        private void WhenMapTouched(object sender, Views.MapTouchEventArgs e)
        {
            ((ISmartMapController)SmartMap).SendMapTouch(e);
        }

        private void WhenMapScaledChanged(object sender, MapScaleChangedEventArgs e)
        {
            ((ISmartMapController)SmartMap).UpdateScale(e.MapScale);
        }

        private void WhenMapThemeChanged(object sender, AppThemeChangedEventArgs e)
        {
            ((ISmartMapController)SmartMap).UpdateTheme(e.Theme);
        }

        private void WhenRegionIsRequested(object sender, SmartMapRegionRequestEventArgs e)
        {
            // No fallback bounds are passed, but the bound ViewportBounds can still take part
            // because ignoreBounds is false.
            RepositionMap(e.RequestedRegion.Center.ToLatLng(), e.RequestedRegion.Zoom, e.RequestedRegion.Tilt, e.RequestedRegion.Bearing, null, e.RequestedRegion.Animate);
        }

        private void WhenSystemThemeChanges(object sender, AppThemeChangedEventArgs e)
        {
            // The manager re-applies its theme when the system theme changes; before OnMapReady
            // there is nothing to update.
            _elementManager?.UpdateTheme();
        }

        private void WhenUserChangesViewport(object sender, EventArgs e)
        {
            ((ISmartMapController)SmartMap).SendUserChangedViewport();
        }
        
        private void WhenViewportChanges(object sender, EventArgs e)
        {
            // The element's properties are updated before listeners hear about the viewport
            // change, so they see the new values.
            UpdateBoundsFromCameraPosition();
            ((ISmartMapController)SmartMap).SendViewportChanged();
        }
    }
}
