using Android.Content;
using Android.Gms.Maps.Model;
using Galsanex.Droid.Renderers;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;

namespace Galsanex.Droid.Map
{
    /// <summary>
    /// Point marker whose bitmap and anchor come from the geometry's marker options; the bitmap is
    /// reloaded only when those options change.
    /// </summary>
    internal sealed class PointMarkerVisual : MarkerVisual
    {
        private readonly Context _context;
        private MapMarkerOptions _currentMarkerOptions;

        public PointMarkerVisual(Context context, MarkerOptions options) : base(options)
        {
            _context = context;
        }

        /// <summary>
        /// Placed at z 800, above the location marker and its circle, and hidden until UpdateMarker
        /// runs.
        /// </summary>
        public static void ConfigureMarker(MarkerOptions markerOptions, ScreenGeometryViewModel geometry)
        {
            // Empty out the bitmap for the moment; it is filled in when the marker is updated
            markerOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap));
            markerOptions.SetPosition(geometry.GetPosition().ToLatLng());
            markerOptions.Visible(false);
            markerOptions.InvokeZIndex(800);
        }

        protected override void OnGeometryViewModelChanged(ScreenGeometryViewModel geometry)
        {
            // Mark that we know this isn't the same as what we previously handled
            _currentMarkerOptions = null;

            base.OnGeometryViewModelChanged(geometry);
        }

        protected override void OnMarkerChanged(Marker marker)
        {
            // Mark that we know this isn't the same as what we previously handled
            _currentMarkerOptions = null;

            base.OnMarkerChanged(marker);
        }

        protected override void UpdateMarker()
        {
            var marker = Marker;
            // Nothing is loaded while hidden, so a marker gets its bitmap only once it is visible.
            if (marker == null || !IsVisible)
            {
                return;
            }

            var geometry = GeometryViewModel;

            switch (geometry)
            {
                case null:
                    return;
                // A selected geometry asks for options in the Selected state, so its bitmap can
                // differ from the normal one.
                case { IsSelected: true }:
                {
                    var options = geometry.GetMapMarkerOptions(MapMarkerState.Selected, Theme);
                    // The equality here depends on how the options type defines ==; matching
                    // options skip the reload and also the visibility check below.
                    if (options == _currentMarkerOptions)
                        return;
                    _currentMarkerOptions = options;
                    // Anchor the marker by its center-ish
                    var anchor = MarkerBitmapGenerator.GetAnchor(options);
                    marker.SetAnchor(anchor.Item1, anchor.Item2);
                    // Fill in the bitmap
                    marker.LoadWithGlide(options, _context);
                    break;
                }
                default:
                {
                    var options = geometry.GetMapMarkerOptions(MapMarkerState.Normal, Theme);
                    if (options == _currentMarkerOptions)
                        return;
                    _currentMarkerOptions = options;
                    // Anchor the marker by its center-ish
                    var anchor = MarkerBitmapGenerator.GetAnchor(options);
                    marker.SetAnchor(anchor.Item1, anchor.Item2);
                    // Fill in the bitmap
                    marker.LoadWithGlide(options, _context);
                    break;
                }
            }

            // At this point IsVisible is always true, since a hidden marker returned earlier.
            if (marker.Visible != IsVisible)
            {
                // Local changes are less expensive than touching the marker
                marker.Visible = IsVisible;
            }
        }
    }
}
