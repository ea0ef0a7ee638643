/*
 * Builds a KML document from the data of a report generator and writes it to a file. Export first
 * fixes the coordinate context, then adds the primary and secondary summary records and then each
 * streamed table, all into one in-memory folder. ExportRecord turns each record type into a KML
 * Document holding one shared Schema and Style, and AddFeatureData turns each row into a Placemark
 * with SchemaData and geometry from ToPlacemarkGeometry. The _coordinates field is shared state:
 * Export assigns it before any row is converted, and every coordinate conversion reads it, so
 * Export is the only valid entry point. The file is opened only after the whole tree has been
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using SharpKml.Engine;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;
using SharpKmlFeature = SharpKml.Dom.Feature;

namespace Galsanex.Data.Export;

public class KmlExporter : DataExporter
{
    private readonly IAppSettings _appSettings;
    private readonly ISpatialReferenceServices _spatialServices;
    /// <summary>
    /// Holds null until Export assigns it from ResolveCoordinateContext; AddFeatureData and the
    /// geometry helpers depend on that assignment having happened first.
    /// </summary>
    private KmlCoordinateContext _coordinates = null!;

    public KmlExporter(string filepath, IProjectStorage storage, IAppSettings appSettings,
        ISpatialReferenceServices spatialServices, ILogger logger)
    {
        _appSettings = appSettings;
        _spatialServices = spatialServices;
        Filepath = filepath;
        Storage = storage;
        Logger = logger;
    }

    public string Filepath { get; }

    public ILogger Logger { get; }

    public IProjectStorage Storage { get; }

    /// <summary>
    /// When true, placemarks get no Timestamp element, and lines are always written as plain
    /// LineStrings, never as gx:Track.
    /// </summary>
    public bool MaximizeCompatibility { get; set; }

    public async Task Export(IReportDataGenerator dataGenerator)
    {
        // Build everything in memory first so an early failure (bad extent, no records, exception) can never
        // truncate an already-existing file. Write to disk only once the full document has been assembled.
        var projectFolder = new SharpKml.Dom.Folder
        {
            Name = dataGenerator.ReportName,
            Open = true,
            Id = "GalsanexKML-1.0"
        };

        // Must come before any data is exported, because the geometry conversion in AddFeatureData
        // reads _coordinates. It may also retarget the spatial service to a geographic CRS.
        _coordinates = ResolveCoordinateContext();

        // Record the CRS that every exported geometry is expressed in, so the coordinates resolve unambiguously
        ExtendedData documentExtended = new ExtendedData();
        // The SRID is the one resolved above. For a projected target it is the authority code of
        // the geographic CRS behind it, not the projected one.
        documentExtended.AddData(new SharpKml.Dom.Data { Name = "coordinateReferenceSystem", Value = $"EPSG:{_coordinates.Srid}" });
        projectFolder.ExtendedData = documentExtended;

        IReportSummaryData primaryData = await dataGenerator.GetPrimaryData();
        // The summary records go in before the streamed tables. A table for the same record type
        // later reuses the Document they create, because CreateRecordTypeDocument finds it by id.
        await ExportSummaryData(primaryData, projectFolder);

        IReportSummaryData[]? unsatisfiedData = await dataGenerator.GetSecondaryData();
        if (unsatisfiedData != null)
        {
            foreach (IReportSummaryData data in unsatisfiedData)
            {
                await ExportSummaryData(data, projectFolder);
            }
        }

        // Any exception from the table stream is rethrown here, so the method leaves before the
        // existing file is deleted.
        await ExportData(dataGenerator, projectFolder, Storage, Logger);

        // Only when the document is complete do we touch the destination file
        if (File.Exists(Filepath))
        {
            // File.OpenWrite does not truncate an existing file, so without this delete a shorter
            // new document would leave the old file's trailing bytes behind it.
            File.Delete(Filepath);
        }

        var outputDir = Path.GetDirectoryName(Filepath);
        // Directory.Exists returns false for null, so the null check stops a bare file name with
        // no directory part from reaching CreateDirectory.
        if (!Directory.Exists(outputDir) && outputDir != null)
        {
            Logger.LogInformation($"Creating KML export directory: {outputDir}");
            Directory.CreateDirectory(outputDir);
        }

        using FileStream fs = File.OpenWrite(Filepath);
        Kml kml = new Kml
        {
            Feature = projectFolder,
            Hint = "GalsanexKML-1.0"
        };
        // Declare the GX namespace so the Google Earth Track extension (GX:track/GX:angles) is recognized
        // instead of appearing as a custom namespace prefix
        kml.AddNamespacePrefix("gx", "http://www.google.com/kml/ext/2.2");
        KmlFile file = KmlFile.Create(kml, true);
        file.Save(fs);
    }

    /// <summary>
    /// Exports a single record, the summary's Source, as a one-row table. The columns are the union
    /// of the headers of every trait the summary renders, in renderer order. A null summary, a
    /// missing source, or renderers that yield no headers add nothing.
    /// </summary>
    private async Task ExportSummaryData(IReportSummaryData? primaryData, Folder projectFolder)
    {
        if (primaryData?.Source == null)
        {
            return;
        }

        IList<ITraitDataRenderer>? data = await primaryData.GetSummaryData();
        data ??= new List<ITraitDataRenderer>();

        var headers = new List<RecordDataColumnHeader>();
        var rowData = new List<RecordRowData>();

        foreach (ITraitDataRenderer traitDataViewModel in data)
        {
            headers.AddRange(await RecordDataColumnHeader.GetHeaders(traitDataViewModel.RecordTypeTrait, Storage, _appSettings.UnitSystem, _appSettings.UnitPreference));
        }

        if (headers.Count > 0)
        {
            RecordViewModel rowViewModel = RecordViewModel.Create(primaryData.Source, Storage);
            var row = new RecordRowData(rowViewModel, headers);
            // The row's cells have to be populated before ExportRecord reads them in
            // AddFeatureData.
            await row.CreateRowAsync(false);
            rowData.Add(row);

            await ExportRecord(projectFolder, Storage, Logger, primaryData.Source.RecordType, headers, rowData);
        }
    }

    /// <summary>
    /// Streams the generator's tables and exports each one as it arrives, raising a progress
    /// message for each. The enumerator is driven by hand so that it is disposed even when a table
    /// fails.
    /// </summary>
    private async Task ExportData(IReportDataGenerator dataGenerator, Folder projectFolder, IProjectStorage storage,
        ILogger logger)
    {
        RaiseProgressChanged(StringResources.Export_GatheringData);

        long current = 0;
        Exception? error = null;

        var enumerator = dataGenerator.FetchData().GetAsyncEnumerator();
        try
        {
            // current counts tables, not rows. A stream that yields no tables only logs a warning
            // and is not treated as a failure.
            while (await enumerator.MoveNextAsync())
            {
                ReportTableData data = enumerator.Current;
                current++;
                RaiseProgressChanged(string.Format(StringResources.Export_ExportingFormat, data.TableType.Name));

                await ExportRecord(projectFolder, storage, logger, data.TableType, data.TableHeader,
                    data.RowData).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // The exception is held until the asynchronous disposal has finished, because awaiting
            // inside a catch block would run before cleanup of the stream.
            error = e;
        }
        finally
        {
            await enumerator.DisposeAsync();
        }

        if (error != null)
        {
            // ExceptionDispatchInfo rethrows the original exception with its original stack trace
            // instead of starting a new one here.
            ExceptionDispatchInfo.Capture(error).Throw();
        }

        if (current == 0)
        {
            logger.LogWarning($"No data found in {dataGenerator.ReportName}");
        }
    }

    /// <summary>
    /// Adds one Placemark for a row to the record type's Document. It returns true when the row has
    /// a geospatial cell, even if no geometry could be built from it. ExportRecord uses that result
    /// to decide whether the record type counts as spatial.
    /// </summary>
    private async Task<bool> AddFeatureData(RecordRowData row, Container formTypeDocument, Style style, Schema schema, IProjectStorage storage)
    {
        var placemark = new Placemark
        {
            Id = row.RowKey?.Id,
            Name = row.RowKey?.Name,
            ExtendedData = new ExtendedData()
        };

        // The time is SortDate if present, otherwise the record's local creation time, converted
        // to UTC. If neither exists, When stays null.
        if (!MaximizeCompatibility)
        {
            placemark.Time = new Timestamp
            {
                When = (row.SortDate ?? (row.RowKey?.LocalCreated)?.DateTime)?.ToUniversalTime()
            };
        }

        // A record with its own style gets an inline Style that keeps the shared icon image but
        // takes the record's color, scale and stroke width. Records without one point at the
        // shared record-type style by its "#s_" id.
        StyleMetaData? recordStyle = row.RowKey?.Style;
        if (recordStyle != null)
        {
            Style newStyle = new Style
            {
                Icon = new IconStyle
                {
                    Icon = style.Icon?.Icon,
                    Color = ParseColor(recordStyle.Color, row.Logger)
                }
            };
            if (recordStyle.Scale != null)
            {
                newStyle.Icon.Scale = recordStyle.Scale;
            }
            if (recordStyle.StrokeThickness != null)
            {
                newStyle.Line = new LineStyle
                {
                    Width = recordStyle.StrokeThickness,
                    Color = newStyle.Icon?.Color
                };
            }

            placemark.AddStyle(newStyle);
            // Reassigning style means the line and polygon styles that ToPlacemarkGeometry may add
            // go onto this placemark's own style, not onto the record type's shared style.
            style = newStyle;
        }
        else
        {
            placemark.StyleUrl = new Uri($"#{style.Id}", UriKind.Relative);
        }

        var schemaData = new SchemaData
        {
            SchemaUrl = new Uri($"#{schema.Id}", UriKind.Relative)
        };

        RecordData<GeoSpatialTraitData>? spatialData = null;
        foreach (RecordDataCellViewModel cell in row.Cells)
        {
            // The name is taken the same way as in the SimpleField definitions of ExportRecord
            // (header text, falling back to the trait key name), so each value lines up with its
            // schema field.
            var simpleData = new SimpleData
            {
                Name = cell.Header.Text ?? cell.Header.Key?.Name,
                Text = cell.DisplayValue
            };
            if (cell.TraitData is BoolTraitData boolTraitData)
            {
                // Booleans use the raw value's ToString ("True" or "False") rather than the
                // display text, to match the "bool" field type given by GetFieldType.
                simpleData.Text = boolTraitData.Value.ToString();
            }

            // Redundant geospatial columns are left out of the attribute data, but they are still
            // checked below as a geometry source.
            if (!cell.Header.IsRedundantGeospatialTrait(row.Headers))
            {
                schemaData.AddData(simpleData);
            }

            // Only the first geospatial cell of a row supplies the geometry. Any later ones appear
            // only as attribute text.
            if (cell.RecordData is RecordData<GeoSpatialTraitData> geoSpatialTraitData && spatialData == null)
            {
                spatialData = geoSpatialTraitData;
            }
        }

        if (spatialData != null)
        {
            // A renderer that does not provide geometry is logged as an error. The placemark is
            // still added, with attributes and no geometry.
            if (GeoSpatialTraitDataRenderer.Create(spatialData, storage) is
                IGeospatialGeometryRenderer geoViewModel)
            {
                Geometry? geometry = await ToPlacemarkGeometry(row, style, geoViewModel, MaximizeCompatibility, _coordinates);
                if (geometry == null)
                {
                    row.Logger.LogWarning($"{row.RowKey?.Name} expected to have placemark geometry, but did not");
                }

                placemark.Geometry = geometry;
            }
            else
            {
                row.Logger.LogError($"Failed to render Geospatial geometry for KML export");
            }
        }

        placemark.ExtendedData.AddSchemaData(schemaData);

        // The Galsanex identifier lives in the element's Id attribute, where every KML consumer can read it, rather
        // than in a custom extended-data entry they could ignore
        placemark.Id = row.RowKey?.Id;
        formTypeDocument.AddFeature(placemark);
        return spatialData != null;
    }

    /// <summary>
    /// Writes one record type's rows into its KML Document. It adds a Schema with id "d_" plus the
    /// document id and a Style with id "s_" plus the document id, and AddFeatureData references
    /// both by those ids. Subsection record types are skipped entirely. Calling it again for the
    /// same record type reuses the Document and appends more placemarks to it.
    /// </summary>
    private async Task ExportRecord(SharpKml.Dom.Container projectFolder, IProjectStorage storage, ILogger logger, RecordType recordType,
        IEnumerable<RecordDataColumnHeader> headers, IEnumerable<RecordRowData> rowData)
    {
        if (!recordType.IsSubsection)
        {
            Document recordTypeDocument = await CreateRecordTypeDocument(recordType, projectFolder).ConfigureAwait(false);

            var recordTypeSchema = new Schema
            {
                Id = $"d_{recordTypeDocument.Id}",
                Name = recordType.Name
            };
            // An unknown DataType makes GetFieldType throw. That exception is not caught here, so
            // it aborts the whole export before the file is written.
            foreach (RecordDataColumnHeader columnHeader in headers)
            {
                var simpleField = new SimpleField
                {
                    DisplayName = columnHeader.Text,
                    Name = columnHeader.Text ?? columnHeader.Key?.Name,
                    FieldType = GetFieldType(columnHeader)
                };
                recordTypeSchema.AddField(simpleField);
            }

            recordTypeDocument.AddSchema(recordTypeSchema);

            // The icon color comes from the record type's Color. The line and polygon colors come
            // from its style's Color, so the two can differ.
            Color32? strokeColor = ParseColor(recordType.Color, logger);
            var recordTypeStyle = new Style
            {
                Id = $"s_{recordTypeDocument.Id}",
                Icon = new IconStyle
                {
                    Icon = new IconStyle.IconLink(new Uri(GetRecordTypeIcon(recordType))),
                    Color = strokeColor
                }
            };

            StyleMetaData style = recordType.Style;
            if (style.StrokeThickness != null)
            {
                recordTypeStyle.Line = new LineStyle
                {
                    Color = ParseColor(style.Color, logger),
                    Width = style.StrokeThickness
                };
            }
            // Whether Opacity is set decides only whether a PolygonStyle is added. The fill color
            // is the parsed style color.
            if (style.Opacity != null)
            {
                recordTypeStyle.Polygon = new PolygonStyle
                {
                    Color = ParseColor(style.Color, logger)
                };
            }
            recordTypeDocument.AddStyle(recordTypeStyle);

            bool hasSpatialData = false;

            foreach (RecordRowData row in rowData)
            {
                try
                {
                    bool hasFeature = await AddFeatureData(row, recordTypeDocument, recordTypeStyle, recordTypeSchema, storage);
                    if (hasFeature)
                    {
                        hasSpatialData = true;
                    }
                }
                catch (Exception e)
                {
                    // A failing row is logged and skipped, so one bad record does not drop the
                    // rest of the table.
                    storage.Logger.LogWarning(e, e.Message);
                }
            }

            // A record type whose rows all lack geospatial cells shows a generic info icon instead
            // of a map marker, because its placemarks have no position to mark.
            if (recordTypeDocument.Features.Any() && !hasSpatialData)
            {
                recordTypeStyle.Icon.Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/shapes/info-i.png"));
                logger.LogInformation($"No geospatial data found for {recordType.Name}");
            }
        }
    }

    /// <summary>
    /// Returns the Document for a record type, creating it if needed. The id is the ReservedName
    /// when present, otherwise the Id, and the existing Document is looked up anywhere in the tree.
    /// For a grouped type, the parent's Document is found or created first (recursively), and the
    /// new Document is nested inside it. For example, type B with group parent A ends up as folder,
    /// then A, then B, and a later call for A finds that same A.
    /// </summary>
    private static async Task<Document> CreateRecordTypeDocument(RecordType tableType, SharpKml.Dom.Container projectFolder)
    {
        var id = tableType.ReservedName ?? tableType.Id;
        var foundFeature = FindFeature(projectFolder, id);
        if (foundFeature is Document result)
        {
            return result;
        }

        var document = new Document
        {
            Name = tableType.Name,
            Id = id
        };
        if (tableType.GroupParentId != null)
        {
            RecordType? parentRecordType = await tableType.FetchGroupParent();
            Document parentDocument = await CreateRecordTypeDocument(parentRecordType, projectFolder);
            parentDocument.AddFeature(document);
        }
        else
        {
            projectFolder.AddFeature(document);
        }

        return document;
    }

    /// <summary>
    /// Tries the container's own FindFeature first, then searches nested containers depth-first and
    /// returns the first match. That lets record-type Documents nested under group parents be
    /// found.
    /// </summary>
    private static SharpKmlFeature? FindFeature(SharpKml.Dom.Container projectFolder, string id)
    {
        var foundFeature = projectFolder.FindFeature(id);
        if (foundFeature != null)
        {
            return foundFeature;
        }

        foreach (var feature in projectFolder.Features)
        {
            if (feature is SharpKml.Dom.Container container)
            {
                foundFeature = FindFeature(container, id);
                if (foundFeature != null)
                {
                    return foundFeature;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks the KML SimpleField type for a column. The exploded numeric parts of a geospatial
    /// trait (coordinates, accuracies, heights, speed, heading) are "double". Other columns map
    /// from the trait's DataType, and a column with no trait key gets null, which leaves the field
    /// untyped.
    /// </summary>
    private static string? GetFieldType(RecordDataColumnHeader header)
    {
        Trait? trait = header.Key;
        if (header.Type == RecordColumnHeaderType.ExplodedTrait &&
            trait is { DataType: DataType.GeoSpatial } &&
            RecordDataColumnHeader.GetGeoPointExplodedTraitIndex(header.Text)
                is GeoPointExplodedIndexes.Latitude
                or GeoPointExplodedIndexes.Longitude
                or GeoPointExplodedIndexes.Altitude
                or GeoPointExplodedIndexes.Ehe
                or GeoPointExplodedIndexes.Speed
                or GeoPointExplodedIndexes.Heading
                or GeoPointExplodedIndexes.VerticalAccuracy
                or GeoPointExplodedIndexes.GeoidHeight
                or GeoPointExplodedIndexes.AntennaHeight
                or GeoPointExplodedIndexes.EllipsoidalHeight
                or GeoPointExplodedIndexes.RawZ
           )
        {
            return "double";
        }

        DataType? dataType = trait?.DataType;
        if (dataType != null)
        {
            switch (dataType)
            {
                case DataType.String:
                    return "string";
                case DataType.Number:
                    // Number maps to "int" while Decimal maps to "double". Time, DateTime,
                    // selection lists and whole geospatial values are written as text.
                    return "int";
                case DataType.Decimal:
                    return "double";
                case DataType.Bool:
                    return "bool";
                case DataType.Time:
                    return "string";
                case DataType.DateTime:
                    return "string";
                case DataType.SelectList:
                    return "string";
                case DataType.GeoSpatial:
                    return "string";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        return null;
    }

    /// <summary>
    /// Maps the record type's style icon number to a stock KML shape image. Non-shape icons, and
    /// the HalfCircle and Valve shapes (through their break), get the blank white paddle. A shape
    /// with no case here throws.
    /// </summary>
    private static string GetRecordTypeIcon(RecordType recordType)
    {
        StyleMetaData styleMetaData = recordType.Style;
        int icon = styleMetaData.Icon;
        AppIcon iconType = (AppIcon)icon;
        if (iconType.IsShapeIcon())
        {
            switch (iconType.ToShapeType())
            {
                case SimpleShapeType.HalfCircle:
                case SimpleShapeType.Valve:
                    break;
                case SimpleShapeType.Circle:
                    return "http://maps.google.com/mapfiles/kml/shapes/placemark_circle.png";
                case SimpleShapeType.Square:
                    return "http://maps.google.com/mapfiles/kml/shapes/placemark_square.png";
                case SimpleShapeType.Dot:
                    return "http://maps.google.com/mapfiles/kml/shapes/placemark_circle.png";
                case SimpleShapeType.Triangle:
                    return "http://maps.google.com/mapfiles/kml/shapes/triangle.png";
                case SimpleShapeType.Diamond:
                case SimpleShapeType.Diamond2:
                case SimpleShapeType.Rhombus:
                    return "http://maps.google.com/mapfiles/kml/shapes/open-diamond.png";
                case SimpleShapeType.Star:
                case SimpleShapeType.Star4:
                    return "http://maps.google.com/mapfiles/kml/shapes/star.png";
                case SimpleShapeType.Bullseye:
                case SimpleShapeType.Focus:
                case SimpleShapeType.Bore:
                    return "http://maps.google.com/mapfiles/kml/shapes/target.png";
                case SimpleShapeType.Pentagon:
                case SimpleShapeType.Hexagon:
                case SimpleShapeType.Octagon:
                    return "http://maps.google.com/mapfiles/kml/shapes/polygon.png";
                case SimpleShapeType.SquareCircle:
                case SimpleShapeType.Radiobox:
                    return "http://maps.google.com/mapfiles/kml/shapes/target.png";
                case SimpleShapeType.Plus:
                case SimpleShapeType.X:
                    return "http://maps.google.com/mapfiles/kml/shapes/cross-hairs.png";
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        return "http://maps.google.com/mapfiles/kml/paddle/wht-blank.png";
    }

    /// <summary>
    /// Converts one geospatial renderer into a KML geometry and may add Line or Polygon entries to
    /// the given style along the way. It returns null for an empty geometry list or an unsupported
    /// renderer, and the caller logs a warning when that happens.
    /// </summary>
    private static async Task<Geometry?> ToPlacemarkGeometry(RecordRowData row, Style style, IGeospatialGeometryRenderer geoViewModel, bool maximizeCompatibility, KmlCoordinateContext coordinates)
    {
        Geometry? placemarkGeometry = null;
        switch (geoViewModel)
        {
            case GeoPointTraitDataRenderer sketchGeoPoint:
                var placemarkPoint = new SharpKml.Dom.Point();
                var altitude = sketchGeoPoint.Position.GetElevationForVerticalDatum(coordinates.VerticalDatum);
                var (pointX, pointY) = coordinates.ToExport(sketchGeoPoint.Position.Longitude, sketchGeoPoint.Position.Latitude);
                // A Z of 0 or NaN is treated as having no height and gives a 2D point. Otherwise
                // the altitude is the elevation for the project's vertical datum, not the raw Z.
                placemarkPoint.Coordinate = sketchGeoPoint.Position.Z == 0 ||
                                            double.IsNaN(sketchGeoPoint.Position.Z) ? new Vector(pointX, pointY) : new Vector(pointX, pointY, altitude);
                placemarkGeometry = placemarkPoint;
                break;
            case GeoLineTraitDataRenderer sketchGeoLine:
                if (style.Line == null)
                {
                    // A record type's style takes precedence over the record's own style here. The
                    // width falls back to 3 when neither gives a stroke thickness.
                    StyleMetaData? styleMetaData = row.RowKey?.RecordType.Style ?? row.RowKey?.Style;
                    style.Line = new LineStyle
                    {
                        Color = style.Icon.Color,
                        Width = styleMetaData?.StrokeThickness ?? 3
                    };
                }
                // A line becomes a gx:Track only when every point has a timestamp, receive time or
                // heading, the first and last timestamps differ, and the time span is at least one
                // second. Otherwise it is a plain LineString.
                if (maximizeCompatibility == false &&
                    sketchGeoLine.Points is { Length: > 0 } &&
                    sketchGeoLine.Points.All(p => p.TimeStamp != null || p.ReceiveTime != null || p.TrueHeading != null) &&
                    sketchGeoLine.Points.First().TimeStamp != sketchGeoLine.Points.Last().TimeStamp &&
                    IsWideEnoughTimestampRange(sketchGeoLine))
                {
                    var track = new Track();
                    var index = 0;
                    Timestamp timestamp = new Timestamp
                    {
                        When = (row.SortDate ?? (row.RowKey?.LocalCreated)?.DateTime)?.ToUniversalTime()
                    };

                    // start holds the last time written, beginning at the row's own time, so the
                    // times written to the track always increase strictly.
                    DateTime? start = timestamp.When;
                    foreach (GnssPosition p in sketchGeoLine.Points)
                    {
                        track.AddAngle(new Angle(0, p.TrueHeading ?? 0, 0));
                        var (locX, locY) = coordinates.ToExport(p.Longitude, p.Latitude);
                        track.AddCoordinate(new Vector(locX, locY, p.GetElevationForVerticalDatum(coordinates.VerticalDatum)));
                        var when = p.TimeStamp != null ? p.TimeStamp : p.ReceiveTime != null ? p.ReceiveTime : timestamp.When;

                        // A time that is missing, repeated or going backwards is pushed to one
                        // second after the previous one. For example, with a row time of 09:59:00
                        // and point times of 10:00:00, 10:00:00 and 10:00:05, the track gets
                        // 10:00:00, 10:00:01 and 10:00:05.
                        if (when != null && when <= start)
                        {
                            // move the timestamps along by a second at a time approximately
                            when = start.Value.AddSeconds(1);
                        }
                        if (when != null)
                        {
                            track.AddWhen(when.Value);
                            start = when.Value;
                        }
                        else if (start != null)
                        {
                            // This branch runs only when neither the point nor the row has a time.
                            // It spaces such points by their index in seconds from the last time
                            // written.
                            track.AddWhen(start.Value.AddSeconds(index));
                        }

                        index++;
                    }

                    if (timestamp.When > track.When.FirstOrDefault())
                    {
                        timestamp.When = track.When.FirstOrDefault();
                    }

                    placemarkGeometry = track;
                }
                else
                {
                    var placemarkLineString = new LineString
                    {
                        Coordinates = ToCoordinateCollection(sketchGeoLine.Points, coordinates)
                    };
                    placemarkGeometry = placemarkLineString;
                }
                break;
            case GeoPolygonTraitDataRenderer sketchGeoPolygon:
                if (style.Polygon == null)
                {
                    style.Polygon = new PolygonStyle
                    {
                        Color = style.Icon.Color is { } iconColor ? new Color32(200, iconColor.Blue, iconColor.Green, iconColor.Red) : null
                    };
                    style.Line = new LineStyle
                    {
                        Color = style.Icon.Color,
                        Width = 2
                    };
                }
                var placemarkPolygon = new SharpKml.Dom.Polygon
                {
                    OuterBoundary = new OuterBoundary()
                };
                // Only the first ring is written, as the outer boundary. A polygon with no rings
                // still gets an empty OuterBoundary.
                if (sketchGeoPolygon.Polygon?.Rings?.Count > 0)
                {
                    placemarkPolygon.OuterBoundary.LinearRing = new LinearRing
                    {
                        Coordinates = ToCoordinateCollection(sketchGeoPolygon.Polygon.Rings[0], coordinates)
                    };
                }

                placemarkGeometry = placemarkPolygon;
                break;
            case GeoSpatialListRenderer multiGeometry:
                if (!multiGeometry.IsLoaded)
                {
                    // List renderers load their children lazily, so they must be loaded before
                    // Renderers is read.
                    await multiGeometry.LoadAsync();
                }
                if (multiGeometry.Renderers.Count > 0)
                {
                    var multiPlacemarkGeometry = new MultipleGeometry();
                    placemarkGeometry = multiPlacemarkGeometry;
                    foreach (GeoSpatialTraitDataRenderer renderer in multiGeometry.Renderers)
                    {
                        // Each child is converted with the same style and context. Children that
                        // produce no geometry are dropped, and an empty list leaves the result
                        // null.
                        Geometry? geometry = await ToPlacemarkGeometry(row, style, renderer, maximizeCompatibility, coordinates);
                        if (geometry != null)
                        {
                            multiPlacemarkGeometry.AddGeometry(geometry);
                        }
                    }
                }
                break;
            default:
                row.Logger.LogError($"Unsupported placemark geometry {geoViewModel}");
                break;
        }

        return placemarkGeometry;
    }

    /// <summary>
    /// Exports to a projected (metric) datum are not valid KML, because KML coordinates are always longitude/latitude
    /// in decimal degrees. Redirect the target to the geographic CRS behind the chosen datum, so the coordinates
    /// handed back are already decimal degrees.
    /// </summary>
    private KmlCoordinateContext ResolveCoordinateContext()
    {
        VerticalDatum verticalDatum = Storage.ProjectVerticalDatum;
        // When the target is not projected, the recorded SRID is the display setting (WGS84 when
        // none is configured), not read from the service's target system.
        int srid = _appSettings.CoordinateSystemSettings?.DisplaySrid ?? SpatialReferenceDirectory.Wgs84Srid;

        if (_spatialServices.ToSystem is ProjectedCoordinateSystem projected)
        {
            GeographicCoordinateSystem? geographic = projected.GetGeographicCrs();
            if (geographic == null)
            {
                Logger.LogWarning($"No geographic CRS behind projected export target {projected.Name}; exporting WGS84 lat/lon");
                geographic = SpatialReferenceDirectory.Wgs84;
            }

            Logger.LogInformation($"KML export target {projected.Name} is projected; exporting its geographic CRS {geographic.Name} instead");
            // After retargeting, the Transform call captured below returns degrees in this
            // geographic CRS. The lambda calls the service each time, so it uses whatever target
            // the service holds when a coordinate is converted.
            _spatialServices.UpdateTargetSrid(geographic);
            srid = (int)geographic.AuthorityCode;
        }

        return new KmlCoordinateContext(srid, verticalDatum, (x, y) => _spatialServices.Transform(x, y));
    }

    /// <summary>
    /// Converts points to export coordinates and keeps every vector in the collection the same
    /// dimension, decided by the first point. If the first point has a usable Z (not NaN and not
    /// 0), all points are 3D, and a point without a Z reuses the last Z. If the first point has
    /// none, all points are 2D even if later ones have Z.
    /// </summary>
    private static CoordinateCollection ToCoordinateCollection(IEnumerable<Point2D> points, KmlCoordinateContext coordinates)
    {
        double? lastZ = null;
        var started = false;

        // Select is lazy, so lastZ and started are updated as the CoordinateCollection enumerates
        // the points, in point order.
        return new CoordinateCollection(points.Select(p =>
        {
            (double x, double y) = coordinates.ToExport(p.X, p.Y);
            double z = 0;
            // A worked case: Z values 5, NaN, 7 give heights 5, 5, 7. Z values NaN, 5 give two 2D
            // vectors.
            if (p is Point3D p3d && !double.IsNaN(p3d.Z) && !0d.Equals(p3d.Z))
            {
                z = p3d.GetElevationForVerticalDatum(coordinates.VerticalDatum);
                if (!started || lastZ != null)
                {
                    lastZ = z;
                    started = true;
                    return new Vector(x, y, z);
                }
            }

            if (started && lastZ != null)
            {
                z = lastZ.Value;
                return new Vector(x, y, z);
            }

            started = true;
            return new Vector(x, y);
        }));
    }

    /// <summary>
    /// Compares the first and last point times, preferring TimeStamp over ReceiveTime. A span under
    /// one second, for example 10:00:00.2 to 10:00:00.9, returns false. If either end has no time,
    /// it returns true and the track code supplies the times.
    /// </summary>
    private static bool IsWideEnoughTimestampRange(GeoLineTraitDataRenderer lineVm)
    {
        DateTime? start = lineVm.Points.First().TimeStamp ?? lineVm.Points.First().ReceiveTime;
        DateTime? end = lineVm.Points.Last().TimeStamp ?? lineVm.Points.Last().ReceiveTime;
        if (start != null && end != null)
        {
            if ((end.Value - start.Value).TotalSeconds < 1)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null for a missing color, so no color element is written. A color that cannot be
    /// parsed is logged and also returns null, so one bad color does not fail the record.
    /// </summary>
    private static Color32? ParseColor(string? colorHex, ILogger logger)
    {
        if (colorHex == null)
        {
            return null;
        }

        try
        {
            Color32 result = Color32.Parse(colorHex);

            // Missing alpha is converted to 0, which Google Earth renders as transparent
            return new Color32(result.Alpha == 0 ? (byte)255 : result.Alpha, result.Red, result.Green, result.Blue);
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Failed to parse color {colorHex}");
            return null;
        }
    }
}
