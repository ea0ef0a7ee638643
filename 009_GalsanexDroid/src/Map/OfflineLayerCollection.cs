/*
 * Mirrors a collection of offline layer options onto a Google map as tile overlays, one for each
 * option whose type is MBTiles. _tileOverlays maps each option to its overlay, and _currentZIndex
 * counts overlays stacked above the base z-index of 200, so each new overlay lands on top. Update
 * first drops removed options and renumbers the rest, then opens each added database and creates
 * its overlay on the main thread. Replaced and removed overlays are disposed last, and Clear
 * disposes everything and restarts the count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Extensions.ObjectPool;
using Galsanex.Views;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    internal sealed class OfflineLayerCollection : ObservableCollectionBinder<OfflineLayerOption>
    {
        private readonly GoogleMap _googleMap;

        private readonly ConcurrentDictionary<OfflineLayerOption, BaseMapLayer> _tileOverlays =
            new ConcurrentDictionary<OfflineLayerOption, BaseMapLayer>();

        private int _currentZIndex;

        public OfflineLayerCollection(GoogleMap googleMap)
        {
            _googleMap = googleMap;
        }

        protected override void Clear()
        {
            foreach (var layer in _tileOverlays.Values)
                layer.Dispose();
            _tileOverlays.Clear();
            _currentZIndex = 0;
        }

        protected override async Task Reset(IEnumerable<OfflineLayerOption> items)
        {
            // Every current key is passed as removed, so each option in items gets a freshly
            // created overlay even if it was already shown.
            await Update(items, _tileOverlays.Keys);
        }

        protected override async Task Update(IEnumerable<OfflineLayerOption> addedItems, IEnumerable<OfflineLayerOption> removedItems)
        {
            var layersToDispose = new List<BaseMapLayer>();
            foreach (var removed in removedItems)
            {
                if (_tileOverlays.TryRemove(removed, out var layerOption)) 
                    layersToDispose.Add(layerOption);
            }
            if (layersToDispose.Any())
            {
                // Renumbering keeps the remaining overlays in their existing order but closes
                // gaps: with overlays at 200, 201 and 202, removing the middle one leaves 200 and
                // 201 and sets the count to 2, so the next added layer gets 202.
                _currentZIndex = 0;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    //Renumber the remaining overlay z-indexes from the base value
                    foreach (var layer in _tileOverlays.Values.OrderBy(x => x.Overlay.ZIndex))
                    {
                        layer.Overlay.ZIndex = 200 + _currentZIndex;
                        _currentZIndex++;
                    }
                });
            }

            foreach (var layer in addedItems)
            {
                // Other offline types get no overlay and no dictionary entry.
                if (layer.OfflineType != OfflineType.MBTiles) 
                    continue;

                var database = await MBTileData.CreateAsync(layer.Filepath, MainActivity.App.Logger);
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    var tileOverlay = BaseMapLayer.AddToMap(_googleMap, new MBTileLayerOverlayProvider(database), 200 + _currentZIndex);
                    _currentZIndex++;
                    // An option that is already mapped has its old overlay swapped out and queued
                    // for disposal at the end rather than disposed here.
                    _tileOverlays.AddOrUpdate(layer, tileOverlay, (_, oldLayer) =>
                    {
                        layersToDispose.Add(oldLayer);
                        return tileOverlay;
                    });

                    if (database.BoundingBox != null)
                    {
                        var bounds = new LatLngBounds(new LatLng(database.BoundingBox.South, database.BoundingBox.West),
                            new LatLng(database.BoundingBox.North, database.BoundingBox.East));
                        // The camera moves only when its target lies outside the database's
                        // bounds, and then fits the whole box with zero padding.
                        if (!bounds.Contains(_googleMap.CameraPosition.Target))
                        {
                            var update = CameraUpdateFactory.NewLatLngBounds(bounds, 0);
                            _googleMap.AnimateCamera(update);
                        }
                    }
                }).ConfigureAwait(false);
            }

            if (layersToDispose.Count > 0)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    //release the rest of the layers
                    layersToDispose.ForEach(l => l.Dispose());
                });
            }
        }
    }
}
