/*
 * Downloads map tiles covering a bounding box into a newly created MBTiles database for offline
 * use. DownloadTilesAsync first asks GetTileGrids for one tile range per zoom level, starting with
 * the rotated on-screen view and continuing one level deeper at a time over the box, trimmed to
 * TileLimit. For each range it builds MBTile objects, pushes them onto a shared stack-backed queue
 * and runs up to MaxLoadTasks workers that take each tile from the image cache or over HTTP and
 * write it into the database. Each finished tile reports back through OnDownloadComplete, which
 * updates counters, raises ProgressChanged and feeds a per-level failure tally that can stop new
 * HTTP requests. Cancel sets a flag that the loop and the workers check between steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LorroMex; using GARRINIX.Android;
using MapControl;
using MapControl.Caching;
using Galsanex.Model;
using Galsanex.ViewModel.Map;
using Matrix = System.Windows.Media.Matrix;

namespace Galsanex.Wpf.MBTiles
{
    /// <summary>
    /// The queue, worker count, failure tally and current database are instance fields shared by
    /// every tile of the active download, so the state belongs to one download at a time.
    /// </summary>
    public class MBTileDownloader : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Set by Cancel and read by the download loop and every worker; Cancelled is only set once
        /// one of them acknowledges it.
        /// </summary>
        private bool _cancelRequested;
        /// <summary>
        /// Net failures for the current zoom level: incremented for each tile with no data,
        /// decremented (not below zero) for each tile with data, and reset per level. At 5 or more,
        /// uncached tiles are no longer requested over HTTP.
        /// </summary>
        private int _currentFailedCount;
        private readonly TileQueue _tileQueue = new TileQueue();

        /// <summary>
        /// Set by LoadTilesAsync to bind the tile source and cache name, so queue workers can load
        /// a tile given just the tile.
        /// </summary>
        private Func<MBTile, Task> _loadTileImage;
        /// <summary>
        /// The database of the download in progress; MBTile.Database reads it, so it is null
        /// outside DownloadTilesAsync.
        /// </summary>
        private MBTileData _mbTileData;
        /// <summary>
        /// Number of running queue workers, adjusted with Interlocked.
        /// </summary>
        private int _taskCount;
        private bool _disposedValue;

        /// <summary>
        /// Upper bound on concurrent workers started per zoom level; shared by all instances.
        /// </summary>
        public static int MaxLoadTasks { get; set; } = 6;
        /// <summary>
        /// Sum of GetTileCount over the planned grids; used as the progress denominator.
        /// </summary>
        public int EstimatedTotalTiles { get; private set; }
        public bool Cancelled { get; private set; }
        public int AttemptedTilesDownloaded { get; private set; }
        public int ActualTilesDownloaded { get; private set; }
        public bool DownloadInProgress { get; private set; }
        /// <summary>
        /// Null means no limit: the lifted comparison count &gt; null is false, so GetTileGrids
        /// trims nothing.
        /// </summary>
        public int? TileLimit { get; set; }

        /// <summary>
        /// Specify a file name without the .mbtile extension. If set to null, a name will automatically be created
        /// </summary>
        public string Filename { get; set; }


        /// <summary>
        /// The database is created lazily for the first grid and disposed in finally, after normal
        /// completion, cancellation or an exception.
        /// </summary>
        public async Task DownloadTilesAsync(BoundingBox boundingBox, TileSource tileSource, string cacheSourceName,
            double startingZoomLevel, int maxZoom,
            Size renderSize, double heading)
        {
            DownloadInProgress = true;
            MBTileData mbTileDb = null;
            try
            {
                // Caps the deepest level at 19 when starting below zoom 17, otherwise at 21.
                // Example: start 15 and maxZoom 22 give 19; start 17.5 and maxZoom 20 stay at 20.
                maxZoom = Math.Min(startingZoomLevel < 17 ? 19 : 21, maxZoom);
                var tileGrids = GetTileGrids(boundingBox, renderSize, startingZoomLevel, maxZoom, heading, TileLimit);
                EstimatedTotalTiles = tileGrids.Sum(t => t.GetTileCount());
                var isFirst = true;
                var totalCount = 0;
                var successCount = 0;
                // minZoom starts high and is lowered from the first level's tiles; finalMaxZoom
                // tracks the deepest level that produced at least one tile.
                var minZoom = maxZoom;
                var finalMaxZoom = 0;
                App.Logger.Debug($"Starting offline map download for {EstimatedTotalTiles} estimated tiles");
                foreach (var tileGrid in tileGrids)
                {
                    // Each zoom level gets a fresh failure tally, so a level that failed
                    // repeatedly does not stop requests at the next.
                    _currentFailedCount = 0;
                    if (mbTileDb == null)
                    {
                        // Blank names become null so that CreateMbTileDatabase derives one from
                        // reverse geocoding.
                        if (string.IsNullOrWhiteSpace(Filename))
                        {
                            Filename = null;
                        }

                        var tileData = await CreateMbTileDatabase(boundingBox,
                            cacheSourceName, tileGrid.ZoomLevel, Filename);
                        mbTileDb = _mbTileData = tileData;
                        // Reports back the sanitized name actually used on disk.
                        Filename = Path.GetFileNameWithoutExtension(mbTileDb.Filepath);
                        App.Logger.Info("Creating MB File database: " + mbTileDb.Filepath);
                        mbTileDb.Metadata["name"] = Path.GetFileNameWithoutExtension(mbTileDb.Filepath);
                        mbTileDb.Metadata["format"] = "jpg";
                        // Invariant culture keeps the decimal point regardless of the user's
                        // locale; the order is west, south, east, north.
                        mbTileDb.Metadata["bounds"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", boundingBox.West,
                            boundingBox.South, boundingBox.East, boundingBox.North);
                        var center = boundingBox.GetCenter();
                        // Center is longitude, latitude and the starting zoom rounded to a whole
                        // number by N0, e.g. 14.6 becomes 15.
                        mbTileDb.Metadata["center"] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:N0}", center.X, center.Y,
                            startingZoomLevel);
                        // Provisional range covering just the first level; refined once levels
                        // yield tiles.
                        mbTileDb.Metadata["minzoom"] = tileGrid.ZoomLevel.ToString();
                        mbTileDb.Metadata["maxzoom"] = tileGrid.ZoomLevel.ToString();
                        await mbTileDb.WriteMetadata();
                    }


                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }
                    
                    // The first grid also fills up to six shallower levels so zoomed-out views
                    // have coverage: a grid at zoom 15 yields tiles for 9 through 15, one at zoom
                    // 4 yields 1 through 4. Later grids only cover their own level.
                    var tiles = CreateTiles(tileGrid, isFirst ? Math.Max(1, tileGrid.ZoomLevel-6) : tileGrid.ZoomLevel, tileGrid.ZoomLevel);
                    if (isFirst)
                    {
                        minZoom = tiles.Min(t => t.ZoomLevel);
                    }

                    if (tileGrid.ZoomLevel < minZoom)
                    {
                        minZoom = tileGrid.ZoomLevel;
                    }

                    totalCount += tiles.Count;
                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }

                    App.Logger.Debug($"Downloading {tiles.Count} tiles for zoomlevel {tileGrid.ZoomLevel}");
                    await LoadTilesAsync(tiles, tileSource, cacheSourceName);
                    if (_cancelRequested)
                    {
                        CancelDownload();
                        return;
                    }

                    isFirst = false;
                    // A tile counts as downloaded only if LoadTileImageAsync set DownloadSize,
                    // which happens only for a non-empty buffer.
                    var downloadedCount = tiles.Sum(t => t.DownloadSize == null ? 0 : 1);
                    // maxzoom only advances to levels that actually produced data, and is written
                    // immediately so a cancelled download still leaves metadata matching what was
                    // stored.
                    if (downloadedCount > 0 && finalMaxZoom < tileGrid.ZoomLevel)
                    {
                        finalMaxZoom = tileGrid.ZoomLevel;
                        mbTileDb.Metadata["minzoom"] = minZoom.ToString();
                        mbTileDb.Metadata["maxzoom"] = finalMaxZoom.ToString();
                        await mbTileDb.WriteMetadata();
                    }

                    successCount += downloadedCount;
                    App.Logger.Debug(
                        $@"Downloaded {downloadedCount} of {tiles.Count} tiles for zoomlevel {tileGrid
                            .ZoomLevel}. Running total: {totalCount} failed: {_currentFailedCount}");
                }

                if (mbTileDb != null)
                {
                    App.Logger.Info($@"Downloaded {successCount} of {totalCount} tiles and stored them in {
                        Filename}");
                    // Rewrites the zoom range once all levels are done.
                    mbTileDb.Metadata["minzoom"] = minZoom.ToString();
                    mbTileDb.Metadata["maxzoom"] = finalMaxZoom.ToString();
                    await mbTileDb.WriteMetadata();
                    App.Logger.Info("Finished downloading to MBTile database");
                }
            }
            finally
            {
                // Cancel polls DownloadInProgress, so clearing it here also releases a waiting
                // Cancel when the download ends normally or by exception.
                DownloadInProgress = false;
                if (mbTileDb != null)
                {
                    await mbTileDb.DisposeAsync();
                }

                // Tiles' Database property returns null from here on.
                _mbTileData = null;
            }
        }


        /// <summary>
        /// Acknowledges a cancel request; called from the loop and from each worker, so it may run
        /// several times and only the first sets Cancelled.
        /// </summary>
        private void CancelDownload()
        {
            if (Cancelled)
            {
                App.Logger.Warn("Cancel was acknowledged previously");
                return;
            }

            App.Logger.Warn("Cancelling active tile download");
            Cancelled = true;
        }

        /// <summary>
        /// X is kept as computed by CreateTiles and may fall outside 0..2^z-1; XIndex wraps it for
        /// every use outside ToString.
        /// </summary>
        public class MBTile
        {
            public MBTile(int zoomLevel, int x, int y, MBTileDownloader downloader)
            {
                Downloader = downloader;
                ZoomLevel = zoomLevel;
                X = x;
                Y = y;
            }

            /// <summary>
            /// Resolved through the downloader at write time, so a tile writes into whichever
            /// database is current.
            /// </summary>
            public MBTileData Database => Downloader._mbTileData;

            public MBTileDownloader Downloader { get; }
            /// <summary>
            /// Null until a non-empty image is obtained, then its byte count.
            /// </summary>
            public int? DownloadSize { get; set; }

            public int XIndex
            {
                get
                {
                    var quotient = 1 << ZoomLevel;
                    // Wraps X into 0..2^z-1 for URLs, cache keys and the database write. At zoom 2,
                    // X = -1 gives (-1 % 4 + 4) % 4 = 3.
                    return (X % quotient + quotient) % quotient;
                }
            }

            public readonly int X;
            public readonly int Y;

            /// <summary>
            /// Cleared when a worker takes the tile off the queue.
            /// </summary>
            public bool Pending { get; set; } = true;
            public readonly int ZoomLevel;

            public override string ToString()
            {
                return $"{X}, {Y}, {ZoomLevel} XIndex: {XIndex}";
            }

            public event EventHandler DownloadComplete;

            /// <summary>
            /// Updates the downloader's counters and progress before notifying per-tile
            /// subscribers.
            /// </summary>
            public void RaiseDownloadComplete()
            {
                Downloader.OnDownloadComplete(this);
                DownloadComplete?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Ensures the offline layers directory exists, picks a file name, replaces each character
        /// invalid in file names with '_', and deletes any existing file of that name, so a
        /// repeated name overwrites the earlier download.
        /// </summary>
        private static async Task<MBTileData> CreateMbTileDatabase
            (BoundingBox boundingBox, string cacheSourceName, int startZoom, string filename)
        {
            string directory = App.Ioc.Get<ILocations>().OfflineLayersDirectory;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var databaseFilename = filename ?? await GetDatabaseFilename(boundingBox, cacheSourceName, startZoom);
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                databaseFilename = databaseFilename.Replace(invalid, '_');
            }

            var databasePath = Path.Combine(directory, databaseFilename + ".mbtiles");

            if (File.Exists(databasePath))
            {
                App.Logger.Warn("Overwriting existing MBTile database at " + databasePath);
                File.Delete(databasePath);
            }

            var mbTiles = await MBTileData.CreateAsync(databasePath, App.LogProvider.GetLogger("MBTileData"));
            return mbTiles;
        }

        /// <summary>
        /// Builds a readable name by reverse geocoding the box center, falling back to the source
        /// name and coordinates if geocoding fails, throws or matches no rule.
        /// </summary>
        public static async Task<string> GetDatabaseFilename(BoundingBox boundingBox, string cacheSourceName,
            double startZoom)
        {
            string name = null;
            var center = boundingBox.GetCenter();
            try
            {
                App.RequiresProcessKill = true;
                // Low accuracy suffices for a place name; any exception is logged and the fallback
                // name used.
                var s = await Windows.Services.Maps.MapLocationFinder.FindLocationsAtAsync(
                    new Windows.Devices.Geolocation.Geopoint(
                        new Windows.Devices.Geolocation.BasicGeoposition()
                        {
                            Longitude = center.X, Latitude = center.Y
                        }), Windows.Services.Maps.MapLocationDesiredAccuracy.Low);
                if (s.Status == Windows.Services.Maps.MapLocationFinderStatus.Success && s.Locations?.Count > 0)
                {
                    // Locations are tried in order; the first that satisfies any rule below wins,
                    // and a location matching none is skipped.
                    foreach (var location in s.Locations)
                    {
                        var zoom = $" Z{startZoom:N0}";
                        // Only above zoom 18.9 is a full formatted address used, and then without
                        // a zoom suffix.
                        if (startZoom > 18.9)
                        {
                            if (!string.IsNullOrEmpty(location.Address?.FormattedAddress))
                            {
                                name = location.Address.FormattedAddress;
                                break;
                            }
                        }

                        // Above zoom 11 the town is used, with the district appended when the town
                        // has at most 20 characters. Example at zoom 14.2: town, ', ', district,
                        // then ' Z14'.
                        if (!string.IsNullOrEmpty(location.Address?.Town) && startZoom > 11)
                        {
                            name = location.Address.Town;
                            if (name.Length <= 20)
                            {
                                name += ", " + location.Address.District;
                            }

                            name = name.Trim();
                            name += zoom;
                            break;
                        }

                        // Above zoom 8 the district is used with the region appended under the
                        // same length rule; at any zoom the region alone is the last rule.
                        if (!string.IsNullOrEmpty(location.Address?.District) && startZoom > 8)
                        {
                            name = location.Address.District;
                            if (name.Length <= 20)
                            {
                                name += ", " + location.Address.Region;
                            }

                            name = name.Trim();
                            name += zoom;
                            break;
                        }

                        if (!string.IsNullOrEmpty(location.Address?.Region))
                        {
                            name = location.Address.Region;
                            name = name.Trim();
                            name += zoom;
                            break;
                        }
                    }
                }
                else
                {
                    App.Logger.Warn($"Failed to reverse geocode {center} with status {s.Status}");
                }
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex.Message, ex);
            }

            // Fallback example: cacheSourceName 'Aerial', center (10.5, 47.25) and zoom 12 give
            // 'Aerial 10.500, 47.250 Z:12'; N3 follows the current culture, so separators vary by
            // locale.
            return name ??
                   (cacheSourceName +
                    $" {center.X:N3}, {center.Y:N3} Z:{startZoom:N0}");
        }

        /// <summary>
        /// May be raised on a thread-pool thread, since tile loads continue with
        /// ConfigureAwait(false); handlers updating WPF elements need to dispatch to the UI thread.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;


        /// <summary>
        /// Expands one grid into tiles for every level from minZoomLevel to the grid's own level
        /// (maxZoomLevel is capped to it) by scaling the grid's index range down. Returns null for
        /// a null grid and an empty list for an inverted range.
        /// </summary>
        protected List<MBTile> CreateTiles(TileMatrix tileGrid, int minZoomLevel, int maxZoomLevel)
        {
            if (tileGrid == null)
            {
                return null;
            }

            var tiles = new List<MBTile>();
            if (maxZoomLevel < minZoomLevel)
            {
                return tiles;
            }

            maxZoomLevel = Math.Min(tileGrid.ZoomLevel, maxZoomLevel);

            for (int z = minZoomLevel; z <= maxZoomLevel; z++)
            {
                // Each level up halves the indices. Example: grid at 15 with X 100..107, building
                // level 12: n = 8, xMin = floor(100/8) = 12, xMax = 107/8 = 13.
                var n = 1 << (tileGrid.ZoomLevel - z);
                // Flooring the real quotient rounds negative indices down, e.g. -3/8 gives -1
                // where integer division would give 0.
                int xMin = (int) Math.Floor(Math.Floor((double)tileGrid.XMin / n));
                int xMax = (tileGrid.XMax / n);

                // Rows are clamped to 0..2^z-1; columns are not, and XIndex wraps them later.
                var yMin = Math.Max(tileGrid.YMin / n, 0);
                var yMax = Math.Min(tileGrid.YMax / n, (1 << z) - 1);
                // Tiles are emitted row by row, west to east, lower levels first; the queue keeps
                // this order.
                for (var y = yMin; y <= yMax; y++)
                {
                    for (var x = xMin; x <= xMax; x++)
                    {
                        var mTile = new MBTile(z, x, y, this);
                        tiles.Add(mTile);
                    }
                }
            }

            return tiles;
        }

        /// <summary>
        /// Called once per tile that finished LoadTileImageAsync, from whichever worker ran it.
        /// Tiles whose load threw never reach here and are missing from the counts.
        /// </summary>
        private void OnDownloadComplete(MBTile tile)
        {
            
            AttemptedTilesDownloaded += 1;
            // A null DownloadSize compares false, so only tiles with data count as actual.
            if (tile.DownloadSize > 0)
            {
                ActualTilesDownloaded += 1;
            }

            ProgressChanged?.Invoke(this, new ProgressEventArgs(AttemptedTilesDownloaded, EstimatedTotalTiles));
            // Successes pay back failures one for one; fail, fail, ok leaves 1. Reaching 5 stops
            // HTTP fetches for the rest of the level.
            if (tile.DownloadSize == null)
            {
                _currentFailedCount++;
            }
            else
            {
                if (_currentFailedCount > 0)
                {
                    _currentFailedCount--;
                }
            }
        }

        /// <summary>
        /// Loads one level's tiles and returns when the workers started here have drained the
        /// queue. Clearing first drops anything left from a previous level.
        /// </summary>
        private async Task LoadTilesAsync(IList<MBTile> tiles, TileSource tileSource, string sourceName)
        {
            _tileQueue.Clear();
            if (tiles.Any() && tileSource != null)
            {
                _loadTileImage = tile => LoadTileImageAsync(tile, tileSource, sourceName);
                _tileQueue.Enqueue(tiles);

                // Workers already running count against MaxLoadTasks, and a short list gets fewer
                // workers, e.g. 3 tiles start 3.
                var count = Math.Min(_tileQueue.Count, MaxLoadTasks) - _taskCount;

                // Start a number of tasks. Each task will load tiles from the queue until the queue is empty.
                if (count > 0)
                {
                    // Incremented before the workers start; each worker decrements it once the
                    // queue runs dry.
                    Interlocked.Add(ref _taskCount, count);

                    await Task.WhenAll(Enumerable.Range(0, count).Select(n => LoadTilesFromQueueAsync())).ConfigureAwait(false);
                }
            }
        }

       

        /// <summary>
        /// Pops tiles until the shared queue is empty, so several workers split one level without
        /// further coordination. A load that throws is logged and the worker moves to the next
        /// tile.
        /// </summary>
        private async Task LoadTilesFromQueueAsync()
        {
            App.Logger.Debug($"Starting tile download task {_taskCount}. {_tileQueue.Count} pending tiles");
            while (_tileQueue.TryDequeue(out var tile))
            {
                tile.Pending = false;

                // Each worker stops at its next pop once cancellation is requested; tiles still
                // queued stay there until the next Clear.
                if (_cancelRequested)
                {
                    CancelDownload();
                    return;
                }

                try
                {
                    await _loadTileImage(tile).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    App.Logger.DebugFormatted("MBTileDownloader: {0}/{1}/{2}: {3}", tile.ZoomLevel, tile.XIndex, tile.Y, ex.Message);
                }
            }

            Interlocked.Decrement(ref _taskCount);
            App.Logger.Debug($"Download task completed. Remaining: {_taskCount}");
            
            
        }

        /// <summary>
        /// Builds the URL from the wrapped column and a cache key of source, level, column, row and
        /// extension: sourceName 'Aerial', level 12, column 3, row 5 and a '.png' URL give
        /// 'Aerial/12/3/5.png'. Missing or '.jpeg' extensions become '.jpg'. A null URI skips the
        /// tile without raising completion.
        /// </summary>
        private static async Task LoadTileImageAsync(MBTile tile, TileSource tileSource, string sourceName)
        {
            var uri = tileSource.GetUri(tile.XIndex, tile.Y, tile.ZoomLevel);
            if (uri != null)
            {
                var ext = Path.GetExtension(uri.LocalPath);
                if (string.IsNullOrEmpty(ext) || ext == ".jpeg")
                {
                    ext = ".jpg";
                }

                string cacheKey = null;
                if (sourceName != null)
                {
                    cacheKey = string.Format("{0}/{1}/{2}/{3}{4}", sourceName, tile.ZoomLevel, tile.XIndex, tile.Y, ext);
                }

                await LoadTileImageAsync(tile, uri, cacheKey).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Prefers the shared image cache, falls back to HTTP unless the level's failure tally has
        /// reached 5, stores a non-empty result in the database, then reports completion whether or
        /// not data was found.
        /// </summary>
        private static async Task LoadTileImageAsync(MBTile tile, Uri uri, string cacheKey)
        {
            var stopWatch = Stopwatch.StartNew();

            // Developer notes: ImageLoader fetches images from backing store or fall back to download

            byte[] buffer = null;

            if (cacheKey != null)
            {
                var cacheItem = await GetCacheAsync(cacheKey).ConfigureAwait(false);
                buffer = cacheItem?.Buffer;
            }

            if (buffer == null && tile.Downloader._currentFailedCount < 5)
            {
                var response = await GetHttpResponseAsync(uri, false).ConfigureAwait(false);
                if (response != null)
                {
                    buffer = response.Buffer;
                }
            }

            // Empty buffers count as missing: they are not written and leave DownloadSize null.
            if (buffer != null && buffer.Length > 0)
            {
                tile.DownloadSize = buffer.Length;
                await tile.Database.WriteImageBuffer(tile.XIndex, tile.Y, tile.ZoomLevel, buffer);
            }

            tile.RaiseDownloadComplete();
        }

        /// <summary>
        /// Uses the async lookup when the cache is a TileImageCache, otherwise the synchronous Get;
        /// returns null on a miss, else a new item holding the same buffer and expiration.
        /// </summary>
        private static async Task<ImageCacheItem> GetCacheAsync(string cacheKey)
        {
            ImageCacheItem cacheItem;

            if (TileImageLoader.Cache is TileImageCache tileImageCache)
            {
                cacheItem = await tileImageCache.GetAsync(cacheKey);
            }
            else
            {
                cacheItem = TileImageLoader.Cache.Get(cacheKey) as ImageCacheItem;
            }

            if (cacheItem == null)
            {
                return null;
            }

            // Return copy of ImageCacheItem with sliding expiration. Don't change the Buffer byte array!

            return new ImageCacheItem
            { Expiration = cacheItem.Expiration, Buffer = cacheItem.Buffer };
        }

        /// <summary>
        /// Returns null for a non-success status or any exception, both logged, and a response with
        /// a null buffer when the 'X-VE-Tile-Info' header contains 'no-tile'. Reading only headers
        /// first lets the body be skipped in that case.
        /// </summary>
        private static async Task<HttpResponse> GetHttpResponseAsync(Uri uri, bool continueOnCapturedContext = true)
        {
            HttpResponse response = null;

            try
            {
                using
                    // Unfortunately Bing Maps tiles can't be identified by their URI (which doesn't contain any unique information)
                    // - tile URI typically contains a subdomain identifier for load balancing that may differ for the same tile.
                    // https://msdn.microsoft.com/de-de/library/jj861376(v=vs.110).aspx
                    var responseMessage = await ImageLoader.HttpClient.GetAsync(
                                              uri, HttpCompletionOption.ResponseHeadersRead)
                                          .ConfigureAwait(continueOnCapturedContext);
                if (responseMessage.IsSuccessStatusCode)
                {
                    byte[] buffer = null;

                    // Check X-VE-Tile-Info header tag in response to identify unavailable tiles:
                    // https://msdn.microsoft.com/de-de/library/jj711788.aspx#Anchor_5

                    if (!responseMessage.Headers.TryGetValues("X-VE-Tile-Info", out var headerValues) ||
                        !headerValues.Contains("no-tile"))
                    {
                        buffer = await responseMessage.Content.ReadAsByteArrayAsync()
                            .ConfigureAwait(continueOnCapturedContext);
                    }

                    response = new HttpResponse(buffer, responseMessage.Headers.CacheControl?.MaxAge);
                }
                else
                {
                    App.Logger.DebugFormatted(
                        "ImageLoader: {0}: {1} {2}", uri, (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
                }
            }
            catch (Exception ex)
            {
                App.Logger.DebugFormatted("ImageLoader: {0}: {1}", uri, ex.Message);
            }


            return response;
        }


        #region Tile Grid Calculation

        /// <summary>
        /// Computes the axis-aligned tile index range covering a view of renderSize pixels centered
        /// on centerPoint (longitude, latitude), at the zoom rounded to a whole level and rotated
        /// by heading.
        /// </summary>
        private static TileMatrix GetTileGrid(Point centerPoint, double zoomLevel, Size renderSize, double heading)
        {
            var level = Math.Max(0, (int)Math.Round(zoomLevel));
            var n = 1 << level;
            // Tile units per screen pixel at this level: the world is 2^zoom * 256 pixels wide but
            // n tiles wide. Example: zoom 14.4 rounds to 14, giving 2^14 / (2^14.4 * 256) ≈
            // 0.00296.
            var scaleFactor = n / (Math.Pow(2, zoomLevel) * 256d);
            // Center in tile units; latitude goes through Web Mercator, and y grows southward.
            var center = new Point(n * (0.5 + centerPoint.X / 360d),
                n * (0.5 - WebMercatorProjection.LatitudeToY(centerPoint.Y) / 360d));
            var centerScreen = new Point(renderSize.Width / 2, renderSize.Height / 2);

            var transform = new MatrixTransform
            {
                Matrix = CreateTransformMatrix(centerScreen, scaleFactor, -heading, center)
            };

            // Transforming the screen rectangle yields the bounding box of the rotated view in
            // tile units; flooring its edges gives inclusive tile indices.
            var rect = transform.TransformBounds(new Rect(0, 0, renderSize.Width, renderSize.Height));

            return new TileMatrix(level, (int)Math.Floor(rect.X), (int)Math.Floor(rect.Y),
                (int)Math.Floor(rect.X + rect.Width), (int)Math.Floor(rect.Y + rect.Height));
        }

        private static Matrix CreateTransformMatrix(Point translation1, double scale, double rotation,
            Point translation2) =>
            CreateTransformMatrix(translation1, scale, scale, rotation, translation2);

        /// <summary>
        /// Maps a screen point p to (p - translation1) * scale, rotated by rotation degrees, then
        /// shifted by translation2, because Rotate and Translate append to the matrix.
        /// </summary>
        private static Matrix CreateTransformMatrix(Point translation1, double scaleX, double scaleY, double rotation,
            Point translation2)
        {
            var matrix = new Matrix(
                scaleX, 0d,
                0d, scaleY,
                -translation1.X * scaleX, -translation1.Y * scaleY);

            matrix.Rotate(rotation);
            matrix.Translate(translation2.X, translation2.Y);

            return matrix;
        }

        /// <summary>
        /// Returns one grid per level: the starting view first, then the bounding box at each
        /// deeper level up to maxZoomLevel, then trims the list to tileLimit.
        /// </summary>
        public static IList<TileMatrix> GetTileGrids(BoundingBox boundingBox, Size startingSize,
            double startZoomLevel, int maxZoomLevel, double heading, int? tileLimit)
        {
            var list = new List<TileMatrix>();
            // The starting view grid is the first in the list. It fixes the next level (one
            // deeper) and adds to the running count.
            var tile = GetTileGrid(boundingBox.GetCenter(), startZoomLevel, startingSize, heading);
            list.Add(tile);
            var z = tile.ZoomLevel + 1;
            var count = tile.GetTileCount();
            while (z <= maxZoomLevel)
            {
                // A 2x2-pixel view around each corner picks out that corner's tile; together the
                // two span the box.
                var nw = GetTileGrid(boundingBox.GetTopLeft(), z, new Size(2, 2), heading);
                var se = GetTileGrid(boundingBox.GetBottomRight(), z, new Size(2, 2), heading);
                tile = new TileMatrix(z, Math.Min(nw.XMin, nw.XMin), Math.Min(se.YMin, nw.YMin),
                    Math.Max(se.XMax, nw.XMax), Math.Max(se.YMax, nw.YMax));
                list.Add(tile);
                z = tile.ZoomLevel + 1;
                count += tile.GetTileCount();
            }

            // Example, limit 1000, counts 20, 80, 300, 1200, 4800: the first loop drops 4800 (1600
            // left) and 1200 (400 left) and stops under the limit.
            if (count > tileLimit)
            {
                var lastTile = list.Last();
                var lastTileCount = lastTile.GetTileCount();
                App.Logger.Debug($"Total tile count {count} exceeded max count of {tileLimit}. Z{lastTile.ZoomLevel} requires {lastTileCount}");
                // Removes the deepest levels while the deepest alone exceeds the limit, never
                // removing the starting view.
                while (true)
                {
                    if (lastTileCount <= tileLimit) break;
                    if (list.Count <= 1) break;
                    list.Remove(lastTile);
                    count -= lastTileCount;
                    if (count < tileLimit)
                    {
                        break;
                    }

                    lastTile = list.Last();
                    lastTileCount = lastTile.GetTileCount();
                }

                // Removes the level right after the starting view until under the limit, keeping
                // at least two grids. Example, limit 500, counts 20, 100, 200, 400: drops 100 then
                // 200, leaving 20 and 400 (420 tiles).
                while (count > tileLimit)
                {
                    if (list.Count <= 2)
                    {
                        break;
                    }

                    var toRemove = list[1];
                    list.Remove(toRemove);
                    count -= toRemove.GetTileCount();
                }

                App.Logger.Debug($"Reduced tile count to {count} to meet limit criteria");
            }

            return list;
        }

        /// <summary>
        /// Requests cancellation and waits, polling every 10 ms, until a worker or the download
        /// loop acknowledges it or the download ends. Returns at once if nothing is running.
        /// </summary>
        public async Task Cancel()
        {
            if (!DownloadInProgress)
            {
                App.Logger.Warn("Download was not currently in progress when cancel was requested");
                return;
            }

            App.Logger.Info("Download requested");
            _cancelRequested = true;
            while (true)
            {
                if (Cancelled)
                {
                    break;
                }

                if (!DownloadInProgress)
                {
                    break;
                }

                // Wait 10ms
                await Task.Delay(10).ConfigureAwait(false);
            }

            App.Logger.Info("Download cancelled");
        }

        /// <summary>
        /// Clears pending tiles only when called with disposing true; repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    App.Logger.Debug("Disposing tile downloader");
                    _tileQueue.Clear();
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
        /// A LIFO stack used as a queue: Enqueue pushes the list reversed so TryDequeue pops tiles
        /// in their original order, e.g. [a, b, c] is pushed as c, b, a and a comes off first.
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

        #endregion

        /// <summary>
        /// Disposes the database of a download still running, then marks this instance disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_mbTileData != null)
            {
                await _mbTileData.DisposeAsync();
            }

            Dispose(false);
        }
    }
}
