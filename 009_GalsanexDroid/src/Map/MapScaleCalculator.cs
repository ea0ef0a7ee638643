/*
 * Derives the map's ground resolution from the camera target latitude and zoom, and publishes it
 * as a MapScale through Scale and MapScaleChanged. It recomputes on camera change and camera idle.
 * The event is raised only when meters per pixel actually changes, and Scale stays null until the
 * first valid camera position.
 */
using System;

using Galsanex.Views.Map;

using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    sealed class MapScaleCalculator : ICameraAware
    {
        const double TileSizeMetersAt0Zoom = 156543.03392968750;
        const double TileSizeFeetAt0Zoom = 513592.63100390625;
        const double EquatorLengthFeet = 131_479_713.537;
        const double EquatorLengthMeters = 40_075_016.686;
        const double Wgs84EquatorialRadius = 6.378137e6;
        internal const double Wgs84MetersPerDegree = 111319.49079327358D;

        readonly float _density;
        readonly Android.Gms.Maps.GoogleMap _googleMap;
        readonly Android.Gms.Maps.MapView _mapView;

        Android.Gms.Maps.Model.CameraPosition _cameraPosition;

        public MapScaleCalculator(Android.Gms.Maps.GoogleMap googleMap, Android.Gms.Maps.MapView mapView)
        {
            _googleMap = googleMap ?? throw new ArgumentNullException(nameof(googleMap));
            _mapView = mapView;
            // Screen density, falling back to 1 when resources or display metrics are unavailable.
            _density = Platform.AppContext.Resources?.DisplayMetrics?.Density ?? 1f;
        }

        public MapScale Scale { get; private set; }

        #region ICameraAware Members

        public void OnCameraChange(Android.Gms.Maps.Model.CameraPosition cameraPosition)
        {
            _cameraPosition = cameraPosition;
            UpdateScale();
        }

        public void OnCameraIdle()
        {
            UpdateScale();
        }

        #endregion

        public event EventHandler<MapScaleChangedEventArgs> MapScaleChanged;

        void UpdateScale()
        {
            // Uses the position from the latest OnCameraChange, or the map's own position if no
            // change has been seen yet, so OnCameraIdle also works when it runs first.
            Android.Gms.Maps.Model.CameraPosition cameraPosition = _cameraPosition ?? _googleMap.CameraPosition;
            var latitude = cameraPosition.Target.Latitude;
            var zoom = cameraPosition.Zoom;
            // A negative zoom or an out-of-range latitude leaves the previous Scale in place and
            // raises no event.
            if (zoom < 0 || Math.Abs(latitude) > 90) return;

            // Web Mercator resolution: 156543.03 m per pixel at zoom 0 on the equator, halved per
            // zoom level, scaled by cos(latitude) and divided by density. For example, zoom 10,
            // latitude 0 and density 2 give 156543.03 / 2 / 1024 ≈ 76.44, and at latitude 60 the
            // value is half that.
            double metersPerPixel = TileSizeMetersAt0Zoom / _density * Math.Cos(latitude * Math.PI / 180) / Math.Pow(2, zoom);

            // A difference below double.Epsilon counts as no change, so no new MapScale or event
            // is produced.
            if (Scale != null && Math.Abs(Scale.MetersPerPixel - metersPerPixel) < double.Epsilon) return;

            double feetPerPixel = TileSizeFeetAt0Zoom / _density * Math.Cos(latitude * Math.PI / 180) / Math.Pow(2, zoom);
            // Wgs84MetersPerDegree is the equator length in meters divided by 360.
            double dipsPerDegree = metersPerPixel / Wgs84MetersPerDegree;

            Scale = new MapScale(metersPerPixel, feetPerPixel, dipsPerDegree, _density);
            MapScaleChanged?.Invoke(this, new MapScaleChangedEventArgs(Scale));
        }
    }
}
