/*
 * Downloads map tiles covering a geographic box into a new MBTiles database, over a range of zoom
 * levels, for offline use. DownloadTilesAsync gets one tile grid per zoom level from GetTileGrids
 * and creates the database on the first grid. For each grid it builds MBTile objects and passes
 * them to LoadTilesAsync, which runs up to MaxLoadTasks workers that pull from one shared stack.
 * Each worker reads a tile from the TileImageCache when it has a cache key, and otherwise fetches
 * it over HTTP. Non-empty images are written to the database, and OnDownloadComplete updates
 * progress counters and a running failure count that stops HTTP requests once it reaches five.
 * Cancel sets a flag that the loop and the workers check between steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Geometry;
using SkiaSharp;
using Galsanex.Model;
using Galsanex.ViewModel.Map;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Shapes;
using Matrix = Xamarin.Forms.Shapes.Matrix;
using Path = System.IO.Path;
using Point = Xamarin.Forms.Point;
using Rectangle = Xamarin.Forms.Rectangle;
using Size = System.Drawing.Size;

namespace Galsanex.Views.Map
{
    /// <summary>
    /// Blob cache whose entries are tile image buffers with an expiration. The two Transform
    /// overrides convert between TileImageCacheItem and the stored BlobCacheItem, and store the
    /// expiration as DateTime ticks.
    /// </summary>
    public class TileImageCache : BlobCache
    {
        public TileImageCache(string path) : base(path)
        {
        }

        /// <summary>
        /// Any exception from the lookup or the transform becomes a null result, so callers cannot
        /// tell a failure from a cache miss.
        /// </summary>
        public async Task<TileImageCacheItem?> GetAsync(string key, string? regionName = null)
        {
            if (regionName != null) throw new NotSupportedException("SQLiteCache does not support named regions.");
            if (key == null) throw new ArgumentNullException("key", "The parameter key must not be null.");

            try
            {
                // Set before the lookup, so the timestamp moves forward even when the lookup then
                // fails.
                LastCacheRequest = DateTime.Now;
                var cacheItem = await GetBlobItemAsync(key);
                // The "as" cast yields null when the transformed value is not a
                // TileImageCacheItem.
                return TryTransform(cacheItem) as TileImageCacheItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected override BlobCacheItem? Transform(object value)
        {
            // Only TileImageCacheItem values can be stored, and anything else maps to null. A null
            // tile buffer is stored as an empty array.
            if (value is TileImageCacheItem tile)
                return new BlobCacheItem
                {
                    Buffer = tile.Buffer ?? Array.Empty<byte>(),
                    Expiration = tile.Expiration.Ticks
                };

            return null;
        }

        /// <summary>
        /// Reverses the ticks encoding, so a stored expiration of 0 comes back as
        /// DateTime.MinValue.
        /// </summary>
        protected override object Transform(BlobCacheItem blobCacheItem)
        {
            return new TileImageCacheItem
            {
                Buffer = blobCacheItem.Buffer,
                Expiration = new DateTime(blobCacheItem.Expiration)
            };
        }
    }

    /// <summary>
    /// Result of a successful tile request. Buffer is null when the server marked the tile as
    /// absent, and MaxAge comes from the Cache-Control header when present.
    /// </summary>
    internal class HttpResponse
    {
        public HttpResponse(byte[]? buffer, TimeSpan? maxAge)
        {
            Buffer = buffer;
            MaxAge = maxAge;
        }

        public byte[]? Buffer { get; }

        public TimeSpan? MaxAge { get; }
    }

    public class MBTileDownloader : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// One tile at a zoom level and grid position. Y is used directly as the row, while X may
        /// lie outside the world width and is wrapped by XIndex.
        /// </summary>
        public class MBTile
        {
            public readonly int X;

            public readonly int Y;

            public readonly int ZoomLevel;

            public MBTile(int zoomLevel, int x, int y, MBTileDownloader downloader)
            {
                Downloader = downloader;
                ZoomLevel = zoomLevel;
                X = x;
                Y = y;
            }

            /// <summary>
            /// Reads the downloader's current database, so it is null outside a DownloadTilesAsync
            /// run.
            /// </summary>
            public MBTileData? Database => Downloader._mbTileData;

            public MBTileDownloader Downloader { get; }

            /// <summary>
            /// Stays null until a non-empty image has been written. OnDownloadComplete and
            /// DownloadTilesAsync use HasValue as the success test.
            /// </summary>
            public int? DownloadSize { get; set; }

            public bool Pending { get; set; } = true;

            public int XIndex
            {
                get
                {
                    // At zoom 2 there are 4 columns, so X = -1 gives ((-1 % 4) + 4) % 4 = 3 and X
                    // = 5 gives 1. The second modulo is needed because C# % keeps the sign of a
                    // negative X.
                    var tileCount = 1 << ZoomLevel;
                    return ((X % tileCount) + tileCount) % tileCount;
                }
            }

            public event EventHandler? DownloadComplete;

            /// <summary>
            /// The downloader's counters and failure count are updated before subscribers are
            /// notified.
            /// </summary>
            public void RaiseDownloadComplete()
            {
                Downloader.OnDownloadComplete(this);
                DownloadComplete?.Invoke(this, EventArgs.Empty);
            }

            public override string ToString()
            {
                return $"{X}, {Y}, {ZoomLevel} XIndex: {XIndex}";
            }
        }

        /// <summary>
        /// A LIFO stack used as a queue. Enqueue reverses the list before PushRange, so for [a, b,
        /// c] the stack gets c, b, a pushed in turn, and a is popped first.
        /// </summary>
        public class TileQueue : ConcurrentStack<MBTile>
        {
            public void Enqueue(IEnumerable<MBTile> tiles)
            {
                PushRange(tiles.Reverse().ToArray());
            }

            public bool TryDequeue(out MBTile tile)
            {
                return TryPop(out tile);
            }
        }

        /// <summary>
        /// Caps how many worker tasks LoadTilesAsync keeps pulling tiles at once.
        /// </summary>
        public static int MaxLoadTasks { get; set; } = 6;

        static Matrix CreateTransformMatrix(Point2D translation1, double scale, double rotation, Point2D translation2)
        {
            return CreateTransformMatrix(translation1, scale, scale, rotation, translation2);
        }

        /// <summary>
        /// Moves translation1 to the origin while scaling, then applies the rotation, then
        /// translates by translation2. GetTileGrid uses this to map view pixels to tile coordinates
        /// around the map center.
        /// </summary>
        static Matrix CreateTransformMatrix(Point2D translation1, double scaleX, double scaleY, double rotation, Point2D translation2)
        {
            var matrix1 = new Matrix(scaleX, 0, 0, scaleY, -translation1.X * scaleX, -translation1.Y * scaleY);
            matrix1.Rotate(rotation);
            matrix1.Translate(translation2.X, translation2.Y);
            return matrix1;
        }

        /// <summary>
        /// Rounds the zoom to the integer tile zoom. The scale converts view pixels at the
        /// fractional zoom into tile units: for zoomLevel 10.4, tileZoom is 10, mapScale is 1024
        /// and scale is 1024 / (2^10.4 * 256) ≈ 0.00296, so a 256-pixel view spans about 0.76
        /// tiles.
        /// </summary>
        static TileMatrix GetTileGrid(Point2D centerPoint, double zoomLevel, Size renderSize, double heading)
        {
            var tileZoom = Math.Max(0, (int)Math.Round(zoomLevel));

            var mapScale = 1 << tileZoom;
            var scale = mapScale / (Math.Pow(2, zoomLevel) * 256);
            // Center in tile units. Longitude 0 maps to mapScale * 0.5, the middle column, and the
            // latitude term is subtracted because tile rows grow southward.
            var centerPixel = new Point2D(mapScale * (0.5 + centerPoint.X / 360), mapScale * (0.5 - WebMercatorProjection.LatitudeToY(centerPoint.Y) / 360));
            var viewCenter = new Point2D(renderSize.Width / 2d, renderSize.Height / 2d);

            // The view center maps onto the map center, and the view is rotated by the negated
            // heading.
            var tileMatrix = CreateTransformMatrix(viewCenter, scale, -heading, centerPixel);

            var upperLeft = tileMatrix.Transform(new Point(0, 0));
            var lowerRight = tileMatrix.Transform(new Point(renderSize.Width, renderSize.Height));
            var bounds = new Rectangle(upperLeft.X, upperLeft.Y, lowerRight.X - upperLeft.X, lowerRight.Y - upperLeft.Y);

            // Flooring turns fractional tile coordinates into inclusive tile indices. These can be
            // negative or past the world edge; CreateTiles clamps rows and XIndex wraps columns.
            return new TileMatrix(tileZoom, (int)Math.Floor(bounds.X), (int)Math.Floor(bounds.Y),
                (int)Math.Floor(bounds.X + bounds.Width), (int)Math.Floor(bounds.Y + bounds.Height));
        }

        const int TileSize = 256;

        /// <summary>
        /// Shared by all workers started in LoadTilesAsync, and cleared at the start of each level
        /// and on disposal.
        /// </summary>
        readonly TileQueue _tileQueue = new TileQueue();

        readonly TileImageCache _cache;

        readonly HttpClient _httpClient;

        readonly ILocations _locations;

        readonly ILogger _logger;

        /// <summary>
        /// Set only by Cancel, and read by the zoom loop and the workers between tiles.
        /// </summary>
        bool _cancelRequested;

        /// <summary>
        /// Running failure count for the current zoom level, reset before each grid.
        /// LoadTileImageAsync skips HTTP while it is 5 or more, and OnDownloadComplete moves it up
        /// on failure and down on success.
        /// </summary>
        int _currentFailedCount;

        /// <summary>
        /// Set by LoadTilesAsync before it starts workers, so the workers call it with the current
        /// tile source and cache name.
        /// </summary>
        Func<MBTile, Task>? _loadTileImage;

        /// <summary>
        /// Database being filled by the current run. Tiles reach it through MBTile.Database, and
        /// DisposeAsync disposes it if a run is still open.
        /// </summary>
        MBTileData? _mbTileData;

        /// <summary>
        /// Number of running worker tasks. It is changed with Interlocked because workers finish
        /// concurrently.
        /// </summary>
        int _taskCount;

        public MBTileDownloader(ILocations locations, ILogger logger, TileImageCache cache)
        {
            _locations = locations;
            _logger = logger;
            _cache = cache;
            // Owned by this instance and disposed by Dispose(true).
            _httpClient = new HttpClient();
        }

        public int ActualTilesDownloaded { get; private set; }

        public int AttemptedTilesDownloaded { get; private set; }

        public bool Cancelled { get; private set; }

        public bool DownloadInProgress { get; private set; }

        public int EstimatedTotalTiles { get; private set; }

        public string? Filename { get; set; }

        /// <summary>
        /// When null, GetTileGrids never trims levels, because a comparison against a null int? is
        /// false.
        /// </summary>
        public int? TileLimit { get; set; }

        /// <summary>
        /// Returns at once if no download is running. Otherwise it polls every 10 ms until
        /// CancelDownload has set Cancelled or the download has ended.
        /// </summary>
        public async Task Cancel()
        {
            if (!DownloadInProgress)
            {
                _logger.Warn("Download was not currently in progress when cancel was requested");
                return;
            }

            _logger.Info("Download requested");
            _cancelRequested = true;
            while (!Cancelled)
            {
                if (!DownloadInProgress) break;
                await Task.Delay(10).ConfigureAwait(false);
            }

            _logger.Info("Download cancelled");
        }

        public async Task DownloadTilesAsync(GeographicBoundingBox boundingBox, MapTileLayerSource? tileSource, string? cacheSourceName, double startingZoomLevel, int maxZoom, Size renderSize, double heading)
        {
            DownloadInProgress = true;
            MBTileData? mbTileDb = null;
            try
            {
                // Caps the deepest level at 19 when the starting zoom is below 17, and at 21
                // otherwise. For example, start 15 with maxZoom 22 gives 19.
                maxZoom = Math.Min(startingZoomLevel < 17 ? 19 : 21, maxZoom);
                var matrices = GetTileGrids(boundingBox, renderSize, startingZoomLevel, maxZoom, heading, TileLimit);

                // Sums the grid counts only. The first level also adds coarser zooms in
                // CreateTiles, so attempted tiles can exceed this estimate.
                EstimatedTotalTiles = matrices.Sum(t => t.GetTileCount());

                var isFirst = true;
                var totalCount = 0;
                var successCount = 0;
                var minZoom = maxZoom;
                var finalMaxZoom = 0;

                _logger.Debug($"Starting offline map download for {EstimatedTotalTiles} estimated tiles");
                foreach (var tileGrid in matrices)
                {
                    _currentFailedCount = 0;
                    // The database is created once, on the first grid, and that grid's zoom is
                    // written as both the initial minzoom and maxzoom.
                    if (mbTileDb == null)
                    {
                        // A blank name is treated as none, so CreateMbTileDatabase derives one
                        // through GetDatabaseFilename.
                        if (string.IsNullOrWhiteSpace(Filename))
                            Filename = null;
                        mbTileDb = _mbTileData = await CreateMbTileDatabase(boundingBox, cacheSourceName, tileGrid.ZoomLevel, Filename);
                        // Stores the name actually used, after invalid characters were replaced.
                        Filename = Path.GetFileNameWithoutExtension(mbTileDb!.Filepath);
                        _logger.Info("Creating MB File database: " + mbTileDb!.Filepath);
                        mbTileDb.Metadata["name"] = Path.GetFileNameWithoutExtension(mbTileDb.Filepath);
                        mbTileDb.Metadata["format"] = "jpg";
                        // Invariant formatting keeps the decimal point independent of culture; the
                        // order is west, south, east, north.
                        mbTileDb.Metadata["bounds"] = FormattableString.Invariant($"{boundingBox.West},{boundingBox.South},{boundingBox.East},{boundingBox.North}");
                        var center = boundingBox.GetCenter();
                        mbTileDb.Metadata["center"] = FormattableString.Invariant($"{center.X},{center.Y},{startingZoomLevel:N0}");
                        mbTileDb.Metadata["minzoom"] = tileGrid.ZoomLevel.ToString();
                        mbTileDb.Metadata["maxzoom"] = tileGrid.ZoomLevel.ToString();
                        await mbTileDb.WriteMetadata();
                    }

                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }

                    // The first grid also gets up to six coarser levels, never below zoom 1: a
                    // grid at zoom 14 yields zooms 8 to 14, and one at zoom 3 yields 1 to 3. Later
                    // grids yield only their own level.
                    var tiles = CreateTiles(tileGrid, isFirst ? Math.Max(1, tileGrid.ZoomLevel - 6) : tileGrid.ZoomLevel, tileGrid.ZoomLevel);
                    if (isFirst)
                        minZoom = tiles.Min(t => t.ZoomLevel);

                    if (tileGrid.ZoomLevel < minZoom)
                        minZoom = tileGrid.ZoomLevel;
                    totalCount += tiles.Count;

                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }

                    _logger.Debug($"Downloading {tiles.Count} tiles for zoomlevel {tileGrid.ZoomLevel}");
                    await LoadTilesAsync(tiles, tileSource, cacheSourceName);

                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }

                    isFirst = false;

                    var downloadedCount = tiles.Sum(t => t.DownloadSize.HasValue ? 1 : 0);
                    // maxzoom moves forward only when a level produced at least one tile. The
                    // metadata is rewritten after each such level, so the file describes the
                    // levels written so far if the loop stops early.
                    if (downloadedCount > 0 && finalMaxZoom < tileGrid.ZoomLevel)
                    {
                        finalMaxZoom = tileGrid.ZoomLevel;
                        mbTileDb.Metadata["minzoom"] = minZoom.ToString();
                        mbTileDb.Metadata["maxzoom"] = finalMaxZoom.ToString();
                        await mbTileDb.WriteMetadata();
                    }

                    successCount += downloadedCount;
                    _logger.Debug($"Downloaded {downloadedCount} of {tiles.Count} tiles for zoomlevel {tileGrid.ZoomLevel}. Running total: {totalCount} failed: {_currentFailedCount}");
                }

                if (mbTileDb != null)
                {
                    _logger.Info($"Downloaded {successCount} of {totalCount} tiles and stored them in {Filename}");
                    mbTileDb.Metadata["minzoom"] = minZoom.ToString();
                    mbTileDb.Metadata["maxzoom"] = finalMaxZoom.ToString();
                    await mbTileDb.WriteMetadata();
                    _logger.Info("Finished downloading to MBTile database");
                }
            }
            finally
            {
                // Runs on success, cancellation or exception. The database is disposed, and the
                // shared field is cleared only if it still refers to this run's database.
                DownloadInProgress = false;
                if (mbTileDb != null)
                    await mbTileDb.DisposeAsync();
                if (mbTileDb == _mbTileData)
                    _mbTileData = null;
            }
        }

        /// <summary>
        /// Reverse-geocodes the box center and picks a name whose detail depends on the starting
        /// zoom. If there are no placemarks or an exception occurs, it falls back to the source
        /// name plus the coordinates.
        /// </summary>
        public async Task<string?> GetDatabaseFilename(GeographicBoundingBox boundingBox, string cacheSourceName, double startZoom)
        {
            string? fileName = null;
            var center = boundingBox.GetCenter();
            try
            {
                var info = await Geocoding.GetPlacemarksAsync(center.Y, center.X).ConfigureAwait(false);
                var placemarks = info.ToList();
                if (placemarks.Count > 0)
                {
                    foreach (var p in placemarks)
                    {
                        var label = $" Z{startZoom:N0}";

                        // Deepest views use the feature name with no zoom label. From zoom above
                        // 11 it uses the locality, plus the sublocality when the locality has at
                        // most 20 characters, and so on down to the subthoroughfare.
                        if (startZoom > 18.9 && !string.IsNullOrEmpty(p.FeatureName))
                        {
                            fileName = p.FeatureName;
                        }
                        else if (!string.IsNullOrEmpty(p.Locality) && startZoom > 11)
                        {
                            fileName = p.Locality;
                            if (fileName.Length <= 20) fileName += ", " + p.SubLocality;
                            fileName = fileName.Trim();
                            fileName += label;
                        }
                        else if (!string.IsNullOrEmpty(p.SubLocality) && startZoom > 8)
                        {
                            fileName = p.SubLocality;
                            if (fileName.Length <= 20) fileName += ", " + p.SubThoroughfare;
                            fileName = fileName.Trim();
                            fileName += label;
                        }
                        else if (!string.IsNullOrEmpty(p.SubThoroughfare))
                        {
                            fileName = p.SubThoroughfare;
                            fileName = fileName.Trim();
                            fileName += label;
                        }

                        // The first placemark that yields any name wins.
                        if (fileName != null)
                            break;
                    }
                }
                else
                    _logger.Warn($"Failed to reverse geocode {center}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }

            // Fallback example: source "sat", center 12.3456, 45.6789 and start zoom 14 give "sat
            // 12.346, 45.679 Z:14", formatted with the current culture.
            return fileName ?? cacheSourceName + string.Format(" {0:N3}, {1:N3} Z:{2:N0}", center.X, center.Y, startZoom);
        }

        /// <summary>
        /// The starting grid is the first returned, and its tiles count toward the limit. Each
        /// deeper level is bounded by the tiles under the box corners, found with 2 x 2 pixel
        /// views.
        /// </summary>
        public IList<TileMatrix> GetTileGrids(GeographicBoundingBox boundingBox, Size startingSize, double startZoomLevel, int maxZoomLevel, double heading, int? tileLimit)
        {
            // The starting grid uses the full view size and heading at the fractional start zoom.
            // Deeper levels each advance the integer zoom by one.
            var tiles = new List<TileMatrix>();
            var startTile = GetTileGrid(boundingBox.GetCenter(), startZoomLevel, startingSize, heading);
            tiles.Add(startTile);
            var zoom = startTile.ZoomLevel + 1;
            var tileCount = startTile.GetTileCount();
            while (zoom <= maxZoomLevel)
            {
                var topLeft = GetTileGrid(boundingBox.GetTopLeft(), zoom, new Size(2, 2), heading);
                var bottomRight = GetTileGrid(boundingBox.GetBottomRight(), zoom, new Size(2, 2), heading);

                var matrix = new TileMatrix(zoom, Math.Min(topLeft.XMin, topLeft.XMin), Math.Min(bottomRight.YMin, topLeft.YMin), Math.Max(bottomRight.XMax, topLeft.XMax), Math.Max(bottomRight.YMax, topLeft.YMax));
                tiles.Add(matrix);
                zoom = matrix.ZoomLevel + 1;
                tileCount += matrix.GetTileCount();
            }

            // Trimming happens only when the summed count exceeds the limit.
            if (tileCount > tileLimit)
            {
                var last = tiles.Last();
                var tilesDownloading = last.GetTileCount();
                _logger.Debug($"Total tile count {tileCount} exceeded max count of {tileLimit}. Z{last.ZoomLevel} requires {tilesDownloading}");

                // First drops the deepest levels while the deepest one alone exceeds the limit,
                // stopping once the total falls below the limit; the starting grid is never
                // dropped.
                while (tilesDownloading > tileLimit && tiles.Count > 1)
                {
                    tiles.Remove(last);
                    tileCount -= tilesDownloading;
                    if (tileCount < tileLimit)
                        break;

                    last = tiles.Last();
                    tilesDownloading = last.GetTileCount();
                }

                // Then removes the shallowest level after the starting grid until the total fits,
                // keeping at least two grids. Example with a limit of 2000 and levels 100, 400,
                // 1600, 6400: 6400 is dropped (total 2100), then 400 is dropped, leaving 100 and
                // 1600 with a total of 1700.
                while (tileCount > tileLimit && tiles.Count > 2)
                {
                    var t = tiles[1];
                    tiles.Remove(t);
                    tileCount -= t.GetTileCount();
                }
                _logger.Debug($"Reduced tile count to {tileCount} to meet limit criteria");
            }

            return tiles;
        }

        public event EventHandler<ProgressEventArgs>? ProgressChanged;

        /// <summary>
        /// Expands a grid into tiles for every zoom from minZoomLevel up to the grid's zoom,
        /// scaling the grid bounds down by a power of two for each coarser level. A null grid
        /// yields null, and an inverted range yields an empty list.
        /// </summary>
        protected List<MBTile>? CreateTiles(TileMatrix? tileGrid, int minZoomLevel, int maxZoomLevel)
        {
            if (tileGrid == null)
                return null;

            var tiles = new List<MBTile>();
            if (maxZoomLevel < minZoomLevel) return tiles;
            maxZoomLevel = Math.Min(tileGrid.ZoomLevel, maxZoomLevel);

            for (var zoom = minZoomLevel; zoom <= maxZoomLevel; ++zoom)
            {
                // A grid at zoom 14 with X from 8200 to 8203 becomes, at zoom 12 (scale 4),
                // floor(2050) to 8203 / 4 = 2050, a single column.
                var scale = 1 << (tileGrid.ZoomLevel - zoom);
                var xMin = (int)Math.Floor(tileGrid.XMin / (double)scale);
                var xMax = tileGrid.XMax / scale;
                // Rows are clamped to the valid range 0 to 2^zoom - 1. Columns are left unclamped
                // because XIndex wraps them.
                var yMin = Math.Max(tileGrid.YMin / scale, 0);
                var yMax = Math.Min(tileGrid.YMax / scale, (1 << zoom) - 1);
                for (var yIndex = yMin; yIndex <= yMax; ++yIndex)
                {
                    for (var xIndex = xMin; xIndex <= xMax; ++xIndex)
                    {
                        var tile = new MBTile(zoom, xIndex, yIndex, this);
                        tiles.Add(tile);
                    }
                }
            }

            return tiles;
        }

        /// <summary>
        /// Both the main loop and each worker may call this, so it only sets Cancelled once and
        /// logs any later calls.
        /// </summary>
        void CancelDownload()
        {
            if (Cancelled)
            {
                _logger.Warn("Cancel was acknowledged previously");
                return;
            }

            _logger.Warn("Cancelling active tile download");
            Cancelled = true;
        }

        /// <summary>
        /// Ensures the offline directory exists, replaces invalid file name characters with '_',
        /// and deletes any existing file of the same name before creating a new database.
        /// </summary>
        async Task<MBTileData> CreateMbTileDatabase(GeographicBoundingBox boundingBox, string? cacheSourceName, int startZoom, string? filename)
        {
            var directory = _locations.OfflineLayersDirectory;
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var filenameBase = filename ?? await GetDatabaseFilename(boundingBox, cacheSourceName!, startZoom);
            foreach (var ch in Path.GetInvalidFileNameChars())
                filenameBase = filenameBase!.Replace(ch, '_');
            var path = Path.Combine(directory, filenameBase + ".mbtiles");
            if (File.Exists(path))
            {
                _logger.Warn("Overwriting existing MBTile database at " + path);
                File.Delete(path);
            }

            return await MBTileData.CreateAsync(path, new LorroMexLoggerAdapter(_logger));
        }

        /// <summary>
        /// Returns a new item copied from the cached one, or null on a miss or a cache error.
        /// </summary>
        async Task<TileImageCacheItem?> GetCacheAsync(string cacheKey)
        {
            var cachedTile = await _cache.GetAsync(cacheKey, null).ConfigureAwait(false);
            if (cachedTile != null)
                return new TileImageCacheItem { Expiration = cachedTile.Expiration, Buffer = cachedTile.Buffer };

            return null;
        }

        /// <summary>
        /// Returns null on a non-success status or any exception, logging both at debug level.
        /// </summary>
        async Task<HttpResponse?> GetHttpResponseAsync(Uri uri, bool continueOnCapturedContext = true)
        {
            HttpResponse? response = null;
            try
            {
                // ResponseHeadersRead lets the tile-info header be checked before the body is
                // read.
                using var responseMessage = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext);
                if (responseMessage.IsSuccessStatusCode)
                {
                    byte[]? buffer = null;
                    // A success response marked "no-tile" yields a null buffer. LoadTileImageAsync
                    // then writes nothing, and the tile counts as a failure.
                    if (!responseMessage.Headers.TryGetValues("X-VE-Tile-Info", out var veTileInfo) || !veTileInfo.Contains("no-tile"))
                        buffer = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(continueOnCapturedContext);

                    response = new HttpResponse(buffer, responseMessage.Headers.CacheControl?.MaxAge);
                }
                else
                    _logger.DebugFormatted("ImageLoader: {0}: {1} {2}", uri, (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
            }
            catch (Exception ex)
            {
                _logger.DebugFormatted("ImageLoader: {0}: {1}", uri, ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Builds the cache key "{source}/{zoom}/{x}/{y}{ext}", with a missing or ".jpeg" extension
        /// normalized to ".jpg". Source "sat", zoom 5, XIndex 3 and Y 7 give "sat/5/3/7.jpg". A
        /// null URI skips the tile without raising completion.
        /// </summary>
        async Task LoadTileImageAsync(MBTile tile, MapTileLayerSource tileSource, string? sourceName)
        {
            var uri = tileSource.GetUri(tile.XIndex, tile.Y, tile.ZoomLevel);
            if (uri != null)
            {
                var path = uri.LocalPath;
                var ext = System.IO.Path.GetExtension(path);
                if (string.IsNullOrEmpty(ext) || ext == ".jpeg")
                    ext = ".jpg";

                string? cacheKey = null;
                if (sourceName != null)
                    cacheKey = $"{sourceName}/{tile.ZoomLevel}/{tile.XIndex}/{tile.Y}{ext}";

                await LoadTileImageAsync(tile, uri, cacheKey).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tries the cache first, then falls back to HTTP only while the failure count for this
        /// level is below 5.
        /// </summary>
        async Task LoadTileImageAsync(MBTile tile, Uri uri, string? cacheKey)
        {
            var sw = Stopwatch.StartNew();
            byte[]? buffer = null;

            if (cacheKey != null)
            {
                var cacheItem = await GetCacheAsync(cacheKey).ConfigureAwait(false);
                buffer = cacheItem?.Buffer;
            }

            if (buffer == null)
                if (tile.Downloader._currentFailedCount < 5)
                {
                    var response = await GetHttpResponseAsync(uri, false).ConfigureAwait(false);
                    if (response != null)
                        buffer = response.Buffer;
                }

            // Null or empty buffers are not written and leave DownloadSize null, so the tile
            // counts as failed.
            if (buffer?.Length > 0)
            {
                tile.DownloadSize = buffer.Length;
                await tile.Database!.WriteImageBuffer(tile.XIndex, tile.Y, tile.ZoomLevel, buffer);
            }

            // Reached only if the database write did not throw. A write exception skips completion
            // and is logged by the worker.
            tile.RaiseDownloadComplete();
        }

        /// <summary>
        /// Clears leftover tiles, queues the new ones, and awaits the workers started in this call.
        /// </summary>
        async Task LoadTilesAsync(IList<MBTile> tiles, MapTileLayerSource? tileSource, string? sourceName)
        {
            //cancel any ongoing tile processing
            _tileQueue.Clear();

            if (tiles.Any() && tileSource != null)
            {
                _loadTileImage = async tile => await LoadTileImageAsync(tile, tileSource, sourceName);
                _tileQueue.Enqueue(tiles);
                // Starts only enough workers to bring the running count up to the smaller of the
                // queued count and MaxLoadTasks. With none running, 3 tiles start 3 workers and
                // 100 tiles start 6.
                var newTaskCount = Math.Min(_tileQueue.Count, MaxLoadTasks) - _taskCount;
                if (newTaskCount > 0)
                {
                    Interlocked.Add(ref _taskCount, newTaskCount);
                    await Task.WhenAll(Enumerable.Range(0, newTaskCount).Select(async (_) => await LoadTilesFromQueueAsync())).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Pops tiles until the stack is empty, so workers started for one level drain it together.
        /// </summary>
        async Task LoadTilesFromQueueAsync()
        {
            _logger.Debug($"Starting tile download task {_taskCount}. {_tileQueue.Count} pending tiles");
            while (_tileQueue.TryDequeue(out var tile))
            {
                tile.Pending = false;

                if (_cancelRequested)
                {
                    CancelDownload();
                    return;
                }

                // A failure on one tile is logged and the worker moves on to the next tile.
                try
                {
                    await _loadTileImage!(tile).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.DebugFormatted("MBTileDownloader: {0}/{1}/{2}: {3}", tile.ZoomLevel, tile.XIndex, tile.Y, ex.Message);
                }
            }

            Interlocked.Decrement(ref _taskCount);
            _logger.Debug($"Download task completed. Remaining: {_taskCount}");
        }

        /// <summary>
        /// Progress reports attempted tiles against the estimate. Each failure raises the failure
        /// count by one and each success lowers it by one, down to zero; after five failures in a
        /// row, HTTP stays off until cache hits bring the count back down.
        /// </summary>
        void OnDownloadComplete(MBTile tile)
        {
            AttemptedTilesDownloaded++;
            if (tile.DownloadSize > 0)
                ActualTilesDownloaded++;

            ProgressChanged?.Invoke(this, new ProgressEventArgs(AttemptedTilesDownloaded, EstimatedTotalTiles));
            if (!tile.DownloadSize.HasValue)
                _currentFailedCount++;
            else if (_currentFailedCount > 0)
                _currentFailedCount--;
        }

        bool _disposedValue;

        /// <summary>
        /// The disposing branch clears the queue and disposes the HttpClient, and the flag makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _logger.Debug("Disposing tile downloader");
                    _tileQueue.Clear();
                    _httpClient.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the database of a download that is still open before marking the instance
        /// disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_mbTileData != null)
                await _mbTileData.DisposeAsync();

            Dispose(false);
        }
    }
}
