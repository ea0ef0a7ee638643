/*
 * Tracks which geographic area the map view shows and recomputes it on each camera change, camera
 * idle and MapView layout change. PaddedBounds is the projection's visible region. FullBounds is
 * the box covering the points under the view's four corners. Both stay null until the first
 * update. MapBoundsChanged carries only PaddedBounds, while GraticuleLayer reads FullBounds
 * directly.
 */
using System;

using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;

using Galsanex.Views.Map;

using Point = Android.Graphics.Point;

namespace Galsanex.Droid.Map
{
    sealed class MapBoundsCalculator : ICameraAware
    {
        readonly GoogleMap _googleMap;
        readonly MapView _mapView;

        public MapBoundsCalculator(GoogleMap googleMap, MapView mapView)
        {
            _googleMap = googleMap ?? throw new ArgumentNullException(nameof(googleMap));
            _mapView = mapView ?? throw new ArgumentNullException(nameof(mapView));

            // Recomputes the bounds whenever the view is laid out again, because FullBounds
            // depends on the view's Width and Height.
            mapView.LayoutChange += WhenMapViewLayoutChanges;
        }

        void WhenMapViewLayoutChanges(object sender, Android.Views.View.LayoutChangeEventArgs e)
        {
            UpdateBounds();
        }

        public ViewModel.Map.GeographicBoundingBox FullBounds { get; set; }
        public ViewModel.Map.GeographicBoundingBox PaddedBounds { get; set; }

        public event EventHandler<MapBoundsChangedEventArgs> MapBoundsChanged;

        #region ICameraAware Members

        public void OnCameraChange(CameraPosition cameraPosition)
        {
            UpdateBounds();
        }

        public void OnCameraIdle()
        {
            UpdateBounds();
        }

        #endregion

        void UpdateBounds()
        {
            // VisibleRegion takes map padding into account, so this box can be smaller than the
            // whole view.
            LatLngBounds padded = _googleMap.Projection.VisibleRegion.LatLngBounds;
            PaddedBounds = new ViewModel.Map.GeographicBoundingBox(
                padded.Southwest.Latitude,
                padded.Southwest.Longitude,
                padded.Northeast.Latitude,
                padded.Northeast.Longitude);

            // The builder makes a box around all four projected corners, so the whole view is
            // covered even when the map is rotated or tilted and the corners do not line up with
            // latitude and longitude.
            var fullBoundsBuilder = new LatLngBounds.Builder();
            fullBoundsBuilder.Include(_googleMap.Projection.FromScreenLocation(new Point(0, 0)));
            fullBoundsBuilder.Include(_googleMap.Projection.FromScreenLocation(new Point(0, _mapView.Height)));
            fullBoundsBuilder.Include(_googleMap.Projection.FromScreenLocation(new Point(_mapView.Width, 0)));
            fullBoundsBuilder.Include(_googleMap.Projection.FromScreenLocation(new Point(_mapView.Width, _mapView.Height)));
            LatLngBounds fullBounds = fullBoundsBuilder.Build();

            FullBounds = new ViewModel.Map.GeographicBoundingBox(
                fullBounds.Southwest.Latitude,
                fullBounds.Southwest.Longitude,
                fullBounds.Northeast.Latitude,
                fullBounds.Northeast.Longitude);

            MapBoundsChanged?.Invoke(this, new MapBoundsChangedEventArgs(PaddedBounds));
        }
    }
}
