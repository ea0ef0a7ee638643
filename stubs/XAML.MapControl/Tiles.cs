// Stand-in for XAML Map Control (namespace MapControl): tiles, tile matrices, tile sources, the
// tile layer and the tile image loader. Tiles are worked out for the viewport; their images are
// loaded through the tile source, with no download and no drawing in the stand-in.
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace MapControl
{
    public class Tile
    {
        public Tile(int zoomLevel, int x, int y, int columnCount)
        {
            ZoomLevel = zoomLevel;
            X = x;
            Y = y;
            Column = ((x % columnCount) + columnCount) % columnCount;
        }

        public int ZoomLevel { get; }
        public int X { get; }
        public int Y { get; }
        public int Column { get; }
        public int Row => Y;
        public bool IsPending { get; set; } = true;
        public ImageSource Image { get; private set; }

        public void SetImageSource(ImageSource image)
        {
            IsPending = false;
            Image = image;
        }
    }

    public class TileMatrix
    {
        public TileMatrix(int zoomLevel, int xMin, int yMin, int xMax, int yMax)
        {
            ZoomLevel = zoomLevel;
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
        }

        public int ZoomLevel { get; }
        public int XMin { get; }
        public int YMin { get; }
        public int XMax { get; }
        public int YMax { get; }
    }

    public class TileSource
    {
        public string UriTemplate { get; set; }

        /// <summary>The template with {x}, {y}, {z} (and {q} for a quadkey) filled in.</summary>
        public virtual Uri GetUri(int x, int y, int zoomLevel)
        {
            if (UriTemplate == null)
            {
                return null;
            }

            var uri = UriTemplate.Replace("{x}", x.ToString()).Replace("{y}", y.ToString()).Replace("{z}", zoomLevel.ToString());
            if (uri.Contains("{q}"))
            {
                var quadkey = new char[zoomLevel];
                for (var z = zoomLevel - 1; z >= 0; z--, x /= 2, y /= 2)
                {
                    quadkey[z] = (char)('0' + 2 * (y % 2) + (x % 2));
                }
                uri = uri.Replace("{q}", new string(quadkey));
            }
            return new Uri(uri, UriKind.RelativeOrAbsolute);
        }

        /// <summary>The stand-in downloads nothing: a tile source that reads its images elsewhere overrides this.</summary>
        public virtual Task<ImageSource> LoadImageAsync(int x, int y, int zoomLevel) => Task.FromResult<ImageSource>(null);
    }

    public interface ITileImageLoader
    {
        Task LoadTilesAsync(IEnumerable<Tile> tiles, TileSource tileSource, string cacheName, IProgress<double> progress);
    }

    /// <summary>A tile layer of Bing Maps imagery in one of its modes (no metadata request in the stand-in).</summary>
    public class BingMapTileLayer : MapTileLayer
    {
        public enum MapMode { Road, Aerial, AerialWithLabels }

        public MapMode Mode { get; set; }
    }

    /// <summary>Decodes tile images and holds the HTTP client tiles are fetched with.</summary>
    public static class ImageLoader
    {
        public static System.Net.Http.HttpClient HttpClient { get; set; } = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The frozen image decoded from an encoded image buffer (PNG, JPEG, ...).</summary>
        public static Task<ImageSource> LoadImageAsync(byte[] buffer)
        {
            return Task.Run(() =>
            {
                using var stream = new System.IO.MemoryStream(buffer);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return (ImageSource)image;
            });
        }
    }

    public class TileImageLoader : ITileImageLoader
    {
        /// <summary>The cache that tile images are kept in, by source name and tile.</summary>
        public static IDistributedCache Cache { get; set; } = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));

        private readonly ConcurrentStack<Tile> tileQueue = new();
        private int taskCount;

        /// <summary>
        /// The cacheName argument is ignored and Cache is never read or written here, and pending
        /// tiles load one after another; the library's TileImageLoader keeps downloaded images in
        /// Cache under that name and loads with several tasks at once.
        /// </summary>
        public async Task LoadTilesAsync(IEnumerable<Tile> tiles, TileSource tileSource, string cacheName, IProgress<double> progress)
        {
            tileQueue.Clear();
            if (tiles == null || tileSource == null)
            {
                return;
            }

            tileQueue.PushRange(tiles.Where(t => t.IsPending).Reverse().ToArray());
            var total = tileQueue.Count;
            Interlocked.Increment(ref taskCount);
            try
            {
                while (tileQueue.TryPop(out var tile))
                {
                    tile.SetImageSource(await tileSource.LoadImageAsync(tile.X, tile.Y, tile.ZoomLevel).ConfigureAwait(false));
                    progress?.Report(total == 0 ? 1d : 1d - (double)tileQueue.Count / total);
                }
            }
            finally
            {
                Interlocked.Decrement(ref taskCount);
            }
        }
    }

    public class MapTileLayer : MapPanel
    {
        public static readonly DependencyProperty TileSourceProperty = DependencyProperty.Register(
            nameof(TileSource), typeof(TileSource), typeof(MapTileLayer), new PropertyMetadata(null, (d, _) => ((MapTileLayer)d).UpdateTileLayer(true)));
        public static readonly DependencyProperty SourceNameProperty = DependencyProperty.Register(
            nameof(SourceName), typeof(string), typeof(MapTileLayer));
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(MapTileLayer));
        public static readonly DependencyProperty MinZoomLevelProperty = DependencyProperty.Register(
            nameof(MinZoomLevel), typeof(int), typeof(MapTileLayer), new PropertyMetadata(0));
        public static readonly DependencyProperty MaxZoomLevelProperty = DependencyProperty.Register(
            nameof(MaxZoomLevel), typeof(int), typeof(MapTileLayer), new PropertyMetadata(19));

        public TileSource TileSource { get => (TileSource)GetValue(TileSourceProperty); set => SetValue(TileSourceProperty, value); }
        public string SourceName { get => (string)GetValue(SourceNameProperty); set => SetValue(SourceNameProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public int MinZoomLevel { get => (int)GetValue(MinZoomLevelProperty); set => SetValue(MinZoomLevelProperty, value); }
        public int MaxZoomLevel { get => (int)GetValue(MaxZoomLevelProperty); set => SetValue(MaxZoomLevelProperty, value); }

        public ITileImageLoader TileImageLoader { get; set; } = new TileImageLoader();
        public TileMatrix TileMatrix { get; private set; }
        public ICollection<Tile> Tiles { get; private set; } = new List<Tile>();

        protected override void OnViewportChanged(ViewportChangedEventArgs e)
        {
            base.OnViewportChanged(e);
            UpdateTileLayer(false);
        }

        /// <summary>Works out the tiles that cover the parent map's view and loads their images.</summary>
        protected virtual void UpdateTileLayer(bool resetTiles)
        {
            var map = ParentMap;
            if (map == null || TileSource == null || map.ActualWidth <= 0d || map.ActualHeight <= 0d)
            {
                Tiles = new List<Tile>();
                return;
            }

            var zoomLevel = Math.Min(Math.Max((int)Math.Floor(map.ZoomLevel + 0.001), MinZoomLevel), MaxZoomLevel);
            var count = 1 << zoomLevel;
            var box = map.ViewRectToBoundingBox(new Rect(0d, 0d, map.ActualWidth, map.ActualHeight));
            int X(double lon) => (int)Math.Floor((lon + 180d) / 360d * count);
            int Y(double lat) => (int)Math.Floor((1d - WebMercatorProjection.LatitudeToY(Math.Min(Math.Max(lat, -85d), 85d)) / 180d) / 2d * count);
            var matrix = new TileMatrix(zoomLevel, X(box.West), Math.Max(0, Y(box.North)), X(box.East), Math.Min(count - 1, Y(box.South)));
            if (!resetTiles && TileMatrix != null && TileMatrix.ZoomLevel == matrix.ZoomLevel && TileMatrix.XMin == matrix.XMin
                && TileMatrix.YMin == matrix.YMin && TileMatrix.XMax == matrix.XMax && TileMatrix.YMax == matrix.YMax)
            {
                return;
            }

            TileMatrix = matrix;
            var tiles = new List<Tile>();
            for (var y = matrix.YMin; y <= matrix.YMax; y++)
            {
                for (var x = matrix.XMin; x <= matrix.XMax; x++)
                {
                    tiles.Add(new Tile(zoomLevel, x, y, count));
                }
            }
            Tiles = tiles;
            _ = TileImageLoader?.LoadTilesAsync(tiles, TileSource, SourceName, null);
        }
    }
}

namespace MapControl.Caching
{
    /// <summary>A tile image kept in a cache, with the time it stops being fresh.</summary>
    public class ImageCacheItem
    {
        public byte[] Buffer { get; set; }
        public DateTime Expiration { get; set; }
    }
}
