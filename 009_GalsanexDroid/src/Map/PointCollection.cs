/*
 * Keeps map markers in step with a set of ScreenGeometryViewModel items. It splits them between
 * two marker collections: one for ActiveEditableVertexViewModel items and one for everything else.
 * Update records the changes in Geometries, stages them in each collection by type, then redraws
 * both on the main thread. Reset compares a full item list with Geometries and passes the
 * differences to Update. Theme changes reach both collections. A shared click listener raises
 * EditVertexClicked when an editable-vertex marker is tapped.
 */
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;
using DynamicData;
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Linq;
using Galsanex.ViewModel.Map;
using Galsanex.Views;

using MainThread = Xamarin.Essentials.MainThread;

namespace Galsanex.Droid.Map
{
    internal sealed class PointCollection : ScreenGeometryCacheBinder, IAppThemeAware
    {
        private readonly LoadingHelper _loadingHelper;
        private readonly MarkerVisualCollection<ActiveEditableVertexViewModel> _activeEditableVertexMarkers;
        private readonly MarkerVisualCollection<ScreenGeometryViewModel> _pointMarkers;

        private AppTheme _theme;

        public PointCollection(Context context, MarkerManager markerManager, LoadingHelper loadingHelper)
        {
            // Both collections build markers with the same configure step and PointMarkerVisual
            // factory. They differ only in which view models they hold.
            _activeEditableVertexMarkers = new MarkerVisualCollection<ActiveEditableVertexViewModel>(markerManager,
                PointMarkerVisual.ConfigureMarker,
                options => new PointMarkerVisual(context, options));

            _pointMarkers = new MarkerVisualCollection<ScreenGeometryViewModel>(markerManager,
                PointMarkerVisual.ConfigureMarker,
                options => new PointMarkerVisual(context, options));

            // One listener serves both collections. It consumes a click only when the marker
            // belongs to the editable-vertex collection.
            var listener = new EditingVertexMarkerListener(this);
            _activeEditableVertexMarkers.SetOnMarkerClickListener(listener);
            _pointMarkers.SetOnMarkerClickListener(listener);

            _loadingHelper = loadingHelper;
        }

        public event EventHandler<EditVertexClickEvenArgs> EditVertexClicked;

        public AppTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;

                _pointMarkers.Theme = value;
                _activeEditableVertexMarkers.Theme = value;
            }
        }

        /// <summary>
        /// Looks only in the non-vertex collection, so editable-vertex markers are not matched
        /// here.
        /// </summary>
        public ScreenGeometryViewModel FindGeometryForMarker(Marker marker)
        {
            return _pointMarkers.TryGetGeometryForMarker(marker.Id);
        }
        /// <summary>
        /// Both collections get the same listener that the caller passes in.
        /// </summary>
        public void SetOnMarkerClickListener(GoogleMap.IOnMarkerClickListener markerClickListener)
        {
            _pointMarkers.SetOnMarkerClickListener(markerClickListener);
            _activeEditableVertexMarkers.SetOnMarkerClickListener(markerClickListener);
        }

        protected override void Clear()
        {
            _activeEditableVertexMarkers.Clear();
            _pointMarkers.Clear();

            Geometries.Clear();
        }

        /// <summary>
        /// Base disposal runs first. Marker collections are cleared and disposed only on explicit
        /// disposal, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }

            (this as ObservableCollectionBinder<ScreenGeometryViewModel>).Clear();

            _activeEditableVertexMarkers.Dispose();
            _pointMarkers.Dispose();
        }

        /// <summary>
        /// FindDifferences compares the wanted items with the current Geometries. Its added and
        /// removed results go through the same path as an incremental change.
        /// </summary>
        protected override async Task Reset(System.Collections.Generic.IEnumerable<ScreenGeometryViewModel> items)
        {
            (var added, var removed) = ScreenGeometryViewModel.FindDifferences(items, Geometries);
            await (this as ObservableCollectionBinder<ScreenGeometryViewModel>).Update(added, removed);
        }

        protected override async Task Update(System.Collections.Generic.IEnumerable<ScreenGeometryViewModel> addedItems,
            System.Collections.Generic.IEnumerable<ScreenGeometryViewModel> removedItems)
        {
            var loadingDisposable = Disposable.Empty;
            // Both inputs are read into lists once, because each is enumerated several times
            // below.
            var addedList = addedItems.ToList();
            var removedList = removedItems.ToList();

            int total = addedList.Count + removedList.Count;
            if (total == 0)
            {
                return;
            }

            // The loading indicator shows only for more than ten changes. For example, 6 added
            // plus 5 removed is 11 and shows it, while 5 plus 5 does not. The using block hides it
            // again once the visuals are updated.
            if (total > 10)
            {
                loadingDisposable = _loadingHelper.EnableLoading();
            }

            using (loadingDisposable)
            {

                // Removals run before additions, so an item in both lists ends up present.
                Geometries.RemoveMany(removedList);
                Geometries.AddRange(addedList);

                _activeEditableVertexMarkers.StagePendingUpdate(addedList.OfType<ActiveEditableVertexViewModel>(),
                    removedList.OfType<ActiveEditableVertexViewModel>());

                // Everything that is not an editable vertex goes to the plain point markers, so
                // each item is staged in exactly one collection.
                _pointMarkers.StagePendingUpdate(addedList.Where(g => g is not ActiveEditableVertexViewModel),
                    removedList.Where(g => g is not ActiveEditableVertexViewModel));

                // Marker visuals are changed on the main thread; the staging above can run on any
                // thread.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    _activeEditableVertexMarkers.UpdateVisuals();
                    _pointMarkers.UpdateVisuals();
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returning false lets the map's default marker click handling proceed.
        /// </summary>
        private bool HandleEditingVertexClick(Marker marker)
        {
            ActiveEditableVertexViewModel geometry = _activeEditableVertexMarkers.TryGetGeometryForMarker(marker.Id);
            if (geometry == null)
            {
                return false;
            }

            EditVertexClicked?.Invoke(this, new EditVertexClickEvenArgs(geometry));
            return true;
        }

        /// <summary>
        /// Derives from Java.Lang.Object so that it can implement the Java-side click listener
        /// interface.
        /// </summary>
        private sealed class EditingVertexMarkerListener : Java.Lang.Object, GoogleMap.IOnMarkerClickListener
        {
            private readonly PointCollection _pointCollection;

            public EditingVertexMarkerListener(PointCollection pointCollection)
            {
                _pointCollection = pointCollection;
            }

            public bool OnMarkerClick(Marker marker)
            {
                return _pointCollection.HandleEditingVertexClick(marker);
            }
        }
    }

    /// <summary>
    /// Carries the editable vertex whose marker was clicked.
    /// </summary>
    public class EditVertexClickEvenArgs : EventArgs
    {
        public EditVertexClickEvenArgs(ActiveEditableVertexViewModel vertex)
        {
            Vertex = vertex;
        }

        public ActiveEditableVertexViewModel Vertex { get; }
    }
}
