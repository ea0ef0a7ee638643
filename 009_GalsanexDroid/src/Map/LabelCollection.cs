/*
 * Keeps the map's label markers in step with the screen geometries that the base binder delivers.
 * Reset compares the incoming items with Geometries. Update applies the additions and removals to
 * Geometries, stages them on a MarkerVisualCollection of LabelMarkerVisual instances and renders
 * them on the main thread. The theme and the marker click listener are forwarded to that
 * collection, and a tapped marker leads back to its geometry through its marker id.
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
using Galsanex.ViewModel.Map;
using Galsanex.Views;
using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    sealed class LabelCollection : ScreenGeometryCacheBinder, IAppThemeAware
    {
        readonly LoadingHelper _loadingHelper;
        readonly MarkerVisualCollection<ScreenGeometryViewModel> _labelMarkers;
        AppTheme _theme;

        public LabelCollection(Context context, MarkerManager markerManager, LoadingHelper loadingHelper)
        {
            _labelMarkers = new MarkerVisualCollection<ScreenGeometryViewModel>(markerManager, LabelMarkerVisual.ConfigureMarker, options => new LabelMarkerVisual(context, options));
            _loadingHelper = loadingHelper;
        }

        public AppTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                _labelMarkers.Theme = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                Clear();
                _labelMarkers.Dispose();
            }
        }

        protected override async Task Reset(IEnumerable<ScreenGeometryViewModel> items)
        {
            var (addedItems, removedItems) = ScreenGeometryViewModel.FindDifferences(items, Geometries);
            // No cast or type filter is applied, so any kind of screen geometry gets a label
            // marker.
            await Update(addedItems, removedItems);
        }

        protected override async Task Update(IEnumerable<ScreenGeometryViewModel> addedItems, IEnumerable<ScreenGeometryViewModel> removedItems)
        {
            var loading = Disposable.Empty;
            var add = addedItems.ToList();
            var remove = removedItems.ToList();
            var count = add.Count + remove.Count;
            if (count == 0)
                return;

            // Only batches of more than 10 changes show the loading indicator, and smaller ones
            // update without it.
            if (count > 10)
                loading = _loadingHelper.EnableLoading();

            using (loading)
            {
                Geometries.RemoveMany(remove);
                Geometries.AddRange(add);

                _labelMarkers.StagePendingUpdate(add, remove);
                // Render runs synchronously on the main thread here, so the loading handle is
                // released only after the markers are drawn.
                await MainThread.InvokeOnMainThreadAsync(() => _labelMarkers.UpdateVisuals()).ConfigureAwait(false);
            }
        }

        protected override void Clear()
        {
            _labelMarkers.Clear();
            Geometries.Clear();
        }

        public ScreenGeometryViewModel? FindGeometryForMarker(Marker marker)
        {
            // Returns null for a marker id that no render of this collection has recorded, such as
            // the id of a marker from another collection.
            return _labelMarkers.TryGetGeometryForMarker(marker.Id);
        }
        
        public void SetOnMarkerClickListener(GoogleMap.IOnMarkerClickListener markerClickListener)
        {
            _labelMarkers.SetOnMarkerClickListener(markerClickListener);
        }
    }
}
