/*
 * Connects a map control to its map view model. The constructor subscribes to the view model's
 * GPS-centering, zoom-to-extent and property-change events, and Dispose removes those handlers.
 * Zooming builds a MapSpan from stored extent coordinates, from screen geometry bounds or from the
 * current location. A zoom requested before loading finishes sets a pending flag, and the IsLoaded
 * change later replays it. Viewport search requests pass through a throttled subject into
 * SearchHere, which keeps the last center and zoom so unchanged viewports don't search again. Map
 * moves run on the main thread, and a move with a bearing goes out as a MessagingCenter message
 * instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GARRINIX.Geometry;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using EventArgs = System.EventArgs;

namespace Galsanex.Views.Map
{
    // Purpose:     Provides common functionality used by different “views” that render map information
    // --------------------------------------------------------------------------------------------------------------------------------
    public class MapControlHelper : IDisposable
    {
        /// <summary>
        /// Message key sent through MessagingCenter, with the map as sender, when a zoom carries a
        /// bearing; receivers must subscribe with this same key.
        /// </summary>
        public const string MoveMapWithBearingMessage = "MoveMapWithBearing";


        private readonly Func<Thickness> _getViewportPadding;
        /// <summary>
        /// Baseline for SearchHere comparisons; while it is null, the next throttled request only
        /// records a baseline and does not search.
        /// </summary>
        private ViewportSearchParameters? _lastSearchParameters;
        /// <summary>
        /// Set when a zoom is asked for before the view model has loaded;
        /// OnMapViewModelPropertyChanged clears it and retries once IsLoaded turns true.
        /// </summary>
        private bool _pendingZoomToExtent;
        private bool _zoomInProgress; // Flag to prevent multiple simultaneous zoom operations

        /// <summary>
        /// Zoom used when centering on GPS; a map zoomed out further than this is zoomed in to it.
        /// </summary>
        private const double MyLocationZoomLevel = 18.0d;
        private readonly Subject<ViewportSearchParameters> _searchHereObservable;

        public MapControlHelper(SmartMap map, MapViewModel viewModel, Func<Thickness>? getViewportPadding = null)
        {
            _getViewportPadding = getViewportPadding;
            Map = map;
            ViewModel = viewModel;
            
            // Subscribe to GPS location requests
            ViewModel.CenterOnGps += OnCenterOnGpsRequested;
            ViewModel.ZoomToExtentRequested += OnZoomToExtentRequested;
            ViewModel.PropertyChanged += OnMapViewModelPropertyChanged;

            _searchHereObservable = new Subject<ViewportSearchParameters>();
            // Throttle passes a value on only after no newer value has arrived for this window, so
            // a pan that queues many requests gives one search with the last parameters.
            var searchHereThrottleMs = DeviceInfo.Platform == DevicePlatform.iOS ? 250 : 1000;

            _searchHereObservable
                .Throttle(TimeSpan.FromMilliseconds(searchHereThrottleMs))
                .SubscribeAsync(SearchHere);
        }

        public SmartMap Map { get; }

        public MapViewModel ViewModel { get; }

        public void Dispose()
        {
            // Detaches the three handlers added in the constructor, so view model events no longer
            // reach this helper.
            ViewModel.CenterOnGps -= OnCenterOnGpsRequested;
            ViewModel.ZoomToExtentRequested -= OnZoomToExtentRequested;
            ViewModel.PropertyChanged -= OnMapViewModelPropertyChanged;
        }

        // Check if map position has (meaningfully) changed
        private static bool IsSamePosition(Point2D positionA, Point2D positionB)
        {
            if (positionA == null && positionB == null) return true;
            // Any null position counts as unchanged, so a missing center on its own never triggers
            // a search.
            if (positionA == null || positionB == null) return true;

            // Compare toa precision
            return Math.Abs(positionA.X - positionB.X) < 0.0001 && 
                   Math.Abs(positionA.Y - positionB.Y) < 0.0001;
        }
        /// <summary>
        /// Uses the view model's extent coordinates first, then the combined bounds of the screen
        /// geometry, then a small span around the current location; returns null when none of these
        /// gives a usable area.
        /// </summary>
        public MapSpan GetExtent(IList<ScreenGeometryViewModel> screenGeometry)
        {
            // Returns null while loading or before the first load, and defers the zoom until
            // loading completes.
            if (ViewModel.IsLoading || !ViewModel.IsLoaded)
            {
                _pendingZoomToExtent = true;
                return null;
            }

            // Bounds start inverted so that the first real value replaces each one; values left at
            // -90 or -180 signal that nothing was found.
            var MaxLatitude = -90d;
            var MinLatitude = 90d;
            var MaxLongitude = -180d;
            var MinLongitude = 180d;

            // If invalidated, clear last search to allow fresh search
            if (!ViewModel.HasExtentCoordinates)
            {
                _lastSearchParameters = null;
                ViewModel.InvalidateExtent();
            }

            if (ViewModel.HasExtentCoordinates) 
            {
                // A null bound keeps its starting value, which the check before the span
                // calculation then rejects.
                MaxLatitude = ViewModel.MaxLatitude.GetValueOrDefault(MaxLatitude);
                MinLatitude = ViewModel.MinLatitude.GetValueOrDefault(MinLatitude);
                MaxLongitude = ViewModel.MaxLongitude.GetValueOrDefault(MaxLongitude);
                MinLongitude = ViewModel.MinLongitude.GetValueOrDefault(MinLongitude);

            }
            else if (screenGeometry != null && screenGeometry.Count > 0) {
                foreach (var x in screenGeometry) {
                    // Example: corners (10, 50) and (12, 48) take MinLongitude 180 → 10 → 10 and
                    // MinLatitude 90 → 50 → 48; a missing corner falls back to a default Point2D.
                    var bottomLeft = x.GetBottomLeft() ?? new Point2D();
                    if (MinLongitude.Equals(0.0) || bottomLeft.X < MinLongitude) MinLongitude = bottomLeft.X;
                    if (MinLatitude.Equals(0.0) || bottomLeft.Y < MinLatitude) MinLatitude = bottomLeft.Y;

                    var topRight = x.GetTopRight() ?? new Point2D();
                    if (MaxLongitude.Equals(0.0) || topRight.X > MaxLongitude) MaxLongitude = topRight.X;
                    if (MaxLatitude.Equals(0.0) || topRight.Y > MaxLatitude) MaxLatitude = topRight.Y;
                }
            }
            else
            {
                if (ViewModel.IsLoaded && !ViewModel.IsLoading)
                {
                    // zoom to current location as default
                    var currentPosition = ViewModel?.CurrentLocation;
                    // A location at exactly 0,0 is treated as unset; otherwise the result is a
                    // span of 0.001 degrees around it.
                    if (currentPosition == null) return null;
                    if (currentPosition.Latitude == 0 && currentPosition.Longitude == 0) return null;
                    return new MapSpan(new Position(currentPosition.Latitude, currentPosition.Longitude), 0.001, 0.001);
                }
                else
                {
                    _pendingZoomToExtent = true;
                }
            }

            // No extent was found when the initial bounds are still in place
            if (MaxLatitude.Equals(-90.0) || MaxLongitude.Equals(-180.00)) return null;

            // A single-point extent has a delta of 0, which is raised to 0.0001 so the span is
            // never empty.
            var deltaLatitude = MaxLatitude - MinLatitude;
            if (deltaLatitude < 0.00001) deltaLatitude = 0.0001;

            var deltaLongitude = MaxLongitude - MinLongitude;
            if (deltaLongitude < 0.00001) deltaLongitude = 0.0001;

            // The center is the midpoint: latitudes 48..50 and longitudes 10..12 give center (49,
            // 11) with span 2 by 2.
            return new MapSpan(
                new Position((MaxLatitude + MinLatitude) / 2, (MaxLongitude + MinLongitude) / 2),
                deltaLatitude, deltaLongitude);
        }

        /// <summary>
        /// Reads the center from the view model and pushes it onto the throttled subject; once the
        /// subject is disposed or completed, calls are ignored.
        /// </summary>
        public void QueueSearchHere()
        {
            var center = ViewModel?.CenterPoint;

            // Zoom level doesn't come from anywhere, so capture it
            var zoom = Map.ZoomLevel;
            if (center == null) return;

            try
            {
                _searchHereObservable.OnNext(new ViewportSearchParameters(center, zoom));
            }
            catch (ObjectDisposedException)
            {
                // swallow and do not propagate
            }
            catch (InvalidOperationException)
            {
                // swallow and do not propagate
            }
        }

        /// <summary>
        /// A null extent ends the call quietly, and GetExtent may already have queued a retry. A
        /// bearing sends the message instead of calling MoveToRegion.
        /// </summary>
        public async Task ZoomToExtent(double? bearing = null)
        {
            // Prevent multiple simultaneous zoom operations
            if (_zoomInProgress) return;
            
            try
            {
                _zoomInProgress = true;
                
                var screenGeom = ViewModel.ScreenGeometry;
                var extent = GetExtent(screenGeom);
                if (extent == null) return;

                // Map moves must run on the main thread: called directly there, otherwise
                // marshalled and awaited.
                if (MainThread.IsMainThread)
                {
                    if (bearing != null)
                        MessagingCenter.Send<Xamarin.Forms.Maps.Map, MapMoveWithBearing>(Map, MoveMapWithBearingMessage, new MapMoveWithBearing(extent, bearing.Value));
                    else
                        Map.MoveToRegion(extent);
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (bearing != null)
                            MessagingCenter.Send<Xamarin.Forms.Maps.Map, MapMoveWithBearing>(Map, MoveMapWithBearingMessage, new MapMoveWithBearing(extent, bearing.Value));
                        else
                            Map.MoveToRegion(extent);
                    }).ConfigureAwait(false);
                }
            }
            finally
            {
                // Reset in finally so that the early return on a null extent, or an exception,
                // does not block later zooms.
                _zoomInProgress = false;
            }
        }

        /// <summary>
        /// Moves straight to a given span with no loading check and no in-progress guard.
        /// </summary>
        public void ZoomToExtent(MapSpan extent)
        {
            if (Map == null || extent == null) return;
            
            Map.MoveToRegion(extent);
        }

        private async void OnCenterOnGpsRequested(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            
            // The target is the GPS location when it differs from the map center.
            var centerPoint = Map.CenterPosition;
            var gps = vm.CurrentLocation;
            if (gps == null) return;
            if (double.IsNaN(gps.X) || double.IsNaN(gps.Y)) return;

            if (vm.CurrentLocation != null && Map.CenterPosition != vm.CurrentLocation)
                centerPoint = vm.CurrentLocation;

            SmartMapRegion centeredRegion = null;
            // Below zoom 18, the region sets zoom 18; at or above it, the map moves only if it is
            // not already centered there, so a centered and zoomed-in map stays put.
            if (Map.ZoomLevel < MyLocationZoomLevel && centerPoint != null)
                centeredRegion = new SmartMapRegion(centerPoint, Zoom: MyLocationZoomLevel);
            else if (centerPoint != null && Map.CenterPosition != centerPoint)
                centeredRegion = new SmartMapRegion(centerPoint);
            
            if (centeredRegion == null) return;
            
            if (MainThread.IsMainThread) await Map.MoveToRegion(centeredRegion).ConfigureAwait(false);
            else await MainThread.InvokeOnMainThreadAsync(() => Map.MoveToRegion(centeredRegion)).ConfigureAwait(false);
        }

        private async void OnMapViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Finishes a deferred zoom only when IsLoaded changes to true while a zoom is pending.
            if (e.PropertyName == nameof(MapViewModel.IsLoaded) && 
                ViewModel.IsLoaded && _pendingZoomToExtent)
            {
                // Cleared before the await so that further IsLoaded notifications don't start a
                // second zoom.
                _pendingZoomToExtent = false;
                await ZoomToExtent().ConfigureAwait(false);
            }
        }

        private async void OnZoomToExtentRequested(object? sender, EventArgs e)
        {
            await ZoomToExtent().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs after the throttle. The first call records the view model's current center and the
        /// map's current zoom as a baseline, not the value passed in. Center differences are
        /// compared within 0.0001 and zoom differences within 0.001.
        /// </summary>
        private async Task SearchHere(ViewportSearchParameters viewportSearchParameters)
        {
            if (_lastSearchParameters == null)
            {
                _lastSearchParameters = new ViewportSearchParameters(ViewModel.CenterPoint, Map.ZoomLevel);
                return;
            }

            // Skip if position and zoom haven't meaningfully changed
            if (IsSamePosition(_lastSearchParameters.Center, viewportSearchParameters.Center) && 
                Math.Abs(_lastSearchParameters.Zoom - viewportSearchParameters.Zoom) < 0.001)
            {
                return; // No meaningful change, skip search
            }

            // The baseline moves on before the capability and loading checks, so a viewport
            // skipped below still counts as seen.
            _lastSearchParameters = viewportSearchParameters;
            // Only view models that implement IViewportAwareMapViewModel and allow viewport search
            // go on to search.
            if (ViewModel is not IViewportAwareMapViewModel aware || !aware.CanSearchViewPort)
                return;

            if (ViewModel.IsLoading)
            {
                ViewModel.Logger.Debug("Search in progress. Viewport will not be invalidated");
                return;
            }

            await aware.SearchHere(false).ConfigureAwait(false);
        }

        private record ViewportSearchParameters(Point2D Center, double Zoom);
        /// <summary>
        /// Payload of MoveMapWithBearingMessage: the target span and the bearing.
        /// </summary>
        public record MapMoveWithBearing(MapSpan MapSpan, double Bearing);
    }
}
