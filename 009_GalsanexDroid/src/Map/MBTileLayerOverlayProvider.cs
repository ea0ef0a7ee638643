/*
 * Serves map tiles from an MBTileData store to the Android Maps tile overlay. Each request is
 * checked against the store's zoom range, the image bytes are read synchronously, and the bytes
 * are wrapped in a 256-pixel tile.
 */
using System;
using System.Threading.Tasks;
using Android.Gms.Maps.Model;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;

namespace Galsanex.Droid.Map
{
    internal sealed class MBTileLayerOverlayProvider : Java.Lang.Object, ITileProvider
    {
        private const int TileSize = 256;

        private readonly int? _maxZoom;
        private readonly int? _minZoom;

        private readonly MBTileData _tileData;

        public MBTileLayerOverlayProvider(MBTileData tileData)
        {
            _tileData = tileData;
            _minZoom = _tileData.GetMinZoomLevel();
            _maxZoom = _tileData.GetMaxZoomLevel();
        }

        public Tile GetTile(int x, int y, int zoom)
        {
            // A lifted comparison against a null bound yields false, so a missing minimum or
            // maximum zoom leaves that side open.
            if (zoom < _minZoom || zoom > _maxZoom)
            {
                return null;
            }

            var readTask = _tileData.ReadImageBuffer(x, y, zoom);
            var buffer = MainThread.IsMainThread ?
                Task.Run(async () => await readTask).GetAwaiter().GetResult() : readTask.Result;
            if (buffer == null || buffer.Length == 0)
            {
                return null;
            }

            return new Tile(TileSize, TileSize, readTask.Result);
        }
    }
}
