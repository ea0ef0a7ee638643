/*
 * Wraps an MBTiles SQLite file so map code can read, convert and write tiles and metadata.
 * CreateAsync is the only way to build an instance: it opens the file, loads the metadata table
 * into the Metadata dictionary, and for vector (pbf) files backed by an OfflineLayer it attaches a
 * vector tile handler that later turns pbf data into images in ReadImageBuffer. Every database
 * call goes through the file connection handler with one shared connection manager. DisposeAsync
 * sets a flag that makes the read methods return empty results, then closes that manager.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using GARRINIX.Geometry; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using SQLite;

namespace Galsanex.ViewModel.Map;

public class MBTileData : IMBTileData
{
    /// <summary>
    /// Compared, ignoring case, with the "description" metadata value to tell vector files produced
    /// by this application from others.
    /// </summary>
    public const string GalsanexGenerationIdentifier = "GALSANEX GENERATED";

    private readonly IFileConnectionHandler _fileConnectionHandler;
    private readonly ILogger? _logger;

    private Point2D? _center;
    private GeographicBoundingBox? _boundingBox;
    private int? _maxZoom;
    private int? _minZoom;
    private bool? _isVectorTile;
    private bool? _isGalsanexGeneratedVectorTile;
    /// <summary>
    /// Set only by CreateAsync, and only when the file is pbf, the connection handler is an
    /// OfflineLayer and loadTileHandler is true; otherwise it stays null and ReadImageBuffer
    /// returns null for vector tiles.
    /// </summary>
    public IVectorTileHandler? VectorTileHandler { get; private set; }

    public IDictionary<string, string> Metadata { get; private set; } = new Dictionary<string, string>();

    public string Filepath { get; }
    /// <summary>
    /// These properties cache with ??=, so a null result is computed again on every access. Values
    /// that are not null are kept even if Metadata changes afterwards.
    /// </summary>
    public int? MaxZoom => _maxZoom ??= this.GetMaxZoomLevel();
    public int? MinZoom => _minZoom ??= this.GetMinZoomLevel();
    public bool? IsVectorTile => _isVectorTile ??= string.Equals(this.GetMetadataField("format"), "pbf", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The description has to match GalsanexGenerationIdentifier ignoring case, and the tile has to be
    /// pbf.
    /// </summary>
    public bool? IsGalsanexGeneratedVectorTile => _isGalsanexGeneratedVectorTile ??= IsVectorTile == true && this.GetMetadataField("description").EqualsIgnoreCase(GalsanexGenerationIdentifier);

    public Point2D? CenterPoint => _center ??= GetCenterPointFromMetaData();
    public GeographicBoundingBox? BoundingBox => _boundingBox ??= GetBoundingBoxFromMetaData();

    private readonly ResourceConnectionManager<SQLiteAsyncConnection> _resourceConnectionManager;
    private readonly bool _disposeConnectionHandler;
    /// <summary>
    /// Volatile so that a dispose on one thread is seen by reads running on other threads.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// When no handler is passed in, this instance creates its own and records that it owns it, so
    /// DisposeAsync disposes only handlers it created.
    /// </summary>
    private MBTileData(string fullPath, ILogger? logger, IFileConnectionHandler? fileConnectionHandler = null)
    {
        Filepath = fullPath;
        if (fileConnectionHandler == null)
        {
            _disposeConnectionHandler = true;
        }

        _fileConnectionHandler = fileConnectionHandler ?? new FileConnectionHandler(new FilePath(fullPath));
        _logger = logger;
        // The Create flag means a path with no file gets a new empty database instead of failing
        // to open.
        _resourceConnectionManager = new ResourceConnectionManager<SQLiteAsyncConnection>(
            () => new SQLiteAsyncConnection(Filepath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache),
            async sqliteAsyncConnection => await sqliteAsyncConnection.CloseAsync(),
            false);
    }

    /// <summary>
    /// The order matters: Open makes sure the metadata table exists, ReadMetadata fills Metadata,
    /// and only then can IsVectorTile read the "format" field.
    /// </summary>
    public static async Task<MBTileData> CreateAsync(string file, ILogger? logger, IFileConnectionHandler? fileConnectionHandler = null, IMapLayerService? mapLayerService = null, bool loadTileHandler = true)
    {
        var mbTileData = new MBTileData(Path.GetFullPath(file), logger, fileConnectionHandler);
        OfflineLayer? createdOfflineLayer = null;
        try
        {
            // Open MBTiles database and read metadata
            await mbTileData.Open();
            await mbTileData.ReadMetadata();

            // Only do these things if needed
            if (mbTileData.IsVectorTile == true && fileConnectionHandler is OfflineLayer offlineLayer && loadTileHandler)
            {
                // Checked only on the vector path, so raster files need no layer service.
                if (mapLayerService == null)
                {
                    throw new InvalidOperationException("Layer service is required for vector tile format");
                }

                // Create vector tile handler and cache styles
                mbTileData.VectorTileHandler = mapLayerService.CreateVectorTileHandler(offlineLayer, mbTileData);

                // Track whether a vector tile handler was created and registered
                createdOfflineLayer = offlineLayer;

                var _ = await mbTileData.VectorTileHandler.GetStyles();
            }

            return mbTileData;
        }
        catch (Exception exc)
        {
            if (createdOfflineLayer != null)
            {
                // Not null here, because createdOfflineLayer is set only after the service was
                // checked for null.
                mapLayerService!.UnregisterVectorTileHandler(createdOfflineLayer);
            }

            try
            {
                // Release the connection opened during construction before passing the failure on
                await mbTileData.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception disposeError)
            {
                logger?.LogWarning(disposeError, "Failed to release the connection opened for {File} after construction failed", file);
            }

            // Preserve the original stack trace so the caller can see the real failure site
            if (exc is not null)
            {
                ExceptionDispatchInfo.Capture(exc).Throw();
            }

            throw;
        }
    }

    [SQLite.Table("tiles")]
    public class MBTile
    {
        [SQLite.Column("tile_column")]
        public int Column { get; set; }

        [SQLite.Column("tile_row")]
        public int Row { get; set; }

        [SQLite.Column("tile_data")]
        public byte[]? TileData { get; set; }

        [SQLite.Column("zoom_level")]
        public int ZoomLevel { get; set; }
    }

    [SQLite.Table("metadata")]
    public class MBTileMetadata
    {
        [SQLite.PrimaryKey]
        [SQLite.Column("name")]
        public string Name { get; set; }

        [SQLite.Column("value")]
        public string? Value { get; set; }
    }

    public async Task<byte[]?> ReadImageBuffer(int x, int y, int zoomLevel)
    {
        byte[]? image = null;
        try
        {
            // Passing false makes ReadRawTileData flip y from top-origin numbering into the row
            // numbering stored in the file.
            image = await ReadRawTileData(x, y, zoomLevel,false).ConfigureAwait(false);

            if (image != null && IsVectorTile == true)
            {
                if (VectorTileHandler == null)
                {
                    _logger?.LogWarning($"MBTileData with path: {Filepath} is a vector tile but has no corresponding VectorTileHandler");
                    return null;
                }

                image = await VectorTileHandler.ConvertVectorDataToImage(image);
            }

            return image;
        }
        catch (Exception e)
        {
            _logger?.LogWarning(e,$"MBTileData: {zoomLevel}/{x}/{y}: {e.Message}");
            if (IsVectorTile == true)
            {
                // Don't cache vector tile errors, so they can be resolved when a style is loaded
                return null;
            }
        }

        // Reached only after a non-vector failure. The image is null if the read itself threw.
        return image;
    }

    /// <summary>
    /// MBTiles counts rows from the bottom (TMS). For example, at zoom 3 there are 8 rows, so y = 2
    /// becomes row 8 - 2 - 1 = 5. Pass true when y is already in that form.
    /// </summary>
    public async Task<byte[]?> ReadRawTileData(int x, int y, int zoomLevel, bool yIsInMBTileFormat)
    {
        if (_disposed)
        {
            return null;
        }

        var ret = await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, sqliteConnection =>
            sqliteConnection.ExecuteScalarAsync<byte[]>("select tile_data from tiles where zoom_level=? and tile_column=? and tile_row=?",
                        zoomLevel,
                        x,
                        yIsInMBTileFormat ? y : (1 << zoomLevel) - y - 1 ));
        return ret;
    }

    /// <summary>
    /// Only tile_column and tile_row are selected, so each result has TileData null and ZoomLevel
    /// 0. Rows are returned in the file's bottom-origin numbering, not flipped.
    /// </summary>
    public async Task<List<MBTile>> GetAvailableTilesAtZoomLevel(int zoomLevel)
    {
        if (_disposed)
        {
            return [];
        }

        var res = await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, async sqliteConnection =>
        {
            return await sqliteConnection.QueryAsync<MBTile>("Select tile_column, tile_row from tiles where zoom_level = ?", zoomLevel);
        });

        return res ?? [];
    }

    /// <summary>
    /// y is flipped into bottom-origin row numbering before storing. Failures are logged and
    /// swallowed, so callers are not told that a write was lost.
    /// </summary>
    public async Task WriteImageBuffer(int x, int y, int zoomLevel, byte[] imageBuffer)
    {
        await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, async sqliteConnection =>
        {
            try
            {
                await sqliteConnection.InsertOrReplaceAsync(new MBTile
                {
                    Column = x,
                    Row = (1 << zoomLevel) - y - 1,
                    ZoomLevel = zoomLevel,
                    TileData = imageBuffer
                }).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger?.LogWarning(e, $"MBTileData: {zoomLevel}/{x}/{y}: {e.Message}");
            }
        });
    }

    /// <summary>
    /// Each pair is written separately, keyed by the Name primary key, so existing names are
    /// replaced. If a write throws, the remaining pairs are skipped, and the ones already written
    /// stay.
    /// </summary>
    public async Task WriteMetadata()
    {
        await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, async sqliteConnection =>
        {
            try
            {
                foreach (var pair in Metadata)
                {
                    await sqliteConnection.InsertOrReplaceAsync(new MBTileMetadata
                    {
                        Name = pair.Key,
                        Value = pair.Value
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                _logger?.LogWarning(e, $"MBTileData: {e.Message}");
            }
        });
    }

    /// <summary>
    /// Only the metadata table is ensured here, which lets ReadMetadata query a newly created file.
    /// </summary>
    private async Task Open()
    {
        await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, async sqliteConnection =>
        {
            await sqliteConnection.CreateTableAsync<MBTileMetadata>();
        });
    }

    private async Task ReadMetadata()
    {
        await _fileConnectionHandler.ConnectAsync(_resourceConnectionManager, async sqliteConnection =>
        {
            try
            {
                var metadataList = await sqliteConnection.Table<MBTileMetadata>().ToListAsync();
                // ToDictionary throws on a repeated name. That error is caught below and logged,
                // and Metadata keeps its previous content, which is empty after construction.
                Metadata = metadataList.ToDictionary(m => m.Name, m => m.Value);
            }
            catch (Exception e)
            {
                _logger?.LogWarning(e, $"MBTileData read metadata failed: {e.Message}");
            }
        });
    }

    private GeographicBoundingBox? GetBoundingBoxFromMetaData()
    {
        if (Metadata == null)
        {
            return null;
        }

        // Expected as "west,south,east,north". Any count of parts other than four, or any value
        // that does not parse, gives null.
        if (Metadata.TryGetValue("bounds", out var boundsStr) && !string.IsNullOrWhiteSpace(boundsStr)
            && boundsStr.Contains(","))
        {
            var boundsParts = boundsStr.Split(',');

            // bounds metadata is actually WSEN (within a tile)
            // https://docs.mapbox.com/data/tilesets/guides/vector-tiles-standards/#boundsminlonminlatmaxlonmaxlat

            if (boundsParts.Length == 4)
            {
                if (TryParseCoordinate(boundsParts[0], out double west) && 
                    TryParseCoordinate(boundsParts[1], out double south) &&
                    TryParseCoordinate(boundsParts[2], out double east) &&
                    TryParseCoordinate(boundsParts[3], out double north))
                {
                    // The constructor takes south, west, north, east. For example, "-10.5,40,5,50"
                    // becomes (40, -10.5, 50, 5).
                    return new GeographicBoundingBox(south, west, north, east);
                }
            }
        }

        return null;
    }

    private Point2D? GetCenterPointFromMetaData()
    {
        if (Metadata == null)
        {
            return null;
        }

        if (Metadata.TryGetValue("center", out var centerStr) && !string.IsNullOrWhiteSpace(centerStr)
                                                            && centerStr.Contains(','))
        {
            var centerParts = centerStr.Split(',');
            // With three or more parts the first three are used and a Point3D is returned. If any
            // of the three fails to parse, the result is null, with no fallback to two parts.
            // Exactly two parts give a Point2D. For example, "7.5,47.2,10" gives Point3D(7.5,
            // 47.2, 10).
            if (centerParts.Length > 1)
            {
                if (centerParts.Length > 2)
                {
                    if (TryParseCoordinate(centerParts[0], out double x) && TryParseCoordinate(centerParts[1], out double y) &&
                        TryParseCoordinate(centerParts[2], out double z))
                    {
                        return new Point3D(x, y, z);
                    }
                }
                else if(TryParseCoordinate(centerParts[0], out double x) && TryParseCoordinate(centerParts[1], out double y)) 
                {
                    return new Point2D(x, y);
                }
            }
        }

        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so that reads started after this point return early instead of using a
        // manager that is being closed.
        _disposed = true;
        await _fileConnectionHandler.CloseManagerPermanently(_resourceConnectionManager);
        if (_disposeConnectionHandler && _fileConnectionHandler != null)
        {
            await _fileConnectionHandler.DisposeAsync();
        }
    }

    /// <summary>
    /// The invariant culture makes "." the decimal separator whatever the system locale, and the
    /// Float style accepts a sign and an exponent.
    /// </summary>
    private static bool TryParseCoordinate(string value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    public string? GetMetadataValue(string key) => this.GetMetadataField(key);
}
