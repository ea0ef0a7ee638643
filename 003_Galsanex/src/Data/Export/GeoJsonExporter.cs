using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NetTopologySuite.Geometries;
using Galsanex.Properties;
using Galsanex.ViewModel;
namespace Galsanex.Data.Export;/// <summary>
/// Provides functionality to export the generated reports as a GeoJSON file
/// </summary>
public sealed class GeoJsonExporter : DataExporter
{
    public const string RecordTypeMemberName = "recordType";
    public const string GnssMetadataPropertyName = "gnssMetadata";
    private readonly ILogger _logger;
    private readonly int _srid;
    private readonly ISpatialReferenceServices _spatialServices;


    /// <summary>
    /// Creates a new instance of the <see cref="GeoJsonExporter"/> class.
    /// </summary>
    /// <param name="filepath">The fully qualified path where the exported file will be written.</param>
    /// <param name="logger">The <see cref="ILogger"/> to which the exporter will log its activities.</param>
    public GeoJsonExporter(string filepath, ILogger logger, int srid,
        ISpatialReferenceServices spatialServices)
    {
        Filepath = filepath ?? throw new ArgumentNullException(nameof(filepath));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _srid = srid;
        _spatialServices = spatialServices
            ?? throw new ArgumentNullException(nameof(spatialServices));
    }


    /// <summary>
    /// Gets the name of the file to be exported.
    /// </summary>
    public string Filepath { get; }


    /// <inheritdoc />
    public async Task Export(IReportDataGenerator dataGenerator, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Exporting GeoJSON to {Filepath}", Filepath);

        // Send event for initial gathering of report data.
        RaiseProgressChanged(StringResources.Export_GatheringData);
        
        // FileMode.Create truncates any existing file at this path, so a cancelled or failed
        // export leaves a partial, invalid JSON file behind rather than the previous contents.
        await using var fileStream = File.Open(Filepath, FileMode.Create, FileAccess.Write, FileShare.None);
        await using var writer = new StreamWriter(fileStream);
#if NETSTANDARD2_1
        // the Mono build (README): Newtonsoft's netstandard writer has no DisposeAsync
        using var jsonWriter = new JsonTextWriter(writer);
#else
        await using var jsonWriter = new JsonTextWriter(writer);
#endif

        jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;
        // The writer does not close the StreamWriter; each layer is disposed by its own await
        // using, innermost first.
        jsonWriter.CloseOutput = false;

        await jsonWriter.WriteStartObjectAsync(cancellationToken);
        await jsonWriter.WritePropertyNameAsync("type", cancellationToken);
        await jsonWriter.WriteValueAsync("FeatureCollection", cancellationToken);

        // Named CRS block for the export spatial reference.
        await jsonWriter.WritePropertyNameAsync("crs", cancellationToken);
        await jsonWriter.WriteStartObjectAsync(cancellationToken);
        await jsonWriter.WritePropertyNameAsync("type", cancellationToken);
        await jsonWriter.WriteValueAsync("name", cancellationToken);
        await jsonWriter.WritePropertyNameAsync("properties", cancellationToken);
        await jsonWriter.WriteStartObjectAsync(cancellationToken);
        await jsonWriter.WritePropertyNameAsync("name", cancellationToken);
        // The CRS is named from the srid given to the constructor, while reprojection uses the
        // services' TargetSrid; the two must agree or the header will mislabel the coordinates.
        await jsonWriter.WriteValueAsync($"urn:ogc:def:crs:EPSG::{_srid}", cancellationToken);
        await jsonWriter.WriteEndObjectAsync(cancellationToken);
        await jsonWriter.WriteEndObjectAsync(cancellationToken);

        await jsonWriter.WritePropertyNameAsync("features", cancellationToken);
        await jsonWriter.WriteStartArrayAsync(cancellationToken);

        // Read once so every feature is written with the same vertical datum.
        var verticalDatum = dataGenerator.ProjectVerticalDatum;

        // Project each table's rows into GeoJSON Features
        await foreach (var table in dataGenerator.FetchData().WithCancellation(cancellationToken))
        {
            // Checked again per table because the async enumeration may yield tables without
            // awaiting the token.
            cancellationToken.ThrowIfCancellationRequested();

            RaiseProgressChanged(string.Format(StringResources.Export_ExportingFormat, table.TableType.Name));

            foreach (var row in table.RowData)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Find the geospatial cell in this row
                var geoCell = row.Cells.FirstOrDefault(c => c.TraitData is GeoSpatialTraitData);
                var geoData = geoCell?.TraitData as GeoSpatialTraitData;
                // Rows with no geospatial cell, or with empty stored GeoJSON, produce no feature
                // at all, so the feature count can be lower than the row count.
                if (geoData == null || string.IsNullOrEmpty(geoData.GeoValue?.GeoJson))
                    continue;

                // The geometry string is built before the feature object is opened, so a
                // reprojection failure cannot leave a half-written feature.
                await WriteFeature(jsonWriter, row, table, geoCell!, geoData, ToExportGeoJson(geoData, verticalDatum), cancellationToken);
            }
        }

        await jsonWriter.WriteEndArrayAsync(cancellationToken);
        await jsonWriter.WriteEndObjectAsync(cancellationToken);
        await jsonWriter.FlushAsync(cancellationToken);
    }




    private static async Task WriteFeature(
        JsonTextWriter writer,
        ReportRowData row,
        ReportTableData table,
        RecordDataCellViewModel geoCell,
        GeoSpatialTraitData geoData,
        string geometryJson,
        CancellationToken cancellationToken)
    {
        await writer.WriteStartObjectAsync(cancellationToken);

        // type
        await writer.WritePropertyNameAsync("type", cancellationToken);
        await writer.WriteValueAsync("Feature", cancellationToken);

        // id
        if (!string.IsNullOrEmpty(row.RowKey?.Id))
        {
            await writer.WritePropertyNameAsync("id", cancellationToken);
            await writer.WriteValueAsync(row.RowKey.Id, cancellationToken);
        }

        // recordType — the name of the record's table
        await writer.WritePropertyNameAsync(RecordTypeMemberName, cancellationToken);
        await writer.WriteValueAsync(table.TableType.Name, cancellationToken);

        // geometry
        await writer.WritePropertyNameAsync("geometry", cancellationToken);
        // Written raw, so the string must already be a complete GeoJSON geometry object; it is not
        // validated or escaped here.
        await writer.WriteRawValueAsync(geometryJson, cancellationToken);

        // properties
        await writer.WritePropertyNameAsync("properties", cancellationToken);
        await writer.WriteStartObjectAsync(cancellationToken);

        foreach (var cell in row.Cells)
        {
            // Skip the geometry cell itself and any other geo cells
            if (cell == geoCell || cell.TraitData is GeoSpatialTraitData || cell.TraitData is null || cell.RawValue is null)
                continue;

            var key = GetPropertyKey(cell);

            // Two cells that map to the same key would both be written, giving a duplicate member
            // name in properties.
            if (string.IsNullOrEmpty(key))
                continue;

            await writer.WritePropertyNameAsync(key, cancellationToken);
            await WriteTypedValue(writer, cell, cancellationToken);
        }

        // add an object for the gnss metadata
        if (geoData.HasGnssMetaData())
        {
            await writer.WritePropertyNameAsync(GnssMetadataPropertyName, cancellationToken);
            // Also written raw; the returned text must be valid JSON.
            await writer.WriteRawValueAsync(geoData.GetCleanGnssMetaDataJson(), cancellationToken);
        }

        await writer.WriteEndObjectAsync(cancellationToken); // end properties
        await writer.WriteEndObjectAsync(cancellationToken); // end feature
    }


    private static string GetPropertyKey(RecordDataCellViewModel cell)
    {
        // The trait's export name wins over the column header text; a header without a trait falls
        // back to its text.
        return cell.Header.Trait?.MetaData?.ExportName ?? cell.Header.Text;
    }


    private static async Task WriteTypedValue(JsonTextWriter writer, RecordDataCellViewModel cell,
                                               CancellationToken cancellationToken)
    {
        switch (cell.TraitData)
        {
            case null:
                await writer.WriteNullAsync(cancellationToken);
                break;
            case StringTraitData str:
                // Display text is preferred so choice lists export their shown label rather than
                // the stored code.
                await writer.WriteValueAsync(str.DisplayText ?? str.Value, cancellationToken);
                break;
            case NumberTraitData num:
                await writer.WriteValueAsync(num.Value, cancellationToken);
                break;
            case DecimalTraitData dec:
                await writer.WriteValueAsync(dec.Value, cancellationToken);
                break;
            case BoolTraitData b:
                await writer.WriteValueAsync(b.Value, cancellationToken);
                break;
            case DateTimeTraitData dt:
                await writer.WriteValueAsync(dt.Value, cancellationToken);
                break;
            case AttachmentTraitData att:
                await writer.WriteValueAsync(att.DisplayText, cancellationToken);
                break;
            case LinkTraitData link:
                await writer.WriteValueAsync(link.DisplayText, cancellationToken);
                break;
            default:
                // For any unknown type, try writing the raw value directly
                // JsonWriter.WriteValue accepts many primitive types
                try
                {
                    // Newtonsoft throws JsonWriterException for types it cannot write as a
                    // primitive, in which case the display text is used instead.
                    await writer.WriteValueAsync(cell.RawValue, cancellationToken);
                }
                catch (JsonWriterException)
                {
                    await writer.WriteValueAsync(cell.TraitData.DisplayText ?? string.Empty, cancellationToken);
                }
                break;
        }
    }

    /// <summary>
    /// Produces the GeoJSON string to write into the export's <c>geometry</c> member, including
    /// the <paramref name="verticalDatum"/> information. When the source and target spatial
    /// references differ, the coordinates are reprojected into the target spatial reference.
    /// </summary>
    private string ToExportGeoJson(GeoSpatialTraitData geoData, VerticalDatum verticalDatum)
    {
        string geoJson = geoData.GeoValue.ToGeoJsonWithVerticalDatum(verticalDatum);

        // Identical source and target srids need no reprojection; blank output is returned as is.
        if (string.IsNullOrWhiteSpace(geoJson) || _spatialServices.SourceSrid == _spatialServices.TargetSrid)
        {
            return geoJson;
        }

        try
        {
            Geometry geom = GeoJson.FromGeoJson(geoJson);

            if (geom is null)
            {
                // Unparseable text cannot be reprojected, so the export fails rather than writing it.
                throw new InvalidOperationException("Stored geometry could not be parsed for reprojection.");
            }

            geom.Apply(new CoordinateSequenceTransformer(c =>
            {
                // Transform takes x (longitude) before y (latitude); height is kept untouched,
                // since the vertical datum was already applied above.
                var result = _spatialServices.Transform(c.X, c.Y);
                return (result.newX, result.newY, c.Z);
            }));

            return GeoJson.ToGeoJson(geom);
        }
        catch (Exception ex)
        {
            // Any reprojection error is logged and the export fails, so a file never mixes
            // reprojected and source coordinates under one CRS name.
            _logger.LogError(ex, "Failed to reproject geometry for GeoJSON export");

            throw;
        }
    }
}
