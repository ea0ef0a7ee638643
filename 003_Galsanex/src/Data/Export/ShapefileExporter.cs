using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galsanex.Data.Export;

public class ShapefileExporter : DataExporter
{
    public ShapefileExporter(DirectoryPath outputDirectory, IProjectStorage storage, ILogger logger)
    {
        OutputDirectory = outputDirectory;
        Storage = storage;
        Logger = logger;
    }

    public ILogger Logger { get; }

    public DirectoryPath OutputDirectory { get; private set; }

    public IProjectStorage Storage { get; }
    
    public async Task Export(IReportDataGenerator reportData, ProgressMessage msg)
    {
        msg.Status = StringResources.Export_ExportingShapefile;

        // Returns false if the user refuses to create the directory
        var isValid = await ValidateOutputPath(reportData);
        if (!isValid)
        {
            Logger.LogWarning($"Export to {OutputDirectory} was aborted");
            return;
        }
            
        Logger.LogInformation($"Beginning shapefile export: {OutputDirectory}");

        // Summary export failures are only logged, so the table export below still runs.
        try
        {
            var coreSummaryData = await reportData.GetPrimaryData();
            if (coreSummaryData is not null)
                await ExportSummaryData(coreSummaryData, reportData, msg);

            var summaryData = await reportData.GetSecondaryData();
            if (summaryData is not null)
            {
                foreach (var data in summaryData)
                    await ExportSummaryData(data, reportData, msg);
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning(e, "Failed to export shape file summary data");
        }
        
        var count = 0;
        Exception? error = null;

        await foreach (var tableData in reportData.FetchData())
        {
            count++;
            msg.Status = string.Format(StringResources.Export_ExportingFormat, tableData.TableType.Name);

            // Find all geospatial fields
            var geoColumns = tableData.TableHeader.Where(h => h.Trait?.DataType is DataType.GeoSpatial && h.Type != RecordColumnHeaderType.ExplodedTrait).ToList();
            if (geoColumns.Count == 0)
            {
                Logger.LogInformation("No Geospatial data found for " + tableData.TableType.Name + " so it will not be included in shape export");
                continue;
            }
            
            foreach (var geoColumn in geoColumns)
            {
                try
                {
                    // Columns whose value type has no shape geometry mapping are skipped without
                    // writing anything. The mapped type itself is not passed on, so the written
                    // geometry type comes from the features.
                    var geometryType = ToShapeGeometryType((GeoSpatialValueTypes?)geoColumn.Trait.ValueType);
                    if (geometryType is null)
                    {
                        Logger.LogDebug("Could not determine geometry type for " + geoColumn.Text);
                        continue;
                    }

                    await ExportShapeTable(tableData, reportData, geoColumn, msg);
                }
                catch (Exception e)
                {
                    // Only the first failing geo column is recorded and the remaining columns and
                    // tables keep exporting. A second failure is rethrown at once and ends the
                    // loop. The first error is rethrown after the loop.
                    if (error is not null)
                        throw;
                    
                    Logger.LogWarning("Failed to export " + tableData.TableType.Name);
                    Logger.LogError(e, "Failed to export shape table");
                    error = e;
                }
            }
        }

        if (error is not null)
            throw error;
        
        if (count == 0)
            Logger.LogWarning("No table data in " + reportData.ReportName);
    }

    private async Task<bool> ValidateOutputPath(IReportDataGenerator reportData)
    {
        // Subdirectory with the report name until it is fully moved into the export directory picker
        var reportName = reportData.ReportName;
        // The report name is appended as a subfolder unless the chosen folder name already
        // contains it, so repeat exports do not nest another level.
        if (!string.IsNullOrEmpty(reportName) && !OutputDirectory.Name.Contains(reportName))
        {
            OutputDirectory = OutputDirectory.Combine(reportName);
        }
            
        // Create directory if needed
        if (!OutputDirectory.Exists)
        {
            // A newly created folder is empty, so no confirmation is needed.
            OutputDirectory.Touch();
            return true;
        }
        
        Logger.LogDebug("Shape file export directory " + OutputDirectory.FullPath + " already exists");
        // Files in any subfolder count, so an existing folder with only empty subfolders is
        // accepted without asking.
        if (!OutputDirectory.GetFiles(null, SearchOption.AllDirectories).Any())
            return true;

        var overwrite = false;
        var notification = await BlockingUserNotification.ShowWarning(StringResources.Shapefile_OutputDirectoryNotEmpty,
                StringResources.Shapefile_ContinueExport, NotificationAction.ForAction(() => overwrite = true,
                        StringResources.Continue, true),
                    NotificationAction.NoOp(StringResources.Cancel));
        // The notification is awaited until the user picks an action. Only Continue sets
        // overwrite, so closing it any other way cancels the export.
        await notification;
        
        if (!overwrite)
            return false;
        
        return true;
    }

    /// <summary>
    /// Characters that are invalid in file names are replaced by spaces. The length is kept and the
    /// result is not checked for emptiness or for names reserved by the platform.
    /// </summary>
    private static string AsFileName(string tableTypeName)
    {
        var validFileName = new StringBuilder();
        char[] invalidChars = Path.GetInvalidFileNameChars();

        foreach (char c in tableTypeName)
        {
            if (invalidChars.Contains(c))
            {
                // Replace invalid characters with a space
                validFileName.Append(' ');
            }
            else
            {
                // Add valid characters to the valid file name string
                validFileName.Append(c);
            }
        }

        return validFileName.ToString();
    }

    private async Task ExportShapeTable(ReportTableData table, IReportDataGenerator generator, RecordDataColumnHeader geoColumn, ProgressMessage msg, string? filename = null)
    {
        // Factory used for shape geometry
        GeometryFactory geometryFactory = GeometryFactory.Default;

        // List of features to be written to shape file
        var features = new List<IFeature>();
        
        // Logging progress
        msg.Status = string.Format(StringResources.Export_ExportingCountFormat,
                table.RowData.Count, table.TableType.Name);

        // Reader for geojson
        var reader = new GeoJsonReader(geometryFactory, new JsonSerializerSettings(), 3);
        
        // Loop over report rows
        foreach (var reportRow in table.RowData)
        {
            // Collect all attributes for the row as attributes and the geometry for the row
            var attr = new AttributesTable();
            
            // Geometry for this row. null if none is present
            Geometry? rowGeometry = null;
                
            // Iterate over columns to build attributes and geometry
            foreach (var cell in reportRow.Cells)
            {
                // Doing a substring in the attributes table so we don't add too long of names
                var columnIdentifier = cell.Header.Text;
                if (cell.Header.Trait is not null)
                {
                    var s = cell.Header.ResolvedExportName;
                    if (s is not null)
                        columnIdentifier = s;
                }

                // Shapefile attribute names are cut to 10 characters. For example,
                // "SampleDepthMeters" becomes "SampleDept". Two names sharing their first 10
                // characters collide after this, and the duplicate check below skips the later
                // one.
                if (columnIdentifier.Length > 10)
                    columnIdentifier = columnIdentifier.Substring(0, 10);
                
                // Prevent duplicate attribute names (possible when trait name starts with column name)
                if (attr.Exists(columnIdentifier))
                {
                    Logger.LogWarning($"Attribute table already contained {cell.Header.Text}. Cannot add {cell.DisplayValue} from {reportRow.RowKey.Name}");
                    continue;
                }

                // Add the value of the column as an attribute, if a value exists
                if (cell.TraitData is not null)
                {
                    // Add the trait as an attribute to the shape file
                    var data = cell.TraitData;
                    // Each case that adds its value uses continue, so it skips the display-value
                    // fallback below. A case that breaks, because it has no value or is geometry,
                    // falls through to that fallback, or to nothing for a geospatial header.
                    switch (data)
                    {
                        case BoolTraitData boolTraitData:
                            // We only add the value if it exists to mimic legacy behavior
                            if(boolTraitData.ValuesCount == 0)
                                break;
                            attr.Add(columnIdentifier, boolTraitData.Value);
                            continue;
                        case DateTimeTraitData dateTraitData:
                            if(dateTraitData.ValuesCount == 0)
                                break;
                            attr.Add(columnIdentifier, dateTraitData.Value.DateTime);
                            continue;
                        case DecimalTraitData decimalTraitData:
                            if(decimalTraitData.ValuesCount == 0)
                                break;
                            attr.Add(columnIdentifier, decimalTraitData.Value);
                            continue;
                        case LinkTraitData linkTraitData:
                            if(linkTraitData.Value is null || linkTraitData.DisplayText is null)
                                break;
                            attr.Add(columnIdentifier, linkTraitData.DisplayText);
                            continue;
                        case GeoSpatialTraitData geoSpatialTraitData:
                            // Only the column being exported supplies the row geometry. Any other
                            // geospatial cell is left to the fallback below, which adds it only
                            // when it is an exploded trait.
                            if (geoColumn != cell.Header)
                                break;
                            try
                            {
                                // If the geometry column is set, write it as geometry to the shape file instead as attribute
                                rowGeometry = await ReportGeometryConverter.BuildGeometryAsync(
                                    geoSpatialTraitData, generator, geometryFactory, reader, Logger);
                            }
                            catch (Exception e)
                            {
                                Logger.LogWarning("Failed to export geometry for record " + reportRow.Result?.RecordId);
                                Logger.LogError(e, "Failed to export geometry to shape file");
                                // A failed geometry leaves rowGeometry null, so the row is dropped
                                // further down instead of failing the whole table.
                                RaiseError(string.Format(StringResources.Export_FailedGeometryFormat, reportRow.Result.Name));
                            }
                            break;
                        case NumberTraitData numberTraitData:
                            if(numberTraitData.ValuesCount == 0)
                                break;
                            attr.Add(columnIdentifier, numberTraitData.Value);
                            continue;
                        case StringTraitData stringTraitData:
                            attr.Add(columnIdentifier, stringTraitData.DisplayText ?? stringTraitData.Value);
                            continue;
                    }
                }

                if (cell.Header.Trait?.DataType != DataType.GeoSpatial
                    || cell.Header.Type == RecordColumnHeaderType.ExplodedTrait)
                {
                    // We can skip exporting geospatial traits within shape files, legacy behavior
                    // but need to add them when they are exploded traits because the geometry type is different
                    attr.Add(columnIdentifier, cell.DisplayValue ?? "");
                }
            }

            // We require a geometry in the row to add the attributes to the shape file
            if (rowGeometry == null)
            {
                Logger.LogWarning("Cannot export " + reportRow.RowKey.Name +
                                  " to shapefile because it has no geometry");
                continue;
            }
                
            // Create a new feature from the geometry and attributes
            var row = new Feature(rowGeometry, attr);
            features.Add(row);
        }

        // Nothing is written for a table without features, including the .prj file. This keeps
        // features[0] below from being indexed on an empty list.
        if (features?.Count is not > 0)
        {
            Logger.LogWarning("No features were added for table " + table.TableType?.Name + " during shapefile export.");
            return;
        }

        msg.Status = string.Format(StringResources.Export_WritingShapefileFormat, table.TableType.Name);

        // The same name is used for the .prj below, so both files of a set keep the same base
        // name.
        var filePath = OutputDirectory.CombineWithFilePath(AsFileName(filename ?? table.TableType.Name));
        if (filePath.Exists || filePath.WithExtension(".shp").Exists)
            Logger.LogWarning("Shape file " + filePath.FullPath + " will be overwritten");
        Logger.LogInformation("Writing shapefile: " + filePath);

        // Shape file writer default is .dbf .prj .shp .shx
        // Touching the folder is done to avoid DirectoryNotFoundException when new folder is specified
        OutputDirectory.Touch();
        var shpWriter = new ShapefileDataWriter(filePath, geometryFactory);
        
        // Write the shape file to disk with the header in the first feature
        shpWriter.Header = ShapefileDataWriter.GetHeader(features[0], features.Count);
        // This will overwrite existing files, existence was already checked and accepted in ValidateOutputPath()
        shpWriter.Write(features);
        
        var projectionInfo = await generator.GetCoordinateSystemInfo();
        var filePrjPath = OutputDirectory.CombineWithFilePath(AsFileName($"{filename ?? table.TableType.Name}") + ".prj");
        // The projection file is written after the shape files with the generator's coordinate
        // system text. The same text is written for every table in one export.
        File.WriteAllText(filePrjPath, projectionInfo.Wkt);
    }

    private async Task ExportSummaryData(IReportSummaryData recordData, IReportDataGenerator generator, ProgressMessage msg)
    {
        if (recordData is null)
            return;

        // We store the geo column in order to export geometry without only if it's present in the summary data
        RecordDataColumnHeader? geoColumn = null;

        var summaryData = await recordData.GetSummaryData();
        if (summaryData is not null && summaryData.Count > 0)
        {
            // Summary items that render geometry count as geospatial here even when their trait is
            // not geospatial.
            var traitData = summaryData.Where(d => d.Trait?.DataType == DataType.GeoSpatial || d is IGeospatialGeometryRenderer).ToArray();
            if (traitData.Length == 0)
            {
                Logger.LogWarning("No Geospatial data found in summary data " + (recordData.Name ?? recordData.Source?.Name));
                return;
            }
            
            // The source provides the record type and the single row, so summary data without one
            // cannot be exported.
            if(recordData.Source is null)
                return;
            
            var headers = summaryData
                .Select(d =>
                {
                    var header = new RecordDataColumnHeader(RecordColumnHeaderType.Trait, d.Trait, d.TraitName, d.TraitIcon);

                    // Save the geoColumn if this header is for a geospatial trait and we don't have a geoColumn set
                    if (d.Trait?.DataType == DataType.GeoSpatial && geoColumn is null)
                    {
                        geoColumn = header;
                    }

                    return header;
                })
                .ToArray();

            var tableData = new ReportTableData(recordData.Source.RecordType, headers);

            // The whole summary becomes a one-row table built from the source record.
            var reportRow = new ReportRowData(recordData.Source.ToViewModel(Storage), tableData.TableHeader);
            tableData.AddRow(reportRow);

            // Finalize the rows data before export
            await reportRow.CreateRowAsync(false);

            // The summary's name is used as the file name, so a summary that shares a table type's
            // name writes over that table's files, or is written over by them.
            await ExportShapeTable(tableData, generator, geoColumn, msg, recordData.Name ?? recordData.Source.Name);
        }
    }

    private ShapeGeometryType? ToShapeGeometryType(GeoSpatialValueTypes? type)
    {
        switch (type)
        {
            case GeoSpatialValueTypes.Point:
            case GeoSpatialValueTypes.LocationOnly:
                // Every supported type maps to its ZM variant. Point and GPS point share a single
                // shape type.
                return ShapeGeometryType.PointZM;
            case GeoSpatialValueTypes.Line:
                return ShapeGeometryType.LineStringZM;
            case GeoSpatialValueTypes.Polygon:
                return ShapeGeometryType.PolygonZM;
            case GeoSpatialValueTypes.Heatmap:
                return ShapeGeometryType.MultiPointZM;
        }

        Logger.LogWarning($"Unsupported geospatial value type {type}");
        // Returns null for unmapped or null types, which makes the caller skip the column.
        return default;
    }
}
