/*
 * Manages one MarkerManager collection of map markers for a set of screen geometries and pairs
 * each geometry with a MarkerVisual. Callers first call StagePendingUpdate, which records
 * additions and removals under a lock and hands the visuals of removed geometries to added ones
 * where it can. They then call UpdateVisuals, which on the main thread disposes the visuals staged
 * for removal, creates Google Map markers for visuals that lack one and binds each marker to its
 * geometry. The lock on the visual map also guards the pending removal list. The marker id map is
 * filled during rendering and answers click lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;
using LorroMex;

namespace Galsanex.Droid.Map
{
    class MarkerVisualCollection<T> : IAppThemeAware, IDisposable where T : ScreenGeometryViewModel
    {
        /// <summary>
        /// Maps a marker id to its geometry. It is filled during UpdateVisuals rendering and read
        /// by TryGetGeometryForMarker.
        /// </summary>
        readonly Dictionary<string, T> _markerIdMap = new Dictionary<string, T>();
        /// <summary>
        /// Maps each geometry to its visual, and locking this dictionary also guards
        /// _pendingRemove.
        /// </summary>
        readonly Dictionary<T, MarkerVisual> _visuals = new Dictionary<T, MarkerVisual>();
        readonly Action<MarkerOptions, T> _configureOptions;
        readonly Func<MarkerOptions, MarkerVisual> _createVisual;
        readonly MarkerManager.Collection _markerCollection;
        AppTheme _theme;
        /// <summary>
        /// Holds visuals taken off their geometries but not yet disposed. UpdateVisuals takes and
        /// disposes them, and StagePendingUpdate may reuse them before that happens.
        /// </summary>
        List<MarkerVisual>? _pendingRemove;

        public MarkerVisualCollection(MarkerManager markerManager, Action<MarkerOptions, T> configureOptions, Func<MarkerOptions, MarkerVisual> createVisual)
        {
            _configureOptions = configureOptions ?? throw new ArgumentNullException(nameof(configureOptions));
            _createVisual = createVisual ?? throw new ArgumentNullException(nameof(createVisual));

            _markerCollection = markerManager.NewCollection();
        }

        public AppTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                // Visuals created later get the theme through CreateVisual, so existing and new
                // visuals alike follow the current theme.
                lock (_visuals)
                {
                    foreach (var visual in _visuals.Values)
                        visual.Theme = value;
                }
            }
        }

        public void Dispose()
        {
            _markerCollection.SetOnMarkerClickListener(null);
            Clear();
            _markerCollection.Dispose();
        }
        
        public void Clear()
        {
            // The markers are removed from the map collection first, and then their visuals are
            // disposed and forgotten.
            _markerCollection.Clear();
            lock (_visuals)
            {
                _visuals.Values.ForEach(v => v.Dispose());
                _visuals.Clear();
            }
            _markerIdMap.Clear();
        }

        protected void Add(T geometry)
        {
            lock (_visuals)
            {
                // A geometry that is already present keeps its visual. A new one gets a visual
                // with no marker yet, and UpdateVisuals creates that marker.
                if (_visuals.ContainsKey(geometry))
                    return;

                var visual = CreateVisual(geometry);
                _visuals[geometry] = visual;
            }
        }

        protected MarkerVisual? Remove(T geometry)
        {
            lock (_visuals)
            {
                if (_visuals.TryGetValue(geometry, out var visual))
                {
                    _visuals.Remove(geometry);
                    return visual;
                }
            }

            return null;
        }

        /// <summary>
        /// Moves a visual from one geometry to another. Clearing GeometryViewModel makes the next
        /// UpdateVisuals see a mismatch and call Enable with the new geometry. On the main thread
        /// with an existing marker, Enable is also called right away.
        /// </summary>
        void RecycleMarkerWithNewGeometryViewModel(MarkerVisual existingMarker, T newGeometry, T? oldGeometry)
        {
            lock (_visuals)
            {
                if (oldGeometry != null)
                    _visuals.Remove(oldGeometry);
                existingMarker.GeometryViewModel = null;
                _visuals[newGeometry] = existingMarker;
            }

            if (MainThread.IsMainThread && existingMarker.Marker != null)
                existingMarker.Enable(existingMarker.Marker, newGeometry);
        }

        public void StagePendingUpdate(IEnumerable<T> addItems, IEnumerable<T> removeItems)
        {
            var add = new Queue<T>(addItems);
            var remove = new List<MarkerVisual>();

            // Each removed geometry that has a visual hands it to the next queued addition. With 3
            // additions and 2 such removals, 2 markers are reused and 1 addition is left for the
            // second loop.
            foreach (var item in removeItems)
            {
                if (add.Count > 0)
                {
                    lock (_visuals)
                    {
                        if (_visuals.TryGetValue(item, out var visual))
                        {
                            var reused = add.Dequeue();
                            RecycleMarkerWithNewGeometryViewModel(visual, reused, item);
                            continue;
                        }
                    }
                }

                // A removal that could not be reused leaves the visual map and waits in the local
                // list for disposal.
                var visualToRemove = Remove(item);
                if (visualToRemove != null)
                    remove.Add(visualToRemove);
            }

            // Each remaining addition first takes a visual from the earlier pending removals if
            // that visual still has a marker and a geometry of type T, and otherwise a new visual
            // is created. This call's own removals join the pending list only after this loop, so
            // they are not reused here.
            foreach (var item in add)
            {
                lock (_visuals)
                {
                    var pendingRemove = _pendingRemove;
                    if (pendingRemove?.Count > 0)
                    {
                        var possibleReuse = pendingRemove?.FirstOrDefault();
                        if (possibleReuse?.Marker != null && possibleReuse.GeometryViewModel is T geometry)
                        {
                            pendingRemove.Remove(possibleReuse);

                            RecycleMarkerWithNewGeometryViewModel(possibleReuse, item, null);
                            continue;
                        }
                    }
                }

                Add(item);
            }

            if (remove.Count > 0)
            {
                lock (_visuals)
                {
                    // Removals pile up across calls until UpdateVisuals takes the list.
                    if (_pendingRemove != null)
                        _pendingRemove.AddRange(remove);
                    else
                        _pendingRemove = remove;
                }
            }
        }

        public void UpdateVisuals()
        {
            List<MarkerVisual>? pendingRemove;
            List<KeyValuePair<T, MarkerVisual>> allVisuals;
            lock (_visuals)
            {
                // A snapshot of the visuals is copied and the pending list is taken under the
                // lock, so Render works on stable data while other threads stage more changes.
                allVisuals = _visuals.ToList();
                pendingRemove = _pendingRemove;
                _pendingRemove = null;
            }

            // When there is nothing to draw and nothing to dispose, Render is not scheduled.
            if (allVisuals.Count == 0 && (pendingRemove?.Count ?? 0) == 0)
                return;

            // Render
            if (MainThread.IsMainThread)
                Render();
            else
                MainThread.BeginInvokeOnMainThread(Render);

            void Render()
            {
                if (pendingRemove?.Count > 0)
                {
                    foreach (var visual in pendingRemove)
                        visual.Dispose();
                }

                foreach (var pair in allVisuals)
                {
                    var geometry = pair.Key;
                    var visual = pair.Value;
                    var marker = visual.Marker;
                    // A visual without a marker gets one built from the options made by the
                    // configure callback.
                    if (marker == null)
                        marker = _markerCollection.AddMarker(visual.MarkerOptions);
                    // The id map is refreshed on every render, so the id of a recycled marker
                    // points to its new geometry.
                    _markerIdMap[marker.Id] = geometry;

                    // Enable runs only for new markers or changed geometries, such as recycled
                    // visuals whose GeometryViewModel was cleared.
                    if (visual.Marker != marker 
                        || visual.GeometryViewModel != geometry)
                        visual.Enable(marker, geometry);
                }
            }
        }

        public void SetOnMarkerClickListener(GoogleMap.IOnMarkerClickListener markerClickListener)
        {
            _markerCollection.SetOnMarkerClickListener(markerClickListener);
        }

        public T? TryGetGeometryForMarker(string markerId)
        {
            // An unknown id returns null.
            return _markerIdMap.TryGetValue(markerId, out var geometry) ? geometry : default;
        }

        MarkerVisual CreateVisual(T geometry)
        {
            var markerOptions = CreateMarkerOptions(geometry);
            var visual = _createVisual(markerOptions);
            visual.Theme = Theme;
            return visual;
        }

        MarkerOptions CreateMarkerOptions(T geometry)
        {
            var options = new MarkerOptions();
            _configureOptions(options, geometry);
            return options;
        }
    }
}
