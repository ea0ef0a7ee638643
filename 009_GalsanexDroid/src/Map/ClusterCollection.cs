/*
 * Keeps the map's cluster markers in step with the cluster view models that the base binder
 * delivers. Reset compares the incoming items with the Geometries list and passes the differences
 * to Update. Update keeps only cluster view models, applies the changes to Geometries, stages them
 * on a MarkerVisualCollection and renders them on the main thread. Theme changes and the click
 * listener go straight to that collection. A hit test on a position returns the items inside each
 * hit cluster, not the clusters themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;
using DynamicData;
using Galsanex.Views;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    sealed class ClusterCollection : ScreenGeometryCacheBinder, IAppThemeAware
    {
        readonly LoadingHelper _loadingHelper;
        readonly MarkerVisualCollection<ClusterMarkerViewModel> _clusterMarkers;
        AppTheme _theme;

        public ClusterCollection(Context context, MarkerManager markerManager, LoadingHelper loadingHelper)
        {
            // Each marker starts from ClusterMarkerVisual.ConfigureMarker as a hidden marker with
            // an empty icon, and the visual created here draws the real cluster icon later.
            _clusterMarkers = new MarkerVisualCollection<ClusterMarkerViewModel>(markerManager, ClusterMarkerVisual.ConfigureMarker, options => new ClusterMarkerVisual(context, options));
            _loadingHelper = loadingHelper;
        }

        public AppTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                _clusterMarkers.Theme = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Clear here empties both the marker visuals and the cached Geometries before the
            // marker collection itself is disposed.
            if (disposing)
            {
                Clear();
                _clusterMarkers.Dispose();
            }
        }

        protected override async Task Reset(IEnumerable<ScreenGeometryViewModel> items)
        {
            var (addedItems, removedItems) = ScreenGeometryViewModel.FindDifferences(items, Geometries);

            await Update(addedItems.Cast<ClusterMarkerViewModel>(), removedItems.Cast<ClusterMarkerViewModel>());
        }

        protected override async Task Update(IEnumerable<ScreenGeometryViewModel> addedItems, IEnumerable<ScreenGeometryViewModel> removedItems)
        {
            var loading = Disposable.Empty;
            var add = addedItems.OfType<ClusterMarkerViewModel>().ToList();
            var remove = removedItems.OfType<ClusterMarkerViewModel>().ToList();
            // Added and removed items count alike. With 7 added and 5 removed the count is 12,
            // which is above the threshold of 10, so the loading indicator is shown.
            var count = add.Count + remove.Count;
            if (count == 0)
                return;

            if (count > 10)
                loading = _loadingHelper.EnableLoading();

            // UpdateVisuals is invoked on the main thread, so its Render runs synchronously and
            // the loading handle is released only after the markers are drawn.
            using (loading)
            {
                Geometries.RemoveMany(remove);
                Geometries.AddRange(add);

                _clusterMarkers.StagePendingUpdate(add, remove);
                await MainThread.InvokeOnMainThreadAsync(() => _clusterMarkers.UpdateVisuals()).ConfigureAwait(false);
            }
        }

        protected override void Clear()
        {
            _clusterMarkers.Clear();
            Geometries.Clear();
        }

        public ScreenGeometryViewModel FindGeometryForMarker(Marker marker)
        {
            return _clusterMarkers.TryGetGeometryForMarker(marker.Id);
        }

        public override IEnumerable<ScreenGeometryViewModel> FindGeometryForPosition(GARRINIX.Geometry.Point2D position, double toleranceInMeters)
        {
            // Each hit from the base search is cast to a cluster and replaced by its ClusterItems,
            // so callers receive the clustered items.
            return base.FindGeometryForPosition(position, toleranceInMeters)
                .SelectMany(g => ((ClusterMarkerViewModel)g).ClusterItems);
        }
        
        public void SetOnMarkerClickListener(GoogleMap.IOnMarkerClickListener markerClickListener)
        {
            _clusterMarkers.SetOnMarkerClickListener(markerClickListener);
        }
    }
}
