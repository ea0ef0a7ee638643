/*
 * Writes report data into an ESRI file geodatabase folder through GDAL's OpenFileGDB driver.
 * ExportAsync checks GDAL, pushes an error handler and confirms any overwrite, then calls
 * WriteGeodatabase. WriteGeodatabase creates the data source and spatial reference, then passes
 * summary data and each fetched table to ExportTable, which gives each geospatial column its own
 * layer through ExportTableLayer. When attachments are included, each layer gets a GlobalID field
 * and its attachments go to a companion table. The instance fields _includeAttachments and
 * _attachmentRelationships are reset per export, and the relationships are created only after
 * WriteGeodatabase has disposed its data source.
 */
using System.IO;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Gis;
using GARRINIX.CoordinateSystems;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using Galsanex.Data.Export;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Wpf.Services.VectorTileCreation;
using Galsanex.ViewModel;
using Geometry = OSGeo.OGR.Geometry;

namespace Galsanex.Wpf.Services.GDAL;

/// <summary>
/// Exports project data to an ESRI file geodatabase (OpenFileGDB driver).
/// </summary>
public class FileGeodatabaseExporter : DataExporter, IFileGeodatabaseExportService
{
    private const string DriverName = "OpenFileGDB";
    private const string GdbExtension = ".gdb";
    /// <summary>
    /// Upper bound for layer and field names. SanitizeIdentifier truncates to it, and any "_N"
    /// duplicate suffix is counted within the limit.
    /// </summary>
    private const int MaxIdentifierLength = 64;
    /// <summary>
    /// Name of the field added to each layer when attachments are included. Its value is what
    /// REL_GLOBALID in the attachment table points at, and it is the left field of each
    /// relationship.
    /// </summary>
    private const string GlobalIdFieldName = "GlobalID";
    /// <summary>
    /// Appended to the sanitized parent layer name to name its attachment table, so a layer named
    /// Trees gets Trees__ATTACH.
    /// </summary>
    private const string AttachTableSuffix = "__ATTACH";
    /// <summary>
    /// Appended to the parent layer name to name the relationship, for example Trees__ATTACHREL.
    /// </summary>
    private const string AttachRelationshipSuffix = "__ATTACHREL";
    /// <summary>
    /// Field in the attachment table that holds the parent feature's GlobalID value.
    /// </summary>
    private const string RelGlobalIdFieldName = "REL_GLOBALID";
    private const int ContentTypeFieldWidth = 150;
    private const int AttachmentNameFieldWidth = 250;
    // GDAL's open flags for an update connection and for a vector (as opposed to raster) connection.
    private const uint OpenFlagUpdate = 0x01;
    private const uint OpenFlagVector = 0x04;

    // Keep a reference to the GDAL error handler delegate so it's not garbage collected
    private static Gdal.GDALErrorHandlerDelegate? _errorHandlerDelegate;
    private readonly GeometryFactory _geometryFactory = NetTopologySuite.Geometries.GeometryFactory.Default;
    private readonly GeoJsonReader _geoJsonReader = new (NetTopologySuite.Geometries.GeometryFactory.Default, new Newtonsoft.Json.JsonSerializerSettings(), 3);
    private readonly ILogger _logger;
    private readonly IAttachmentManager _attachmentManager;
    /// <summary>
    /// Writes little-endian WKB without an SRID but with Z. BuildOgrGeometry feeds this WKB to OGR
    /// and afterwards replaces NaN Z values with 0.
    /// </summary>
    private readonly WKBWriter _wkbWriter = new (ByteOrder.LittleEndian, false, true);
    /// <summary>
    /// Filled by WriteAttachmentTable while layers are written, and read by
    /// CreateAttachmentRelationships once the data source is closed.
    /// </summary>
    private readonly List<(string ParentLayerName, string AttachmentLayerName)> _attachmentRelationships = [];
    /// <summary>
    /// Copy of reportData.IncludeExtras for the current export. It decides whether layers get the
    /// GlobalID field and its creation option.
    /// </summary>
    private bool _includeAttachments;

    public FileGeodatabaseExporter(
        ILogger logger,
        IAttachmentManager attachmentManager)
    {
        // Both dependencies are required, and a null one fails here rather than partway through an
        // export.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _attachmentManager = attachmentManager ?? throw new ArgumentNullException(nameof(attachmentManager));
    }

    /// <summary>
    /// Returns the path of the created .gdb folder, or null when the user declines to overwrite an
    /// existing one. It throws if GDAL is unusable, if writing fails, or if GDAL reported any error
    /// at failure level or above.
    /// </summary>
    public async Task<string?> ExportAsync(
        DirectoryPath outputDirectory,
        IReportDataGenerator reportData,
        IProjectStorage storage,
        ProgressMessage progress,
        CancellationToken cancellationToken)
    {
        if (!MyGdalConfiguration.Usable)
        {
            _logger.LogError("GDAL is not usable. Cannot export a file geodatabase");
            throw new InvalidOperationException("GDAL is not available");
        }

        AnalyticsWrapper.TrackEvent("Exporting File Geodatabase");

        // The handler from any previous export is popped before a new one is pushed, so handlers
        // do not pile up. The finally block pops this one again.
        MyGdalConfiguration.ConfigureOgr();
        Gdal.UseExceptions();
        CleanUpErrorHandlerDelegate();
        var gdalErrorHandler = new GDalErrorHandler();
        _errorHandlerDelegate = gdalErrorHandler.HandleError;
        Gdal.PushErrorHandler(_errorHandlerDelegate);

        // This state belongs to one export and is reset here because the instance may run several
        // exports.
        _includeAttachments = reportData.IncludeExtras;
        _attachmentRelationships.Clear();

        // A null report name gives Export.gdb. Invalid file characters are removed and the result
        // is trimmed.
        var legalFilename = DataHelpers.RemoveInvalidFileChars(reportData.ReportName ?? "Export").Trim();
        var gdbPath = Path.Combine(outputDirectory.FullPath, $"{legalFilename}{GdbExtension}");

        try
        {
            // A false result means an existing folder was found and the user chose Cancel.
            if (!await PrepareOutputPath(gdbPath))
            {
                _logger.LogWarning($"Export to {gdbPath} was aborted");
                return null;
            }

            _logger.LogInformation($"Beginning file geodatabase export: {gdbPath}");

            try
            {
                await WriteGeodatabase(gdbPath, reportData, storage, progress, cancellationToken);
                // This has to follow WriteGeodatabase, which disposes its data source on return,
                // because relationships are added through a fresh update connection.
                CreateAttachmentRelationships(gdbPath);
            }
            catch (Exception)
            {
                // Any failure, cancellation included, removes the half-written folder before the
                // exception is rethrown.
                TryDeletePartialOutput(gdbPath);
                throw;
            }

            // GDAL can report errors through the handler without throwing. Failure-level and fatal
            // entries still count as a failed export, and the output is deleted.
            var errors = gdalErrorHandler.Errors.Where(e => (int)e.Level >= (int)CPLErr.CE_Failure).ToList();

            if (errors.Count > 0)
            {
                TryDeletePartialOutput(gdbPath);
                throw new InvalidOperationException(
                    $"Failed to export file geodatabase: {string.Join(Environment.NewLine, errors.Select(e => e.Message))}");
            }

            // Past the check above, every collected entry is below failure level, so each one is
            // only logged.
            foreach (var error in gdalErrorHandler.Errors)
            {
                _logger.LogWarning("GDAL warning during file geodatabase export: {0}", error.Message);
            }

            return gdbPath;
        }
        finally
        {
            CleanUpErrorHandlerDelegate();
        }
    }

    private async Task WriteGeodatabase(
        string gdbPath,
        IReportDataGenerator reportData,
        IProjectStorage storage,
        ProgressMessage progress,
        CancellationToken cancellationToken)
    {
        // The using declarations dispose the driver, data source and spatial reference when this
        // method returns, which writes the geodatabase before CreateAttachmentRelationships
        // reopens it.
        using var gdbDriver = Ogr.GetDriverByName(DriverName) ??
                              throw new InvalidOperationException("OpenFileGDB driver is not available");

        using var dataSource = gdbDriver.CreateDataSource(gdbPath, null) ??
                               throw new InvalidOperationException("Unable to create the file geodatabase");

        using var srs = await CreateSpatialReference(reportData);

        // Layer names are shared by summary and table layers and compared without case. If "Trees"
        // is taken, a later "trees" becomes "trees_2".
        var usedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Summary data is exported first. A failure here, other than cancellation, is logged,
            // and the table export still runs.
            if (await reportData.GetPrimaryData() is {} primaryData)
            {
                await ExportSummaryData(dataSource, srs, primaryData, reportData, storage, usedLayerNames, progress, cancellationToken);
            }

            if (await reportData.GetSecondaryData() is { } secondaryData)
            {
                foreach (var data in secondaryData)
                {
                    await ExportSummaryData(dataSource, srs, data, reportData, storage, usedLayerNames, progress, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export file geodatabase summary data");
        }

        // Counts tables only so that an empty report can be logged.
        var tableIndex = 0;

        await foreach (var table in reportData.FetchData().WithCancellation(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            tableIndex++;
            progress.Status = $"Exporting {table.TableType.Name}";

            await ExportTable(dataSource, srs, table, reportData, usedLayerNames, null, cancellationToken);
        }

        if (tableIndex == 0)
        {
            _logger.LogWarning($"No table data in {reportData.ReportName}");
        }
    }

    private async Task ExportTable(
        DataSource dataSource,
        SpatialReference? srs,
        ReportTableData table,
        IReportDataGenerator reportData,
        ISet<string> usedLayerNames,
        string? layerName,
        CancellationToken cancellationToken)
    {
        // Columns for which IsRedundantGeospatialTrait returns true become geometry columns. All
        // other columns become attribute fields.
        var geoColumns = table.TableHeader.Where(h => h.IsRedundantGeospatialTrait(table.TableHeader)).ToList();

        // Summary data passes its own name, and fetched tables fall back to the table type's name.
        layerName ??= table.TableType.Name;

        if (geoColumns.Count == 0)
        {
            // A table with no geospatial column becomes a nonspatial table
            await ExportTableLayer(dataSource, null, table, reportData, usedLayerNames, layerName, null, _includeAttachments, cancellationToken);
        }
        else
        {
            // A file geodatabase allows only one geometry type per feature class, so each geospatial column gets its own layer
            for (var i = 0; i < geoColumns.Count; i++)
            {
                var geoColumn = geoColumns[i];
                // With two geometry columns "Location" and "Boundary", a table "Sites" gives
                // layers "Sites Location" and "Sites Boundary", which SanitizeIdentifier later
                // turns into Sites_Location and Sites_Boundary.
                var columnLayerName = geoColumns.Count == 1 ? layerName : $"{layerName} {GetColumnName(geoColumn)}";
                // Only the first feature class carries the attachments
                var attachFeatureClass = _includeAttachments && i == 0;
                await ExportTableLayer(dataSource, srs, table, reportData, usedLayerNames, columnLayerName, geoColumn, attachFeatureClass, cancellationToken);
            }
        }
    }

    private async Task ExportTableLayer(
        DataSource dataSource,
        SpatialReference? srs,
        ReportTableData table,
        IReportDataGenerator reportData,
        ISet<string> usedLayerNames,
        string layerName,
        RecordDataColumnHeader? geoColumn,
        bool includeAttachments,
        CancellationToken cancellationToken)
    {
        // Nonspatial tables use wkbNone, and such layers are created without a spatial reference.
        var geometryType = geoColumn != null ? ToOgrGeometryType((GeoSpatialValueTypes?)geoColumn.Trait.ValueType) : wkbGeometryType.wkbNone;
        var sanitizedLayerName = SanitizeIdentifier(layerName, usedLayerNames);
        // When attachments are included, this option creates the GlobalID field with the
        // geodatabase's GlobalID type.
        var options = _includeAttachments ? new[] { "COLUMN_TYPES=GlobalID=esriFieldTypeGlobalID" } : null;
        var layer = dataSource.CreateLayer(sanitizedLayerName, geometryType == wkbGeometryType.wkbNone ? null : srs, geometryType, options) ??
                    throw new InvalidOperationException($"Failed to create layer {layerName}");

        // fieldMap maps each written column header to the field name the driver actually stored
        // and its OGR type. nameFieldName is non-null only when a Name field was added.
        var fieldMap = CreateFields(layer, table.TableHeader, out var nameFieldName);

        // Attachments are collected per written feature and written only after every row, because
        // WriteAttachmentTable reads each parent's GlobalID back from the stored feature by FID.
        var attachmentRows = new List<(long Fid, AttachmentTraitData[] Attachments)>();

        foreach (var row in table.RowData)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Rows are loaded on demand, just before they are written.
            if (!row.IsRowLoaded)
            {
                await row.CreateRowAsync(true);
            }

            // A negative FID means the feature was not stored, so its attachments are skipped.
            var fid = await WriteFeature(layer, row, geoColumn, fieldMap, nameFieldName, reportData);

            if (includeAttachments && fid >= 0)
            {
                var attachments = await GetAttachmentTraits(row);

                if (attachments.Length > 0)
                {
                    attachmentRows.Add((fid, attachments));
                }
            }
        }

        if (attachmentRows.Count > 0)
        {
            // The attachment table is created only if at least one feature has attachment values.
            await WriteAttachmentTable(dataSource, layer, sanitizedLayerName, attachmentRows, usedLayerNames, cancellationToken);
        }
    }

    /// <summary>
    /// Combines the attachment traits fetched for the row with attachment traits found in its
    /// cells. Traits with no values are dropped. A trait whose Id was already seen is also dropped,
    /// so a fetched trait and a cell trait with the same Id give one entry, while traits with a
    /// null Id are always kept.
    /// </summary>
    private static async Task<AttachmentTraitData[]> GetAttachmentTraits(ReportRowData row)
    {
        var attachmentTraits = new List<AttachmentTraitData>();

        if (await row.FetchAttachmentTraits() is { } tableAttachmentTraits)
        {
            attachmentTraits.AddRange(tableAttachmentTraits);
        }

        attachmentTraits.AddRange(row.Cells
            .Where(c => c.TraitData is AttachmentTraitData)
            .Select(c => (AttachmentTraitData)c.TraitData));

        var seenIds = new HashSet<string>();

        return attachmentTraits
            .Where(t => t.ValuesCount > 0)
            .Where(t => t.Id == null || seenIds.Add(t.Id))
            .ToArray();
    }

    private async Task WriteAttachmentTable(
        DataSource dataSource,
        Layer parentLayer,
        string parentLayerName,
        List<(long Fid, AttachmentTraitData[] Attachments)> attachmentRows,
        ISet<string> usedLayerNames,
        CancellationToken cancellationToken)
    {
        // The attachment table name is added to the used set without sanitizing, because it comes
        // from an already-sanitized layer name.
        var attachLayerName = $"{parentLayerName}{AttachTableSuffix}";
        usedLayerNames.Add(attachLayerName);

        // ATTACHMENTID becomes the FID column, GLOBALID gets the GlobalID type, and REL_GLOBALID
        // gets the GUID type, so the table can serve as the related side of the relationship.
        var attachOptions = new[] { "FID=ATTACHMENTID", "COLUMN_TYPES=GLOBALID=esriFieldTypeGlobalID,REL_GLOBALID=esriFieldTypeGUID" };
        var attachLayer = dataSource.CreateLayer(attachLayerName, null, wkbGeometryType.wkbNone, attachOptions) ??
                          throw new InvalidOperationException($"Failed to create attachment table {attachLayerName}");

        CreateAttachmentTableFields(attachLayer);

        var parentDefn = parentLayer.GetLayerDefn();
        var globalIdFieldIndex = parentDefn.GetFieldIndex(GlobalIdFieldName);

        // Without a GlobalID field, the attachment table stays empty and no relationship is
        // recorded for this layer.
        if (globalIdFieldIndex < 0)
        {
            _logger.LogError($"Layer {parentLayerName} has no {GlobalIdFieldName} field. Cannot export its attachments");
            return;
        }

        // Counts individual attachment values for the progress message. Two rows whose traits hold
        // 2 and 3 values give a total of 5.
        var totalAttachments = attachmentRows.Sum(r => r.Attachments.Sum(t => t.ValuesCount));
        var currentAttachment = 0;

        foreach (var (fid, attachments) in attachmentRows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // WriteFeature never sets GlobalID, so the value is read back from the stored parent
            // feature.
            using var parentFeature = parentLayer.GetFeature(fid);
            var parentGlobalId = parentFeature?.GetFieldAsString(globalIdFieldIndex);

            if (string.IsNullOrEmpty(parentGlobalId))
            {
                _logger.LogWarning($"Feature {fid} in {parentLayerName} has no {GlobalIdFieldName} value. Skipping its attachments");
                continue;
            }

            foreach (var trait in attachments)
            {
                for (var index = 0; index < trait.ValuesCount; index++)
                {
                    // The counter also advances for attachments that later fail to download, so it
                    // always reaches the total.
                    currentAttachment++;
                    RaiseProgressChanged($"Downloading attachment {currentAttachment} of {totalAttachments}");
                    cancellationToken.ThrowIfCancellationRequested();

                    await WriteAttachmentFeature(attachLayer, trait, index, parentGlobalId, cancellationToken);
                }
            }
        }

        // The relationship is recorded even when some attachments could not be written.
        _attachmentRelationships.Add((parentLayerName, attachLayerName));
    }

    private void CreateAttachmentTableFields(Layer attachLayer)
    {
        CreateField("GLOBALID", FieldType.OFTString);
        CreateField(RelGlobalIdFieldName, FieldType.OFTString);
        CreateField("CONTENT_TYPE", FieldType.OFTString, ContentTypeFieldWidth);
        CreateField("ATT_NAME", FieldType.OFTString, AttachmentNameFieldWidth);
        CreateField("DATA_SIZE", FieldType.OFTInteger);
        CreateField("DATA", FieldType.OFTBinary);

        // A width of 0 keeps the driver's default width. A failed field throws, which ends the
        // export unless it happens during summary data, where WriteGeodatabase logs it.
        void CreateField(string name, FieldType type, int width = 0)
        {
            using var fieldDefn = new FieldDefn(name, type);

            if (width > 0)
            {
                fieldDefn.SetWidth(width);
            }

            // The 1 is OGR's approx-ok flag, which lets the driver adjust the definition instead
            // of rejecting it.
            if (attachLayer.CreateField(fieldDefn, 1) != Ogr.OGRERR_NONE)
            {
                throw new InvalidOperationException($"Failed to create attachment table field {name}");
            }
        }
    }

    private async Task WriteAttachmentFeature(
        Layer attachLayer,
        AttachmentTraitData trait,
        int index,
        string parentGlobalId,
        CancellationToken cancellationToken)
    {
        // The stored name may be null. It is replaced from the downloaded attachment further down.
        var attachmentName = trait.Values[index].Name;
        Attachment? attachment = null;

        try
        {
            // A fetch failure other than cancellation is logged and then handled like missing data
            // below.
            attachment = await _attachmentManager.Get(trait, index, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to fetch attachment {attachmentName} ({trait.Values[index].Id})");
        }

        // A missing attachment is reported and skipped, and the rest of the export carries on.
        if (attachment?.Data == null)
        {
            _logger.LogWarning($"Failed to download attachment {attachmentName}. It will not be included in the export");
            RaiseError($"Failed to download {attachmentName ?? "attachment"}");
            return;
        }

        attachmentName ??= attachment.DisplayName ?? "attachment";
        
        using var feature = new Feature(attachLayer.GetLayerDefn());

        feature.SetField(RelGlobalIdFieldName, parentGlobalId);
        feature.SetField("ATT_NAME", attachmentName);
        // When the attachment has no MIME type, one is derived from the extension of the
        // attachment name.
        feature.SetField("CONTENT_TYPE", attachment.MimeType ?? Path.GetExtension(attachmentName).ToMimeType());
        feature.SetField("DATA_SIZE", attachment.Data.Length);
        // The bytes are passed to OGR as a hexadecimal string, and DATA_SIZE records the byte
        // count.
        feature.SetFieldBinaryFromHexString("DATA", Convert.ToHexString(attachment.Data));

        // A failed write is only logged, so the export still succeeds without this attachment.
        if (attachLayer.CreateFeature(feature) != Ogr.OGRERR_NONE)
        {
            _logger.LogWarning($"Failed to write attachment {attachmentName} to the file geodatabase");
        }
    }

    private void CreateAttachmentRelationships(string gdbPath)
    {
        // No attachment tables were written, so there is nothing to reopen.
        if (_attachmentRelationships.Count == 0)
        {
            return;
        }

        // Relationships are added through the dataset rather than the driver, so the
        // geodatabase is reopened with an update connection after its layers are written
        using var dataset = Gdal.OpenEx(gdbPath, OpenFlagUpdate | OpenFlagVector, null, null, null) ??
                            throw new InvalidOperationException("Failed to reopen the file geodatabase to create attachment relationships");

        foreach (var (parentLayerName, attachLayerName) in _attachmentRelationships)
        {
            _logger.LogDebug($"Creating attachment relationship for {parentLayerName}");

            // Each relationship is one-to-many and composite. It joins GlobalID in the parent
            // layer to REL_GLOBALID in the attachment table, and its related table type is
            // "media".
            using var relationship = new Relationship($"{parentLayerName}{AttachRelationshipSuffix}",
                parentLayerName,
                attachLayerName,
                RelationshipCardinality.GRC_ONE_TO_MANY);

            relationship.SetType(OSGeo.GDAL.RelationshipType.GRT_COMPOSITE);
            relationship.SetLeftTableFields([GlobalIdFieldName]);
            relationship.SetRightTableFields([RelGlobalIdFieldName]);
            relationship.SetRelatedTableType("media");
            relationship.SetForwardPathLabel("attachment");
            relationship.SetBackwardPathLabel("object");

            // A failed relationship throws, and ExportAsync then deletes the whole output.
            if (!dataset.AddRelationship(relationship))
            {
                throw new InvalidOperationException($"Failed to create the attachment relationship for {parentLayerName}");
            }
        }
    }

    /// <summary>
    /// Builds the layer's fields from the column headers. When attachments are included it adds
    /// GlobalID first, and when the headers have no record-name column it adds a Name field.
    /// Geometry columns get no field.
    /// </summary>
    private Dictionary<RecordDataColumnHeader, (string fieldName, FieldType fieldType)> CreateFields(
        Layer layer,
        IReadOnlyCollection<RecordDataColumnHeader> headers,
        out string? nameFieldName)
    {
        var fieldMap = new Dictionary<RecordDataColumnHeader, (string fieldName, FieldType fieldType)>();
        var usedFieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Reserving the name first means no column can be sanitized to GlobalID.
        if (_includeAttachments)
        {
            // Required by the attachment spec: each source feature needs exactly one GlobalID field
            usedFieldNames.Add(GlobalIdFieldName);
            using var globalIdFieldDefn = new FieldDefn(GlobalIdFieldName, FieldType.OFTString);
            if (layer.CreateField(globalIdFieldDefn, 1) != Ogr.OGRERR_NONE)
            {
                _logger.LogWarning("Failed to create the GlobalID field");
            }
        }

        nameFieldName = null;

        // The Name field is filled from each row's RowKey.Name in WriteFeature.
        if (headers.All(h => h.Type != RecordColumnHeaderType.RecordName))
        {
            using var recordFieldDefn = new FieldDefn(SanitizeIdentifier("Name", usedFieldNames), FieldType.OFTString);
            nameFieldName = CreateFieldAndGetActualName(layer, recordFieldDefn);

            if (nameFieldName == null)
            {
                _logger.LogWarning("Failed to create the record name field");
            }
        }

        foreach (var header in headers)
        {
            // Non-exploded geospatial columns are written as geometry. Exploded ones become
            // ordinary fields.
            if (IsNonExplodedGeospatialTrait(header))
            {
                continue;
            }

            // Columns "Height m" and "Height-m" both sanitize to Height_m, so the second becomes
            // Height_m_2.
            var fieldName = SanitizeIdentifier(GetColumnName(header), usedFieldNames);
            var (fieldType, fieldSubType) = GetFieldType(header);

            using var fieldDefn = new FieldDefn(fieldName, fieldType);
            if (fieldSubType != FieldSubType.OFSTNone)
            {
                fieldDefn.SetSubType(fieldSubType);
            }

            // The driver may rename a field, so the map keeps the stored name.
            var actualName = CreateFieldAndGetActualName(layer, fieldDefn);

            // A header whose field could not be created is left out of the map, and its cells are
            // not written.
            if (actualName == null)
            {
                _logger.LogWarning($"Failed to create field {fieldName}");
                continue;
            }

            fieldMap[header] = (actualName, fieldType);
        }

        return fieldMap;
    }

    /// <summary>
    /// Creates a field and returns the name it was actually stored under. OpenFileGDB still
    /// enforces a limited number of reserved keywords, so the driver may rename a field.
    /// </summary>
    private static string? CreateFieldAndGetActualName(Layer layer, FieldDefn fieldDefn)
    {
        // The 1 is OGR's approx-ok flag. Any other result than OGRERR_NONE is reported as null.
        if (layer.CreateField(fieldDefn, 1) != Ogr.OGRERR_NONE)
        {
            return null;
        }

        // The new field is taken to be the last one in the layer definition.
        var layerDefn = layer.GetLayerDefn();
        return layerDefn.GetFieldDefn(layerDefn.GetFieldCount() - 1).GetName();
    }

    /// <summary>
    /// Writes one row as a feature and returns the FID that CreateFeature assigned, or -1 when the
    /// feature was not stored.
    /// </summary>
    private async Task<long> WriteFeature(
        Layer layer,
        ReportRowData row,
        RecordDataColumnHeader? geoColumn,
        Dictionary<RecordDataColumnHeader, (string fieldName, FieldType fieldType)> fieldMap,
        string? nameFieldName,
        IReportDataGenerator reportData)
    {
        using var feature = new Feature(layer.GetLayerDefn());

        if (nameFieldName != null && row.RowKey?.Name != null)
        {
            feature.SetField(nameFieldName, row.RowKey.Name);
        }

        Geometry? geometry = null;

        try
        {
            foreach (var cell in row.Cells)
            {
                // Only the cell of this layer's geometry column supplies geometry, and the ??=
                // keeps the first geometry built. A conversion failure is reported, and the
                // feature is still written without geometry.
                if (cell.Header == geoColumn && cell.TraitData is GeoSpatialTraitData gs)
                {
                    try
                    {
                        geometry ??= await BuildOgrGeometry(gs, reportData);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Failed to export geometry for record {row.Result?.RecordId}");
                        _logger.LogError(ex, "Failed to export geometry to the file geodatabase");
                        RaiseError($"Failed to export geometry for {row.Result!.Name}");
                    }

                    // The geometry cell is never also written as an attribute field.
                    continue;
                }

                // Cells whose header has no field, such as geometry columns of other layers, are
                // ignored.
                if (fieldMap.TryGetValue(cell.Header, out var field))
                {
                    SetFieldValue(feature, field.fieldName, field.fieldType, cell);
                }
            }

            if (geometry == null && geoColumn != null)
            {
                _logger.LogWarning($"Cannot export geometry for {row.RowKey?.Name} because it has none");
            }

            if (geometry != null)
            {
                feature.SetGeometry(geometry);
            }

            if (layer.CreateFeature(feature) != Ogr.OGRERR_NONE)
            {
                _logger.LogWarning($"Failed to write {row.RowKey?.Name} to the file geodatabase");
                return -1;
            }

            return feature.GetFID();
        }
        finally
        {
            // The OGR geometry is disposed whether or not the feature was written.
            geometry?.Dispose();
        }
    }

    /// <summary>
    /// Typed trait data is tried first. Traits with no values fall through, and so do links without
    /// a value or display text, and so does any other trait type; these go to
    /// SetFallbackFieldValue, which works from the cell's raw value.
    /// </summary>
    private void SetFieldValue(Feature feature, string fieldName, FieldType fieldType, RecordDataCellViewModel cell)
    {
        switch (cell.TraitData)
        {
            case BoolTraitData { ValuesCount: > 0 } boolData:
                // Boolean fields store 1 or 0.
                feature.SetField(fieldName, boolData.Value ? 1 : 0);
                return;
            case DateTimeTraitData { ValuesCount: > 0 } dateData:
                SetDateTimeField(feature, fieldName, dateData.Value.DateTime);
                return;
            case DecimalTraitData { ValuesCount: > 0 } decimalData:
                feature.SetField(fieldName, decimalData.Value);
                return;
            // A link is written as its display text, and only when the link has a value.
            case LinkTraitData { Value: not null, DisplayText: { } linkText }:
                feature.SetField(fieldName, linkText);
                return;
            case NumberTraitData { ValuesCount: > 0 } numberData:
                // Integer64 values go through the field index because they are set with
                // SetFieldInteger64.
                feature.SetFieldInteger64(feature.GetFieldIndex(fieldName), numberData.Value);
                return;
            case StringTraitData stringData:
                // A string trait writes its display text, else its value, else an empty string.
                feature.SetField(fieldName, stringData.DisplayText ?? stringData.Value ?? string.Empty);
                return;
        }

        SetFallbackFieldValue(feature, fieldName, fieldType, cell);
    }

    private void SetFallbackFieldValue(Feature feature, string fieldName, FieldType fieldType, RecordDataCellViewModel cell)
    {
        // A raw value is written only when its type suits the field type. A long in a Real field
        // is cast to double, and any other mismatch falls through to the string handling below.
        switch (cell.RawValue)
        {
            case double d:
                if (fieldType == FieldType.OFTReal)
                {
                    feature.SetField(fieldName, d);
                    return;
                }

                break;
            case long l:
                switch (fieldType)
                {
                    case FieldType.OFTInteger64:
                        feature.SetFieldInteger64(feature.GetFieldIndex(fieldName), l);
                        return;
                    case FieldType.OFTReal:
                        feature.SetField(fieldName, (double)l);
                        return;
                }

                break;
            case bool b:
                if (fieldType == FieldType.OFTInteger)
                {
                    feature.SetField(fieldName, b ? 1 : 0);
                    return;
                }

                break;
            case DateTimeOffset dto:
                if (fieldType == FieldType.OFTDateTime)
                {
                    SetDateTimeField(feature, fieldName, dto.DateTime);
                    return;
                }

                break;
            case DateTime dt:
                if (fieldType == FieldType.OFTDateTime)
                {
                    SetDateTimeField(feature, fieldName, dt);
                    return;
                }

                break;
        }

        // String fields take the display text, else a string raw value, else an empty string.
        if (fieldType == FieldType.OFTString)
        {
            feature.SetField(fieldName, cell.DisplayValue ?? cell.RawValue as string ?? string.Empty);
            return;
        }

        // Otherwise the field stays null. This is logged only when there was a visible value that
        // could not be converted.
        if (!string.IsNullOrEmpty(cell.DisplayValue))
        {
            _logger.LogDebug($"Leaving {fieldName} null. Cannot convert {cell.DisplayValue} to {fieldType}");
        }
    }

    private static void SetDateTimeField(Feature feature, string fieldName, DateTime value)
    {
        // SetField(name, year, month, day, hour, minute, second, tzFlag). The milliseconds go in
        // as fractional seconds, and the 0 flag leaves the time zone unknown.
        feature.SetField(fieldName, value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second + (value.Millisecond / 1000f), 0);
    }

    /// <summary>
    /// Converts a geospatial trait to an NTS geometry through ReportGeometryConverter, then to an
    /// OGR geometry through WKB. It returns null when no geometry could be built.
    /// </summary>
    private async Task<Geometry?> BuildOgrGeometry(GeoSpatialTraitData geoSpatialTraitData, IReportDataGenerator reportData)
    {
        var geometry = await ReportGeometryConverter.BuildGeometryAsync(
            geoSpatialTraitData,
            reportData,
            _geometryFactory,
            _geoJsonReader,
            _logger);

        if (geometry == null)
        {
            return null;
        }

        // Z values that come through the WKB as NaN are set to 0
        var wkb = _wkbWriter.Write(geometry);
        var ogrGeometry = Geometry.CreateFromWkb(wkb);
        ConvertNanZToZero(ogrGeometry);
        return ogrGeometry;
    }

    /// <summary>
    /// Recurses into sub-geometries such as polygon rings and collection members, then fixes this
    /// geometry's own points. Collections have no points of their own, so only their members
    /// change.
    /// </summary>
    private static void ConvertNanZToZero(Geometry geometry)
    {
        for (var i = 0; i < geometry.GetGeometryCount(); i++)
        {
            ConvertNanZToZero(geometry.GetGeometryRef(i));
        }

        // One buffer is reused for every point. A point (x, y, NaN) is rewritten as (x, y, 0).
        var point = new double[3];

        for (var i = 0; i < geometry.GetPointCount(); i++)
        {
            geometry.GetPoint(i, point);

            if (double.IsNaN(point[2]))
            {
                geometry.SetPoint(i, point[0], point[1], 0);
            }
        }
    }

    /// <summary>
    /// Turns summary data into a one-row table with one trait column per summary entry, then
    /// exports it through ExportTable under the summary's name, falling back to the source's name.
    /// </summary>
    private async Task ExportSummaryData(
        DataSource dataSource,
        SpatialReference? srs,
        IReportSummaryData summaryData,
        IReportDataGenerator reportData,
        IProjectStorage storage,
        ISet<string> usedLayerNames,
        ProgressMessage progress,
        CancellationToken cancellationToken)
    {
        // Summary data without a source, or with no entries, produces no layer.
        if (summaryData?.Source == null)
        {
            return;
        }

        var data = await summaryData.GetSummaryData(false);

        if (data == null || data.Count == 0)
        {
            return;
        }

        var dataTable = data.Select(d => new RecordDataColumnHeader(RecordColumnHeaderType.Trait,
            d.Trait,
            d.TraitName,
            d.TraitIcon)).ToArray();

        var table = new ReportTableData(summaryData.Source.RecordType, dataTable);
        // The row is built from the summary source's view model and the synthetic header, then
        // loaded below before it is exported.
        var row = new ReportRowData(summaryData.Source.ToViewModel(storage), table.TableHeader);

        table.AddRow(row);

        await row.CreateRowAsync(false);

        progress.Status = $"Exporting {summaryData.Name ?? summaryData.Source.Name}";

        await ExportTable(dataSource, srs, table, reportData, usedLayerNames, summaryData.Name ?? summaryData.Source.Name, cancellationToken);
    }

    /// <summary>
    /// Builds the spatial reference that all spatial layers share from the WKT of the report's
    /// coordinate system.
    /// </summary>
    private async Task<SpatialReference> CreateSpatialReference(IReportDataGenerator reportData)
    {
        var coordInfo = await reportData.GetCoordinateSystemInfo();

        var srs = new SpatialReference("");
        var wkt = coordInfo.Wkt;
        // ImportFromWkt takes the WKT by reference, so the text is copied into a local first.
        srs.ImportFromWkt(ref wkt);

        return srs;
    }

    /// <summary>
    /// Every mapping is 25D so Z values are kept. Heatmaps become multipoints. Null, the default
    /// value and Point become points. An unknown type is logged and treated as a point.
    /// </summary>
    private wkbGeometryType ToOgrGeometryType(GeoSpatialValueTypes? type) => type switch
    {
        null or default(GeoSpatialValueTypes) or GeoSpatialValueTypes.Point => wkbGeometryType.wkbPoint25D,
        GeoSpatialValueTypes.Line => wkbGeometryType.wkbLineString25D,
        GeoSpatialValueTypes.Polygon => wkbGeometryType.wkbPolygon25D,
        GeoSpatialValueTypes.Heatmap => wkbGeometryType.wkbMultiPoint25D,
        _ => LogConversionError(type)
    };

    /// <summary>
    /// An exploded geospatial column takes the data type of its component, read through
    /// GeoPointExplodedIndexes.GetDataType. Number maps to Integer64, Decimal to Real, Bool to
    /// Integer with a boolean subtype, DateTime to DateTime, and anything else to String.
    /// </summary>
    private (FieldType fieldType, FieldSubType fieldSubType) GetFieldType(RecordDataColumnHeader header)
    {
        var dataType = header.Trait?.DataType;

        if (header.Type == RecordColumnHeaderType.ExplodedTrait && dataType == Galsanex.Storage.Model.DataType.GeoSpatial)
        {
            if (header.ExplodedIndex is { } index)
            {
                dataType = ((GeoPointExplodedIndexes)index).GetDataType();
            }
        }

        return dataType switch
        {
            Galsanex.Storage.Model.DataType.Number => (FieldType.OFTInteger64, FieldSubType.OFSTNone),
            Galsanex.Storage.Model.DataType.Decimal => (FieldType.OFTReal, FieldSubType.OFSTNone),
            Galsanex.Storage.Model.DataType.Bool => (FieldType.OFTInteger, FieldSubType.OFSTBoolean),
            Galsanex.Storage.Model.DataType.DateTime => (FieldType.OFTDateTime, FieldSubType.OFSTNone),
            _ => (FieldType.OFTString, FieldSubType.OFSTNone)
        };
    }

    private static bool IsNonExplodedGeospatialTrait(RecordDataColumnHeader header) =>
        header.Trait?.DataType == Galsanex.Storage.Model.DataType.GeoSpatial && header.Type != RecordColumnHeaderType.ExplodedTrait;

    /// <summary>
    /// The name falls back from the export name to the header text to the key name. A null result
    /// makes SanitizeIdentifier use "column".
    /// </summary>
    private static string? GetColumnName(RecordDataColumnHeader header) =>
        header.Trait?.MetaData?.ExportName ?? header.Text ?? header.Key?.Name;

    /// <summary>
    /// Converts a name to a valid file geodatabase field/layer identifier; only letters, digits,
    /// and underscores are allowed, and the name cannot begin with a digit.
    /// </summary>
    private static string SanitizeIdentifier(string name, ISet<string> usedNames)
    {
        // A blank or null name becomes "column".
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "column";
        }

        var builder = new System.Text.StringBuilder(name.Length);

        foreach (var c in name)
        {
            builder.Append(char.IsLetterOrDigit(c) ? c : '_');
        }

        // A name that starts with a digit gets a leading underscore, so "3D Height" becomes
        // _3D_Height.
        if (char.IsDigit(builder[0]))
        {
            builder.Insert(0, '_');
        }

        if (builder.Length > MaxIdentifierLength)
        {
            builder.Length = MaxIdentifierLength;
        }

        var baseName = builder.ToString();
        var result = baseName;
        var duplicate = 2;

        // Suffixes start at _2 and count up. The base name is cut so the suffix still fits: a
        // 64-character base with "_2" keeps its first 62 characters.
        while (usedNames.Contains(result))
        {
            var suffix = $"_{duplicate}";
            result = baseName[..Math.Min(baseName.Length, MaxIdentifierLength - suffix.Length)] + suffix;
            duplicate++;
        }

        // The chosen name is added to the set, so later calls with the same set cannot repeat it.
        usedNames.Add(result);
        return result;
    }

    /// <summary>
    /// Asks before overwriting an existing folder at the output path and deletes it when the
    /// user continues.
    /// </summary>
    private async Task<bool> PrepareOutputPath(string gdbPath)
    {
        if (!Directory.Exists(gdbPath))
        {
            return true;
        }

        var overwrite = false;

        // The overwrite flag is set only by the Continue action, and the await waits until the
        // user has chosen.
        var notification = await BlockingUserNotification.ShowWarning(
            $"{Path.GetFileName(gdbPath)} already exists and will be overwritten.",
            "Continue Export?",
            NotificationAction.ForAction(() =>
            {
                overwrite = true;
            }, StringResources.Continue, true),
            NotificationAction.NoOp(StringResources.Cancel));

        await notification;

        if (!overwrite)
        {
            return false;
        }

        // The existing folder is removed recursively, so the driver creates the geodatabase from
        // nothing.
        Directory.Delete(gdbPath, true);

        return true;
    }

    /// <summary>
    /// Failures are logged rather than thrown, so the exception that triggered the cleanup is the
    /// one that reaches the caller.
    /// </summary>
    private void TryDeletePartialOutput(string gdbPath)
    {
        try
        {
            if (Directory.Exists(gdbPath))
            {
                Directory.Delete(gdbPath, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, $"Failed to clean up partial file geodatabase export {gdbPath}");
        }
    }

    /// <summary>
    /// Returns a 25D point type so that layer creation can go on after the warning.
    /// </summary>
    private wkbGeometryType LogConversionError(GeoSpatialValueTypes? type)
    {
        _logger.LogWarning($"Unsupported geospatial value type {type}");

        return wkbGeometryType.wkbPoint25D;
    }

    /// <summary>
    /// Pops only when a delegate is recorded, so each pop matches an earlier push.
    /// </summary>
    private static void CleanUpErrorHandlerDelegate()
    {
        if (_errorHandlerDelegate != null)
        {
            Gdal.PopErrorHandler();
            _errorHandlerDelegate = null;
        }
    }
}
