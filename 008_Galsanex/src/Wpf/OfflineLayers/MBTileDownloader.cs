/*
 * Downloads map tiles covering a bounding box into an MBTiles database file for offline use.
 * DownloadTilesAsync asks GetTileGrids for one tile rectangle per zoom level and creates a
 * temporary ".mbtiles.tmp" database on the first pass. It expands each grid into MBTile objects
 * with CreateTiles and hands them to LoadTilesAsync, which pushes them onto a shared stack drained
 * by up to MaxLoadTasks worker tasks. Each worker tries the tile cache, then HTTP, writes the
 * bytes through the shared _mbTileData and raises a completion that updates the counters and
 * ProgressChanged. Cancel sets a flag that both the zoom loop and the workers poll, and a run that
 * is not cancelled ends by renaming the temp file.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using MapControl;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Map;
using Windows.Devices.Geolocation;
using Windows.Services.Maps;

namespace Galsanex.Wpf.OfflineLayers;
using BoundingBox = MapControl.BoundingBox;

/// <summary>
/// The database, tile stack, loader delegate and counters for a run are instance fields, and every
/// worker task started by LoadTilesAsync reads and updates them.
/// </summary>
public class MBTileDownloader : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Holds one tile address plus its outcome; DownloadSize stays null unless a non-empty buffer
    /// came from the cache or HTTP, and that null is how failures are counted.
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

        public bool Pending { get; set; } = true;

        public override string ToString() => $"{X}, {Y}, {ZoomLevel} XIndex: {XIndex}";

        /// <summary>
        /// Reads the downloader's current database, which DownloadTilesAsync sets when it creates
        /// the file and clears to null during cleanup.
        /// </summary>
        public MBTileData Database => Downloader._mbTileData!;

        public MBTileDownloader Downloader { get; }

        public event EventHandler? DownloadComplete;

        public int? DownloadSize { get; set; }

        public readonly int X;

        /// <summary>
        /// X can be negative or past the last column because CreateTiles keeps the floored grid
        /// bounds; XIndex is the value used for URLs, cache keys and storage, while Y is clamped in
        /// CreateTiles instead.
        /// </summary>
        public int XIndex
        {
            get
            {
                var numValuesAtZoom = 1 << ZoomLevel;
                // Wraps X into the range 0..2^zoom-1 so tiles west of the antimeridian map to a
                // valid column; at zoom 2, X = -1 gives ((-1 % 4) + 4) % 4 = 3.
                return ((X % numValuesAtZoom) + numValuesAtZoom) % numValuesAtZoom;
            }
        }

        public readonly int Y;

        public readonly int ZoomLevel;

        /// <summary>
        /// Downloader counters and progress are updated before the per-tile subscribers are
        /// notified.
        /// </summary>
        public void RaiseDownloadComplete()
        {
            Downloader.OnDownloadComplete(this);
            DownloadComplete?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A stack under queue names: Enqueue pushes the list reversed so the list's first tile ends up
    /// on top and is popped first, which keeps a batch in list order.
    /// </summary>
    public class TileQueue : ConcurrentStack<MBTile>
    {
        public void Enqueue(IEnumerable<MBTile> tiles) => PushRange([.. tiles.Reverse()]);

        /// <summary>
        /// Returns false once the stack is empty, which ends a worker's loop.
        /// </summary>
        public bool TryDequeue(out MBTile tile) => TryPop(out tile);
    }

    #region Constructors/Destructors

    public MBTileDownloader()
    {
    }

    #endregion Constructors/Destructors

    #region Fields

    private readonly TileQueue _tileQueue = new();
    /// <summary>
    /// Set only by Cancel; polled between stages in DownloadTilesAsync and before each tile in
    /// every worker.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Running failure balance for the current zoom grid: each failed tile adds one, each success
    /// subtracts one while it is positive. At 5 or more, LoadTileImageAsync skips HTTP and uses
    /// only the cache, e.g. five straight failures stop network requests until cache hits bring the
    /// count below 5.
    /// </summary>
    private int _currentFailedCount;
    /// <summary>
    /// Replaced on each LoadTilesAsync call so the parameterless workers load with that call's tile
    /// source and source name.
    /// </summary>
    private Func<MBTile, Task>? _loadTileImage;
    private MBTileData? _mbTileData;
    /// <summary>
    /// Number of running workers, changed with Interlocked because workers finish on different
    /// threads.
    /// </summary>
    private int _taskCount;

    #endregion Fields

    #region Properties

    /// <summary>
    /// Summed from the grids before CreateTiles adds the lower zoom levels for the first grid; it
    /// is the denominator passed to ProgressChanged.
    /// </summary>
    public int EstimatedTotalTiles { get; private set; }

    public bool Cancelled { get; private set; }

    /// <summary>
    /// Counts every completed tile, failed or not; ActualTilesDownloaded counts only those whose
    /// DownloadSize is above zero.
    /// </summary>
    public int AttemptedTilesDownloaded { get; private set; }

    public int ActualTilesDownloaded { get; private set; }

    public bool DownloadInProgress { get; private set; }

    /// <summary>
    /// Null means no limit, because comparisons against a null int? are false and GetTileGrids then
    /// trims nothing.
    /// </summary>
    public int? TileLimit { get; set; }

    /// <summary>
    /// Optional base name on input; after the database is created it becomes the created file's
    /// name without its last extension, e.g. "Lyon Z12.mbtiles.tmp" gives "Lyon Z12.mbtiles".
    /// </summary>
    public string? Filename { get; set; }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Any exception is held until the database is disposed and then rethrown. A cancelled run
    /// exits the loop early and leaves the ".tmp" file without its final metadata.
    /// </summary>
    public async Task DownloadTilesAsync(BoundingBox boundingBox, TileSource tileSource, string? cacheSourceName, double startingZoomLevel, int maxZoom, Size renderSize, double heading)
    {
        DownloadInProgress = true;
        MBTileData? dbFile = null;
        var dbFilename = default(string);
        Exception? exception = default;
        var cancelResult = 0; // 0 = success, 1 = cancelled
        try
        {
            // Caps the requested maximum by the starting zoom, e.g. start 12 with maxZoom 22 gives
            // 19, and start 17.5 gives 21.
            var defaultMaxZoom = startingZoomLevel < 17 ? 19 : 21;
            maxZoom = Math.Min(defaultMaxZoom, maxZoom);
            var tileGrids = GetTileGrids(boundingBox, renderSize, startingZoomLevel, maxZoom, heading, TileLimit);
            EstimatedTotalTiles = tileGrids.Sum(t => t.GetTileCount());

            var downloadAll = true;

            var tilesDownloaded = 0;
            var tilesAttempted = 0;
            var minZoom = maxZoom;
            var maxZoomDownloaded = 0;

            App.Logger.LogDebug($"Starting offline map download for {EstimatedTotalTiles} estimated tiles");
            foreach (var tileGrid in tileGrids)
            {
                _currentFailedCount = 0;
                // The database is created lazily on the first grid, so its default name is derived
                // from that grid's zoom.
                if (dbFile == null)
                {
                    // A blank name becomes null so CreateMbTileDatabase derives one through
                    // reverse geocoding.
                    if (string.IsNullOrWhiteSpace(Filename))
                    {
                        Filename = null;
                    }

                    dbFile = _mbTileData = await CreateMbTileDatabase(boundingBox, cacheSourceName, tileGrid.ZoomLevel, Filename);
                    Filename = Path.GetFileNameWithoutExtension(dbFile.Filepath);
                    App.Logger.LogInformation($"Creating MB File database: {dbFile.Filepath}");
                    dbFile.Metadata["name"] = Path.GetFileNameWithoutExtension(dbFile.Filepath);
                    dbFile.Metadata["format"] = "jpg";
                    // InvariantCulture keeps dots as decimal separators, so commas only split the
                    // west, south, east and north values.
                    dbFile.Metadata["bounds"] = string.Create(CultureInfo.InvariantCulture, $"{boundingBox.West},{boundingBox.South},{boundingBox.East},{boundingBox.North}");
                    var center = boundingBox.GetCenter();
                    // N0 rounds the zoom, e.g. 12.6 is written as 13.
                    dbFile.Metadata["center"] = string.Create(CultureInfo.InvariantCulture, $"{center.X},{center.Y},{startingZoomLevel:N0}");
                    // Both limits start at the first grid's zoom and are rewritten once tiles have
                    // actually been stored.
                    dbFile.Metadata["minzoom"] = tileGrid.ZoomLevel.ToString();
                    dbFile.Metadata["maxzoom"] = tileGrid.ZoomLevel.ToString();
                    await dbFile.WriteMetadata();
                }

                // Cancellation is checked before tile creation, before downloading and after
                // downloading, so a request is honoured at the next stage boundary.
                if (_cancelRequested)
                {
                    CancelDownload();
                    cancelResult = 1;
                    break;
                }

                // The first grid also covers up to six zoom levels below it, but never below 1,
                // e.g. grid zoom 12 gives levels 6 to 12. Later grids get only their own level.
                var zoomLevelMinimum = downloadAll ? Math.Max(1, tileGrid.ZoomLevel - 6) : tileGrid.ZoomLevel;
                var tiles = CreateTiles(tileGrid, zoomLevelMinimum, tileGrid.ZoomLevel);
                if (downloadAll)
                {
                    // minZoom becomes the lowest level actually created for the first grid.
                    minZoom = tiles.Min(t => t.ZoomLevel);
                }

                if (tileGrid.ZoomLevel < minZoom)
                {
                    minZoom = tileGrid.ZoomLevel;
                }

                tilesAttempted += tiles.Count;

                if (_cancelRequested)
                {
                    CancelDownload();
                    cancelResult = 1;
                    break;
                }

                App.Logger.LogDebug($"Downloading {tiles.Count} tiles for zoomlevel {tileGrid.ZoomLevel}");
                // Waits for every worker on this grid, so zoom levels are downloaded one after
                // another.
                await LoadTilesAsync(tiles, tileSource, cacheSourceName);

                if (_cancelRequested)
                {
                    CancelDownload();
                    cancelResult = 1;
                    break;
                }

                downloadAll = false;// only download all zoom levels for the first zoom level

                // Tiles with a non-null DownloadSize were written to the database.
                var zoomDownloaded = tiles.Sum(t => t.DownloadSize != null ? 1 : 0);
                // Metadata is rewritten whenever a higher zoom receives data, so the stored range
                // grows while the download proceeds.
                if (zoomDownloaded > 0 && maxZoomDownloaded < tileGrid.ZoomLevel)
                {
                    maxZoomDownloaded = tileGrid.ZoomLevel;
                    dbFile.Metadata["minzoom"] = minZoom.ToString();
                    dbFile.Metadata["maxzoom"] = maxZoomDownloaded.ToString();
                    await dbFile.WriteMetadata();
                }

                tilesDownloaded += zoomDownloaded;
                App.Logger.LogDebug($"Downloaded {zoomDownloaded} of {tiles.Count} tiles for zoomlevel {tileGrid.ZoomLevel}. Running total: {tilesAttempted} failed: {_currentFailedCount}");
            }

            // Final metadata is written only when the loop ran to the end without cancellation.
            if (cancelResult == 0 && dbFile != null)
            {
                App.Logger.LogInformation($"Downloaded {tilesDownloaded} of {tilesAttempted} tiles and stored them in {Filename}");
                dbFile.Metadata["minzoom"] = minZoom.ToString();
                dbFile.Metadata["maxzoom"] = maxZoomDownloaded.ToString();
                await dbFile.WriteMetadata();
                App.Logger.LogInformation("Finished downloading to MBTile database");
            }
        }
        catch (Exception ex)
        {
            // The exception is stored so the database is still disposed before it is rethrown.
            exception = ex;
        }

        // Cleared before disposal, so a Cancel call waiting in its polling loop can return.
        DownloadInProgress = false;

        // Then clean up
        if (dbFile != null)
        {
            dbFilename = dbFile.Filepath;
            // The database is closed here, before the rename below.
            await dbFile.DisposeAsync();
        }

        // Clears the reference that MBTile.Database reads and that DisposeAsync checks.
        _mbTileData = null;

        if (exception != null)
        {
            // Rethrows the original exception with its original stack trace, so the rename below
            // is skipped.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        if (cancelResult == 0)
        {
            // Move the temp file to its final name
            if ((dbFilename != null) && dbFilename.EndsWith(".tmp"))
            {
                // Strips the four-character ".tmp" suffix, e.g. "Lyon Z12.mbtiles.tmp" becomes
                // "Lyon Z12.mbtiles", replacing any existing file with that name.
                var targetName = dbFilename.Substring(0, dbFilename.Length - 4);
                if (File.Exists(targetName))
                {
                    File.Delete(targetName);
                }
                File.Move(dbFilename, targetName);
            }
        }
    }

    /// <summary>
    /// Called by the zoom loop and by every worker that sees the flag, so only the first call sets
    /// Cancelled and later calls just log.
    /// </summary>
    private void CancelDownload()
    {
        if (Cancelled)
        {
            App.Logger.LogWarning("Cancel was acknowledged previously");
            return;
        }

        App.Logger.LogWarning("Cancelling active tile download");
        Cancelled = true;
    }

    /// <summary>
    /// Raised from OnDownloadComplete, which runs after ConfigureAwait(false) awaits, so handlers
    /// may run off the UI thread.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Attempts to create an MBTiles database for the bounding box, style/source name, and zoom level provided.
    /// </summary>
    /// <returns>The new MBTiles database</returns>
    private static async Task<MBTileData> CreateMbTileDatabase(BoundingBox boundingBox, string? cacheSourceName, int startZoom, string? filename)
    {
        // The offline layers directory is created on first use.
        var directory = App.Ioc.Get<ILocations>().OfflineLayersDirectory;
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        filename ??= await GetDatabaseFilename(boundingBox, cacheSourceName, startZoom);
        // replace characters that are not allowed in file names
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            filename = filename.Replace(invalid, '_');
        }
        // The database is written under a ".tmp" suffix until DownloadTilesAsync renames it after
        // a successful run.
        var mbDbFilepath = Path.Combine(directory, filename + ".mbtiles.tmp");

        if (File.Exists(mbDbFilepath))
        {
            App.Logger.LogWarning($"Overwriting existing MBTile database at {mbDbFilepath}");
            File.Delete(mbDbFilepath);
        }

        return await MBTileData.CreateAsync(mbDbFilepath, App.LogProvider.CreateLogger<MBTileData>());
    }

    /// <summary>
    /// Attempts to determine a contextual "friendly" name for the bounding box, source, and starting zoom.
    /// </summary>
    /// <returns>(country) (starting zoom). Otherwise reverts to cache name and starting point</returns>
    public static async Task<string> GetDatabaseFilename(BoundingBox boundingBox, string? cacheSourceName, double startZoom)
    {
        string? filename = null;
        var startingPoint = boundingBox.GetCenter();
        try
        {
            App.RequiresProcessKill = true;
            // Reverse geocodes the box centre at low accuracy, using X as longitude and Y as
            // latitude.
            var result = await MapLocationFinder.FindLocationsAtAsync(new Geopoint(new BasicGeoposition { Latitude = startingPoint.Y, Longitude = startingPoint.X }), MapLocationDesiredAccuracy.Low);
            if (result.Status == MapLocationFinderStatus.Success && result.Locations?.Count > 0)
            {
                // The first location that yields a name wins, and the starting zoom picks how
                // specific that name is. Above 18.9 a formatted address is used, above 11 the town
                // plus district, above 8 the district plus region, otherwise the region. For
                // example, zoom 13 with town "Lyon" and district "Rhone" gives "Lyon, Rhone Z13".
                foreach (var location in result.Locations)
                {
                    var zoomLevel = $" Z{startZoom:N0}";
                    // When the formatted address is empty, the town, district and region checks
                    // below still apply at this zoom.
                    if (startZoom > 18.9)
                    {
                        if (!string.IsNullOrEmpty(location.Address?.FormattedAddress))
                        {
                            filename = location.Address.FormattedAddress;
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(location.Address?.Town) && startZoom > 11)
                    {
                        filename = location.Address.Town;
                        // Names longer than 20 characters get no second part.
                        if (filename.Length <= 20)
                        {
                            filename += ", " + location.Address.District;
                        }
                        filename = filename.Trim();
                        filename += zoomLevel;
                        break;
                    }
                    if (!string.IsNullOrEmpty(location.Address?.District) && startZoom > 8)
                    {
                        filename = location.Address.District;
                        if (filename.Length <= 20)
                        {
                            filename += ", " + location.Address.Region;
                        }
                        filename = filename.Trim();
                        filename += zoomLevel;
                        break;
                    }
                    if (!string.IsNullOrEmpty(location.Address?.Region))
                    {
                        filename = location.Address.Region;
                        filename = filename.Trim();
                        filename += zoomLevel;
                        break;
                    }
                }
            }
            else
            {
                App.Logger.LogWarning($"Failed to reverse geocode {startingPoint} with status {result.Status}");
            }
        }
        catch (Exception ex)
        {
            // Any geocoding failure is only logged, and the fallback name below is used.
            App.Logger.LogError(ex, ex.Message);
        }

        // Fallback built from the source name and centre, e.g. "{source} 2.350, 48.857 Z:13".
        return filename ?? $"{cacheSourceName} {startingPoint.X:N3}, {startingPoint.Y:N3} Z:{startZoom:N0}";
    }

    /// <summary>
    /// For each zoom z from minZoomLevel up to the grid's own zoom, divides the grid bounds by
    /// 2^(gridZoom - z). For example, grid zoom 12 with X 100..103 at z 10 gives a divisor of 4 and
    /// the single column 25. Y is clamped to 0..2^z-1, while X is left as is for XIndex to wrap.
    /// </summary>
    protected List<MBTile>? CreateTiles(TileMatrix? tileGrid, int minZoomLevel, int maxZoomLevel)
    {
        if (tileGrid is null)
        {
            return null;
        }
        List<MBTile> tiles = [];

        // An inverted range yields an empty list rather than null.
        if (maxZoomLevel < minZoomLevel)
        {
            return tiles;
        }

        // Capping at the grid's zoom keeps the shift count below non-negative.
        maxZoomLevel = Math.Min(tileGrid.ZoomLevel, maxZoomLevel);

        for (var z = minZoomLevel; z <= maxZoomLevel; z++)
        {
            var zoomedTileSize = 1 << (tileGrid.ZoomLevel - z);
            // Floor on a double rounds negative columns down, e.g. -3 / 4 gives -1 where integer
            // division would give 0.
            var x1 = (int)Math.Floor(tileGrid.XMin / (double)zoomedTileSize);
            var x2 = tileGrid.XMax / zoomedTileSize;
            var y1 = Math.Max(tileGrid.YMin / zoomedTileSize, 0);
            var y2 = Math.Min(tileGrid.YMax / zoomedTileSize, (1 << z) - 1);

            for (var y = y1; y <= y2; y++)
            {
                for (var x = x1; x <= x2; x++)
                {
                    var tile = new MBTile(z, x, y, this);
                    tiles.Add(tile);
                }
            }
        }

        return tiles;
    }

    /// <summary>
    /// Runs once per finished tile, whether or not it got data.
    /// </summary>
    private void OnDownloadComplete(MBTile tile)
    {
        AttemptedTilesDownloaded++;
        // A null DownloadSize compares as false here, so failed tiles are not counted as actual
        // downloads.
        if (tile.DownloadSize > 0)
        {
            ActualTilesDownloaded++;
        }
        ProgressChanged?.Invoke(this, new(AttemptedTilesDownloaded, EstimatedTotalTiles));

        if (tile.DownloadSize == null)
        {
            _currentFailedCount++;
        }
        else if (_currentFailedCount > 0)
        {
            _currentFailedCount--;
        }
    }

    /// <summary>
    /// Clears leftovers, pushes the new tiles and starts just enough workers to reach MaxLoadTasks.
    /// For example, 40 tiles with none running start 6 workers, and 3 tiles start 3. With no tiles
    /// or no source it returns at once and no tile completes.
    /// </summary>
    private async Task LoadTilesAsync(IList<MBTile>? tiles, TileSource? tileSource, string? sourceName)
    {
        _tileQueue.Clear();
        if (tiles?.Any() == true && tileSource != null)
        {
            _loadTileImage = (tile) => LoadTileImageAsync(tile, tileSource, sourceName);

            _tileQueue.Enqueue(tiles);
            var tasksToCreate = Math.Min(_tileQueue.Count, MaxLoadTasks) - _taskCount;
            if (tasksToCreate > 0)
            {
                Interlocked.Add(ref _taskCount, tasksToCreate);
                await Task.WhenAll(Enumerable.Range(0, tasksToCreate).Select(n => LoadTilesFromQueueAsync())).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Static, so the setting applies to every downloader and is read on each LoadTilesAsync call.
    /// </summary>
    public static int MaxLoadTasks { get; set; } = 6;

    /// <summary>
    /// Pops tiles until the stack is empty. A failing tile is logged and skipped, so one bad tile
    /// does not stop the worker.
    /// </summary>
    private async Task LoadTilesFromQueueAsync()
    {
        App.Logger.LogDebug($"Starting tile download task {_taskCount}. {_tileQueue!.Count} pending tiles");

        while (_tileQueue.TryDequeue(out var tile))
        {
            tile.Pending = false;

            if (_cancelRequested)
            {
                CancelDownload();
                return;
            }

            try
            {
                await _loadTileImage!(tile).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.Logger.LogDebug("MBTileDownloader: {0}/{1}/{2}: {3}", tile.ZoomLevel, tile.XIndex, tile.Y, ex.Message);
            }
        }
        Interlocked.Decrement(ref _taskCount);
        App.Logger.LogDebug($"Download task completed. Remaining: {_taskCount}");
    }

    #region Tile helper functions
    /// <summary>
    /// Builds the URL from the wrapped column and turns a missing or ".jpeg" extension into ".jpg",
    /// while others such as ".png" are kept. A cache key "source/z/x/y.ext" is made only when a
    /// source name is given. When GetUri returns null, no completion is raised for the tile.
    /// </summary>
    private static async Task LoadTileImageAsync(MBTile tile, TileSource? tileSource, string? sourceName)
    {
        var uri = tileSource?.GetUri(tile.XIndex, tile.Y, tile.ZoomLevel);
        if (uri != null)
        {
            var extension = Path.GetExtension(uri.LocalPath);
            if (string.IsNullOrEmpty(extension) || extension == ".jpeg")
            {
                extension = ".jpg";
            }

            string? key = null;
            if (sourceName != null)
            {
                key = $"{sourceName}/{tile.ZoomLevel}/{tile.XIndex}/{tile.Y}{extension}";
            }

            await LoadTileImageAsync(tile, uri, key).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tries the cache first, then HTTP while the failure balance is below 5. Only a non-empty
    /// buffer is stored, but completion is raised either way so progress and failure counts
    /// advance.
    /// </summary>
    private static async Task LoadTileImageAsync(MBTile tile, Uri uri, string? cacheKey)
    {
        var stopWatch = Stopwatch.StartNew();
        byte[]? buffer = null;

        if (cacheKey != null)
        {
            buffer = await GetCacheAsync(cacheKey).ConfigureAwait(false);
        }
        if (buffer == null && tile.Downloader._currentFailedCount < 5)
        {
            var response = await GetHttpResponseAsync(uri, false).ConfigureAwait(false);
            if (response != null)
            {
                buffer = response.Buffer;
            }
        }

        if ((buffer != null) && (buffer.Length > 0))
        {
            tile.DownloadSize = buffer.Length;
            await tile.Database.WriteImageBuffer(tile.XIndex, tile.Y, tile.ZoomLevel, buffer);
        }

        tile.RaiseDownloadComplete();
    }

    /// <summary>
    /// Both branches read the shared TileImageLoader cache with no cancellation.
    /// </summary>
    private static async Task<byte[]?> GetCacheAsync(string cacheKey)
    {
        if (TileImageLoader.Cache is TileImageCache cache)
        {
            return await cache.GetAsync(cacheKey, CancellationToken.None);
        }
        else
        {
            return await TileImageLoader.Cache.GetAsync(cacheKey, CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns null on a non-success status or any exception, logging it at debug level. A success
    /// flagged "no-tile" in the X-VE-Tile-Info header yields a response with a null buffer, which
    /// LoadTileImageAsync treats as a failed tile.
    /// </summary>
    private static async Task<HttpResponse?> GetHttpResponseAsync(Uri uri, bool continueOnCapturedContext = true)
    {
        HttpResponse? response = null;

        try
        {
            using (var responseMessage = await ImageLoader.HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(continueOnCapturedContext))
            {
                if (responseMessage.IsSuccessStatusCode)
                {
                    byte[]? buffer = null;

                    if (!responseMessage.Headers.TryGetValues("X-VE-Tile-Info", out var headerValues) || !headerValues.Contains("no-tile"))
                    {
                        buffer = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(continueOnCapturedContext);
                    }

                    response = new HttpResponse(buffer, responseMessage.Headers.CacheControl?.MaxAge);
                }
                else
                {
                    App.Logger.LogDebug("ImageLoader: {0}: {1} {2}", uri, (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
                }
            }
        }
        catch (Exception ex)
        {
            App.Logger.LogDebug("ImageLoader: {0}: {1}", uri, ex.Message);
        }
        return response;
    }

    /// <summary>
    /// Computes the tile-index rectangle covered by a view of renderSize pixels centred on a point
    /// at a zoom and rotated by heading. scale turns view pixels into tile units at the rounded
    /// zoom, e.g. zoom 12.0 gives 1/256, so a 1024-pixel view spans 4 tiles. tileTranslation places
    /// the centre in tile units with smaller Y toward the north. TransformBounds returns the
    /// axis-aligned box around the rotated view, so a rotated view covers more tiles.
    /// </summary>
    private static TileMatrix GetTileGrid(Point centerPoint, double zoomLevel, Size renderSize, double heading)
    {
        var z = Math.Max(0, (int)Math.Round(zoomLevel));
        var tileCount = 1 << z;
        double scale = tileCount / (Math.Pow(2, zoomLevel) * 256);
        var tileTranslation = new Point(
            tileCount * (0.5 + centerPoint.X / 360),
            tileCount * (0.5 - WebMercatorProjection.LatitudeToY(centerPoint.Y) / 360));

        var viewTranslation = new Point(renderSize.Width / 2d, renderSize.Height / 2d);

        var transform = new MatrixTransform { Matrix = CreateTransformMatrix(viewTranslation, scale, -heading, tileTranslation) };
        var bounds = transform.TransformBounds(new Rect(0, 0, renderSize.Width, renderSize.Height));

        return new TileMatrix(
            z,
            (int)Math.Floor(bounds.X),
            (int)Math.Floor(bounds.Y),
            (int)Math.Floor(bounds.X + bounds.Width),
            (int)Math.Floor(bounds.Y + bounds.Height));
    }

    private static Matrix CreateTransformMatrix(Point translation1, double scale, double rotation, Point translation2)
    {
        return CreateTransformMatrix(translation1, scale, scale, rotation, translation2);
    }

    /// <summary>
    /// Moves the view centre to the origin and scales it, then rotates and moves it onto the
    /// tile-space centre; Rotate and Translate apply after the existing transform.
    /// </summary>
    private static Matrix CreateTransformMatrix(Point translation1, double scaleX, double scaleY, double rotation, Point translation2)
    {
        var matrix = new Matrix(scaleX, 0, 0, scaleY, -translation1.X * scaleX, -translation1.Y * scaleY);
        matrix.Rotate(rotation);
        matrix.Translate(translation2.X, translation2.Y);
        return matrix;
    }

    /// <summary>
    /// The first grid comes from the starting view. Each higher zoom up to maxZoomLevel is the
    /// union of 2x2-pixel views at the box corners. When the total exceeds tileLimit, top levels
    /// that alone exceed the limit are dropped. After that, the level just above the starting one
    /// is dropped, keeping at least two, so the remaining levels can be non-contiguous.
    /// </summary>
    public static IList<TileMatrix> GetTileGrids(BoundingBox boundingBox, Size startingSize, double startZoomLevel, int maxZoomLevel, double heading, int? tileLimit)
    {
        var grids = new List<TileMatrix>();
        var currentLevel = GetTileGrid(boundingBox.GetCenter(), startZoomLevel, startingSize, heading);
        grids.Add(currentLevel);
        var zoomLevel = currentLevel.ZoomLevel + 1;
        var totalTileCount = currentLevel.GetTileCount();
        while (zoomLevel <= maxZoomLevel)
        {
            var minGrid = GetTileGrid(boundingBox.GetTopLeft(), zoomLevel, new(2, 2), heading);
            var maxGrid = GetTileGrid(boundingBox.GetBottomRight(), zoomLevel, new(2, 2), heading);
            var level = new TileMatrix(zoomLevel, Math.Min(minGrid.XMin, minGrid.XMin), Math.Min(maxGrid.YMin, minGrid.YMin), Math.Max(maxGrid.XMax, minGrid.XMax), Math.Max(maxGrid.YMax, minGrid.YMax));
            grids.Add(level);
            zoomLevel = level.ZoomLevel + 1;
            totalTileCount += level.GetTileCount();
        }

        if (totalTileCount > tileLimit)
        {
            var largestLevel = grids.Last();
            long levelTileCount = largestLevel.GetTileCount();
            App.Logger.LogDebug($"Total tile count {totalTileCount} exceeded max count of {tileLimit}. Z{largestLevel.ZoomLevel} requires {levelTileCount}");

            // For example, with limit 1000 and counts 20, 40, 160, 640, 2560, dropping 2560 leaves
            // 860 and the loop stops.
            while (levelTileCount > tileLimit)
            {
                if (grids.Count <= 1)
                {
                    break;
                }

                // Always remove the last tile which is the largest size
                grids.Remove(largestLevel);
                totalTileCount -= (int)levelTileCount;

                if (totalTileCount < tileLimit)
                {
                    break;
                }

                largestLevel = grids.Last();
                levelTileCount = largestLevel.GetTileCount();
            }

            // Keep removing levels while the total is still over the limit
            while (totalTileCount > tileLimit)
            {
                if (grids.Count <= 2)
                {
                    break;
                }

                // Remove the smallest level after the first one
                var smallLevel = grids[1];
                grids.Remove(smallLevel);
                totalTileCount -= smallLevel.GetTileCount();
            }
            App.Logger.LogDebug($"Reduced tile count to {totalTileCount} to meet limit criteria");
        }

        return grids;
    }

    #endregion

    /// <summary>
    /// Sets the flag, then polls every 10 ms until a stage or worker acknowledges it or the
    /// download ends on its own.
    /// </summary>
    public async Task Cancel()
    {
        if (!DownloadInProgress)
        {
            App.Logger.LogWarning("Download was not currently in progress when cancel was requested");
            return;
        }

        App.Logger.LogInformation("Download requested");
        _cancelRequested = true;
        while (!Cancelled && DownloadInProgress)
        {
            await Task.Delay(10).ConfigureAwait(false);
        }

        App.Logger.LogInformation("Download cancelled");
    }
    #endregion

    #region IDisposable Support

    /// <summary>
    /// Only the tile stack is cleared here; the database is handled by DisposeAsync or by
    /// DownloadTilesAsync's own cleanup.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                App.Logger.LogDebug("Disposing tile downloader");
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
    /// Closes a database still open from a running download, then passes false, so the tile stack
    /// is not cleared on this path.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_mbTileData != null)
        {
            await _mbTileData.DisposeAsync();
        }

        Dispose(false);
    }

    /// <summary>
    /// Lets Dispose run its cleanup at most once.
    /// </summary>
    private bool _disposedValue;

    #endregion IDisposable Support
}
