/*
 * Draws one cluster marker on the Google map. ConfigureMarker first creates it as a hidden
 * placeholder, and UpdateMarker later sets its visibility, anchor, position and a Glide-loaded
 * icon built from the cluster's count, fill color and theme. A change to Count redraws the marker,
 * as do the properties the base visual already watches. A redraw is skipped when its options and
 * position match the ones last drawn.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps.Model;
using Galsanex.Droid.Renderers;
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Galsanex.Views.Map;
using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    sealed class ClusterMarkerVisual : MarkerVisual
    {
        readonly Context _context;
        ClusterMapMarkerOptions? _currentClusterOptions;

        public ClusterMarkerVisual(Context context, MarkerOptions options)
            : base(options)
        {
            _context = context;
        }

        /// <summary>
        /// Count is added to the watched properties so that a new cluster size redraws the icon.
        /// </summary>
        protected override bool IsViewModelPropertyRelevantToVisual(string? propertyName)
        {
            return base.IsViewModelPropertyRelevantToVisual(propertyName)
                   || propertyName == nameof(ClusterMarkerViewModel.Count);
        }

        protected override Task OnViewModelPropertyChange(string? propertyName)
        {
            // A count change is handled here synchronously and never reaches the base handler.
            if (propertyName == nameof(ClusterMarkerViewModel.Count))
            {
                UpdateMarker();
                return Task.CompletedTask;
            }

            return base.OnViewModelPropertyChange(propertyName);
        }

        protected override void UpdateMarker()
        {
            if (Marker == null)
                return;

#pragma warning disable CA1508 // Avoid dead conditional code (false positive since _viewModel is no readonly)
            if (GeometryViewModel is not ClusterMarkerViewModel viewModel)
                return;

            // A missing count is drawn as 0.
            var clusterOptions = new ClusterMapMarkerOptions(viewModel.Count.GetValueOrDefault(), viewModel.GetFillColor(), Theme);
            var position = GeometryViewModel.GetPosition();
            // The redraw is skipped only when both the icon options and the marker's position
            // match, so a cluster that has only moved is still redrawn.
            if (_currentClusterOptions == clusterOptions && LatLngExtensions.Equals(Marker.Position, position))
                return;

            // The options are stored before Render runs, so a second call made before the main
            // thread gets to it is skipped as a duplicate. A hidden marker loads no icon, so its
            // options are not kept and the icon is loaded when it is shown.
            _currentClusterOptions = viewModel.IsVisible ? clusterOptions : null;
            if (MainThread.IsMainThread)
                Render();
            else
                MainThread.BeginInvokeOnMainThread(Render);

            // Marker properties are changed only inside Render, which runs directly on the main
            // thread or is posted to it.
            void Render()
            {
                // The z-index of 600 matches the one set in ConfigureMarker, so the stacking stays
                // the same before and after the first render.
                Marker.ZIndex = 600;
                Marker.Visible = viewModel.IsVisible;
                var anchor = MarkerBitmapGenerator.GetAnchor(clusterOptions);
                Marker.SetAnchor(anchor.x, anchor.y);
                Marker.Position = position.ToLatLng(Marker.Position);
                if (viewModel.IsVisible)
                    Marker.LoadWithGlide(clusterOptions, _context);
            }
        }

#pragma warning restore CA1508

        public static void ConfigureMarker(MarkerOptions markerOptions, ScreenGeometryViewModel geometry)
        {
            // The empty bitmap and the hidden flag keep a new marker invisible until UpdateMarker
            // sets its real icon and visibility.
            markerOptions.SetIcon(BitmapDescriptorFactory.FromBitmap(MarkerBitmapGenerator.EmptyBitmap));
            markerOptions.SetPosition(geometry.GetPosition().ToLatLng());
            markerOptions.Visible(false);
            markerOptions.InvokeZIndex(600);
        }
    }
}
