/*
 * Adapts an MBTiles database to MapControl's TileSource. Each tile request reads the image bytes
 * for x, y and zoom level and decodes them with ImageLoader, returning null when no bytes exist.
 * Disposing the source disposes its tile data. HttpResponse pairs a byte buffer with an optional
 * max age.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using MapControl;
using System.Net.Http;
using Polly.Retry;
using Polly;
using System.Runtime.CompilerServices;
using GongSolutions.Wpf.DragDrop;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.OfflineLayers
{
    internal class HttpResponse
    {
        public HttpResponse(byte[] buffer, TimeSpan? maxAge)
        {
            Buffer = buffer;
            MaxAge = maxAge;
        }

        public byte[] Buffer { get; }
        public TimeSpan? MaxAge { get; }
    }


    public sealed class MBTileSource : TileSource, IAsyncDisposable
    {
        public MBTileSource(MBTileData tiledata)
        {
            TileData = tiledata;
        }

        public MBTileData TileData { get; }


        public async override Task<ImageSource?> LoadImageAsync(
            int x, int y, int zoomLevel)
        {
            var imageryBuffer = await TileData.ReadImageBuffer(x, y, zoomLevel);

            return imageryBuffer != null ? await ImageLoader.LoadImageAsync(imageryBuffer) : null;
        }

        public async ValueTask DisposeAsync()
        {
            await TileData.DisposeAsync();
        }
    }
}
