using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Galsanex.Data.Export;

/// <summary>
/// Writes per-row media (photos) into a GeoPackage using the OGC Related Tables extension
/// (<c>gpkg_related_tables</c>), so that tools like Esri ArcGIS Pro surface each feature
/// row's photo as an HTML-table (Media / "Image" type) field.
/// </summary>
/// <remarks>
/// <para>
/// Each base (feature) table gets a companion media table and a mapping table:
/// </para>
/// <list type="bullet">
/// <item>
/// <description><c>{baseTable}_media</c> — the actual JPEG bytes, one row per attached photo.</description>
/// </item>
/// <item>
/// <description><c>{baseTable}_media_mapping</c> — links a base row (<c>base_id</c> = <c>oid</c>)
/// to a media row (<c>related_id</c> = <c>id</c> in <c>_media</c>).</description>
/// </item>
/// </list>
/// <para>
/// Related-tables metadata rows are added to <c>gpkg_extensions</c> and
/// <c>gpkgext_relations</c>, plus <c>gpkg_contents</c> entries for the media and mapping tables, so
/// GDAL/QGIS and Esri can relate and render the media table.
/// </para>
/// <para>
/// The <c>]</c> character is removed from base table names before they are used in
/// bracket-quoted SQL identifiers.
/// </para>
/// </remarks>
public class GeoPackageRelatedMediaWriter
{
    /// <summary>
    /// Names the related-tables extension in gpkg_extensions rows; the definition below identifies
    /// the same extension.
    /// </summary>
    private const string ExtensionsTable = "gpkg_extensions";
    private const string RelationsTable = "gpkgext_relations";
    private const string ExtensionName = "gpkg_related_tables";
    private const string ExtensionDefinition =
        "http://www.opengis.net/doc/IS/gpkg-rte/1.0";

    private const string MediaTableSuffix = "_media";
    private const string MappingTableSuffix = "_media_mapping";

    private readonly IDataStorage _targetStorage;
    private readonly ILogger _logger;

    /// <summary>
    /// Set only after the whole schema step succeeds, so a throw part-way lets the next call redo
    /// it.
    /// </summary>
    private bool _schemaCreated = false;

    /// <summary>base table name -> (media table, mapping table)</summary>
    private readonly Dictionary<string, (string MediaTable, string MappingTable)> _mediaTables = new();

    /// <summary>media table name -> number of media rows written (IDs are assigned sequentially starting at 1)</summary>
    private readonly Dictionary<string, long> _mediaRowCounts = new();

    public GeoPackageRelatedMediaWriter(IDataStorage targetStorage, ILogger logger)
    {
        _targetStorage = targetStorage ?? throw new ArgumentNullException(nameof(targetStorage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Writes a single media item (e.g. a JPEG photo) for a given base feature row.
    /// </summary>
    /// <param name="baseTableName">The sanitised base feature table name (e.g. <c>Point</c>).</param>
    /// <param name="baseRowId">The <c>oid</c> of the base feature row the media belongs to.</param>
    /// <param name="data">The raw media bytes (e.g. the full-size JPEG written next to the .gpkg file).</param>
    /// <param name="contentType">IANA media type (e.g. <c>image/jpeg</c>).</param>
    /// <param name="filename">Original file name, used as the media title/caption.</param>
    public async Task WriteMediaAsync(string baseTableName, long baseRowId, byte[] data, string contentType,
        string filename)
    {
        await EnsureExtensionSchema();
        var tables = await EnsureMediaTablesFor(baseTableName);

        // Insert the media blob first to get its rowid (used as related_id in the mapping table).
        await ExecuteAsync(
            $"INSERT INTO [{tables.MediaTable}] ([data], [content_type], [filename]) VALUES ($data, $contentType, $filename)",
            new Dictionary<string, object> { ["$data"] = data, ["$contentType"] = contentType, ["$filename"] = filename });

        // Media IDs are assigned sequentially starting at 1 (the table is only ever appended to while writing).
        var relatedId = _mediaRowCounts.TryGetValue(tables.MediaTable, out var seen) ? seen + 1 : 1;
        // The count advances as soon as the media row exists, even if the mapping insert below
        // fails. This keeps it in step with the media row IDs.
        _mediaRowCounts[tables.MediaTable] = relatedId;

        await ExecuteAsync(
            $"INSERT INTO [{tables.MappingTable}] ([base_id], [related_id]) VALUES ($baseId, $relatedId)",
            new Dictionary<string, object> { ["$baseId"] = baseRowId, ["$relatedId"] = relatedId });
    }

    /// <summary>
    /// Extracts the numeric row ID from a record ID string such as <c>RECORDTYPENAME_42</c>.
    /// GeoPackage <c>oid</c> values correspond to the tuple ID within the feature table, so
    /// this is the value to use as <c>base_id</c> in the mapping table.
    /// </summary>
    public static long GetRowIdFromRecordId(string recordId)
    {
        // Uses the last underscore, so record type names may contain underscores. Example:
        // "Water_Point_42" gives 42. A missing or non-numeric suffix throws FormatException, as
        // for "Point" or "Point_".
        var underscore = recordId.LastIndexOf('_');
        if (underscore < 0)
        {
            throw new FormatException($"Record id {recordId} does not end with a row ID");
        }

        return long.Parse(recordId.Substring(underscore + 1));
    }

    /// <summary>
    /// Creates the base related-tables metadata tables (<c>gpkg_extensions</c>, <c>gpkgext_relations</c>)
    /// if they don't already exist and registers this extension. Idempotent.
    /// </summary>
    private async Task EnsureExtensionSchema()
    {
        if (_schemaCreated)
        {
            return;
        }

        await ExecuteAsync($@"CREATE TABLE IF NOT EXISTS gpkg_extensions (
  table_name TEXT,
  column_name TEXT,
  extension_name TEXT NOT NULL,
  definition TEXT NOT NULL,
  scope TEXT NOT NULL
)");

        await ExecuteAsync($@"CREATE TABLE IF NOT EXISTS gpkgext_relations (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  base_table_name TEXT NOT NULL,
  base_primary_column TEXT NOT NULL DEFAULT 'id',
  related_table_name TEXT NOT NULL,
  related_primary_column TEXT NOT NULL DEFAULT 'id',
  relation_name TEXT NOT NULL,
  mapping_table_name TEXT NOT NULL UNIQUE
)");

        // Registers the extension against gpkgext_relations itself, once per writer instance.
        await RegisterExtension(RelationsTable);
        _schemaCreated = true;
    }

    /// <summary>
    /// Lazily creates the media + mapping tables and their metadata for a given base table.
    /// </summary>
    private async Task<(string MediaTable, string MappingTable)> EnsureMediaTablesFor(string baseTableName)
    {
        if (_mediaTables.TryGetValue(baseTableName, out var existing))
        {
            return existing;
        }

        // Strips "]" so the name cannot close the bracket quoting early in the CREATE and INSERT
        // statements.
        var sanitised = baseTableName.Replace("]", string.Empty);
        var mediaTable = $"{sanitised}{MediaTableSuffix}";
        var mappingTable = $"{sanitised}{MappingTableSuffix}";

        _logger.LogDebug($"Creating related media tables for {baseTableName}");

        await ExecuteAsync($@"CREATE TABLE IF NOT EXISTS [{mediaTable}] (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  data BLOB NOT NULL,
  content_type TEXT NOT NULL,
  filename TEXT
)");

        await ExecuteAsync($@"CREATE TABLE IF NOT EXISTS [{mappingTable}] (
  base_id INTEGER NOT NULL,
  related_id INTEGER NOT NULL
)");

        // mapping_table_name is UNIQUE. A second relation row for the same mapping table is
        // rejected, which the cache above prevents within one writer.
        await ExecuteAsync(
            $"INSERT INTO gpkgext_relations (base_table_name, base_primary_column, related_table_name, related_primary_column, relation_name, mapping_table_name) VALUES ($baseTable, 'oid', $mediaTable, 'id', 'media', $mappingTable)",
            new Dictionary<string, object>
            {
                ["$baseTable"] = baseTableName,
                ["$mediaTable"] = mediaTable,
                ["$mappingTable"] = mappingTable,
            });

        await RegisterExtension(mappingTable);
        await RegisterContents(mediaTable);
        await RegisterContents(mappingTable);

        // Cached only after every step succeeds, so a failure leads to a retry on the next write.
        var result = (mediaTable, mappingTable);
        _mediaTables[baseTableName] = result;
        return result;
    }

    private Task RegisterExtension(string tableName)
    {
        return ExecuteAsync(
            $"INSERT INTO {ExtensionsTable} (table_name, column_name, extension_name, definition, scope) VALUES ($table, NULL, $extension, $definition, 'read-write')",
            new Dictionary<string, object>
            {
                ["$table"] = tableName,
                ["$extension"] = ExtensionName,
                ["$definition"] = ExtensionDefinition,
            });
    }

    private Task RegisterContents(string tableName)
    {
        return ExecuteAsync(
            $"INSERT OR REPLACE INTO gpkg_contents (table_name, data_type, identifier, last_change) VALUES ($table, 'attributes', $table, strftime('%Y-%m-%dT%H:%M:%fZ','now'))",
            new Dictionary<string, object> { ["$table"] = tableName });
    }

    private Task<IList<JObject>> ExecuteAsync(string sql, IDictionary<string, object> parameters = null)
    {
        return _targetStorage.ExecuteQueryAsync("galsanex__entity", sql, parameters);
    }
}
