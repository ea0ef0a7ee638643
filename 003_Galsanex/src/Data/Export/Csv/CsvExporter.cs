/*
 * Writes report data to CSV in one of two shapes: one file per table with every column, or a
 * single point-list file where each geometry vertex becomes a numbered row. Both paths pull tables
 * lazily from the report data generator and resolve the delimiter from configuration. The point
 * path also builds a coordinate transformer that reprojects X/Y to the target SRID and converts
 * elevation to feet for imperial projections. The table path can rewrite culture-formatted numbers
 * to use a dot, caching per column whether it is numeric, while the point path numbers vertices
 * with one running counter across all tables.
 */
using System.Globalization;
using System.IO;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using DorneBex.Core.Units;

namespace Galsanex.Data.Export.Csv;

public class CsvExporter : DataExporter
{
    private readonly ILogger _logger;

    public CsvExporter(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Creates the directory when missing, then writes one file per fetched table, with a header
    /// row followed by one line per data row.
    /// </summary>
    public async Task ExportAllColumnsFormat(IReportDataGenerator dataGenerator, DirectoryPath directory, CsvExportConfiguration configuration)
    {
        _logger.LogInformation($"Exporting CSV with format {CsvExportFormat.AllColumns} to {directory.Parent}");

        if (!directory.Exists)
        {
            directory.Touch();
        }

        RaiseProgressChanged(StringResources.Export_GatheringData);

        var tableData = dataGenerator.FetchData();
        var seperator = GetDelimiter(configuration.Delimiter);

        var numberFormat = CultureInfo.CurrentCulture.NumberFormat;
        // Rewriting is only needed when a dot is requested and the current culture uses something
        // else. Under a comma-decimal culture it is switched on; under a dot-decimal culture it is
        // skipped.
        var normalizeDecimalSeparator = configuration.UseDotDecimalSeparator == true
                                         && numberFormat.NumberDecimalSeparator != ".";

        var coordinateTransformer = await GetCoordinateTransformer(dataGenerator);

        await foreach (var item in tableData)
        {
            RaiseProgressChanged(string.Format(StringResources.Export_ExportingFormat, item.TableType.Name));

            // A new cache per table, because column headers belong to a single table.
            var numericColumns = new Dictionary<RecordDataColumnHeader, bool>();

            var filePath = System.IO.Path.Join(directory, GetSanitizedFileName($"{dataGenerator.ReportName}-{item.TableType.Name}.csv"));

            // An existing file, whether written earlier in this run for another table with the
            // same type name or left from a previous export, makes the name carry the table type
            // Id. If that name also exists, FileMode.Create overwrites it.
            if (File.Exists(filePath))
            {
                filePath = System.IO.Path.Join(directory, GetSanitizedFileName($"{dataGenerator.ReportName}-{item.TableType.Name}-{item.TableType.Id}.csv"));
            }

            using var csvStream = File.Open(filePath, FileMode.Create, FileAccess.Write);
            await using var csvBuilder = new CsvBuilder(csvStream, seperator, false);

            var headers = new List<string>();

            foreach (var header in item.TableHeader)
            {
                // Cells are filtered by the same check further down, so each row keeps the same
                // column count as the header.
                if (header.IsRedundantGeospatialTrait(item.TableHeader))
                {
                    continue;
                }

                headers.Add(header.ResolvedExportName ?? header.Text);
            }

            await csvBuilder.WriteHeaderAsync(headers);

            foreach (var row in item.RowData)
            {
                var rowData = new List<string>();

                foreach (var cell in row.Cells)
                {
                    if (cell.Header.IsRedundantGeospatialTrait(item.TableHeader))
                    {
                        continue;
                    }

                    // The && short-circuits, so the numeric cache is only consulted and filled
                    // when rewriting is on.
                    var displayValue = normalizeDecimalSeparator && IsNumericColumn(cell, numericColumns)
                        ? ToDotDecimalSeparator(cell.DisplayValue, numberFormat)
                        : cell.DisplayValue;

                    rowData.Add(displayValue);
                }

                await csvBuilder.WriteRowAsync(rowData);
            }
        }
    }

    /// <summary>
    /// Writes every vertex of every geospatial row into one file, as sequence, two coordinates,
    /// elevation and description.
    /// </summary>
    public async Task ExportPointsFormat(IReportDataGenerator dataGenerator, string filepath, CsvExportConfiguration configuration)
    {
        _logger.LogInformation($"Exporting CSV with format {configuration.Format} to {filepath}");

        RaiseProgressChanged(StringResources.Export_GatheringData);
        var tableData = dataGenerator.FetchData();

        var coordinateTransformer = await GetCoordinateTransformer(dataGenerator);
        var verticalDatum = dataGenerator.ProjectVerticalDatum;

        // Shared by the local functions below. pointSequence counts every written vertex across
        // all tables, while linkedGeometrySequence advances once per line and once per polygon
        // ring; single points leave it unchanged.
        var pointSequence = 1;
        var linkedGeometrySequence = 1;

        RaiseProgressChanged(StringResources.Export_FormattingRows);

        var seperator = GetDelimiter(configuration.Delimiter);
        var numberFormat = configuration.UseDotDecimalSeparator == true
                            ? CultureInfo.InvariantCulture
                            : CultureInfo.CurrentCulture;

        using var csvStream = File.Open(filepath, FileMode.Create, FileAccess.Write);
        await using var csvBuilder = new CsvBuilder(csvStream, seperator, false);

        // The counter is advanced by callers passing pointSequence++, not inside this function.
        // PNEZD puts the transformed Y (northing) before X, so x=500000, y=4100000 gives
        // "1,4100000,500000,z,desc".
        async Task WriteRecordGeometryAndIncrement(int sequenceNumber, Point3D point, string description)
        {
            var (x, y, z) = coordinateTransformer((point.X, point.Y, point.GetElevationForVerticalDatum(verticalDatum)));

            switch (configuration.Format)
            {
                case CsvExportFormat.PNEZD:
                    await csvBuilder.WriteRowAsync(new[] { sequenceNumber.ToString(CultureInfo.InvariantCulture), CheckNullDouble(y, numberFormat), CheckNullDouble(x, numberFormat), CheckNullDouble(z, numberFormat), description });
                    break;
                case CsvExportFormat.PENZD:
                    await csvBuilder.WriteRowAsync(new[] { sequenceNumber.ToString(CultureInfo.InvariantCulture), CheckNullDouble(x, numberFormat), CheckNullDouble(y, numberFormat), CheckNullDouble(z, numberFormat), description });
                    break;
                default:
                    // Any other format throws on the first geometry, after the output file has
                    // already been created.
                    throw new InvalidOperationException($"Points format export only support PNEZD and PENZD export formats");
            }
        }

        async Task WriteLinkedGeometryAndIncrement(Line3D line, Record record)
        {
            // The first vertex takes the start suffix and the last takes the end suffix. A
            // one-point line takes only the start suffix. Descriptor.Value throws if no descriptor
            // is configured.
            for (var i = 0; i < line.Points.Length; ++i)
            {
                var pointGeometry = line.Points[i];
                var geometrySuffix = i == 0 ? configuration.StartGeometrySuffix
                                                : i == line.Points.Length - 1 ? configuration.EndGeometrySuffix : "";
                await WriteRecordGeometryAndIncrement(pointSequence++, pointGeometry, $"{GetDescription(record, configuration.Descriptor.Value, linkedGeometrySequence)} {geometrySuffix}");
            }

            ++linkedGeometrySequence;
        }

        async Task WritePolygonAndIncrement(Polygon3D polygon, Record record)
        {
            foreach (var ring in polygon.Rings)
            {
                // Stopping at Count - 1 drops the last vertex, which repeats the first in a closed
                // ring. The close suffix goes on the last vertex written, so a 5-point square
                // writes i=0..3 with start on 0 and close on 3.
                for (var i = 0; i < ring.Count - 1; ++i)
                {
                    var point = ring[i];
                    var geometrySuffix = i == 0 ? configuration.StartGeometrySuffix
                                                : (i == ring.Count - 2) ? configuration.CloseGeometrySuffix : "";
                    await WriteRecordGeometryAndIncrement(pointSequence++, point, $"{GetDescription(record, configuration.Descriptor.Value, linkedGeometrySequence)} {geometrySuffix}");
                }

                ++linkedGeometrySequence;
            }
        }

        await foreach (var item in tableData)
        {
            foreach (var row in item.RowData)
            {
                // Only the first geospatial cell of a row is used, and rows without one produce no
                // output.
                var geospatialCell = row.Cells.FirstOrDefault(x => x.TraitData is GeoSpatialTraitData) ?? null;
                if (geospatialCell == null) continue;

                var geospatialData = geospatialCell.TraitData as GeoSpatialTraitData;
                if (geospatialData == null) continue;

                var geospatialTraitData = geospatialData.GeoValue.DeserializeGeometry();
                switch (geospatialTraitData)
                {
                    case Point3D point:
                        // No sequence number is passed for single points, so the sequenced
                        // descriptors give the type name with nothing appended.
                        await WriteRecordGeometryAndIncrement(pointSequence++, point, GetDescription(row.Result.Record, configuration.Descriptor.Value));
                        break;
                    case Point2D point:
                        // 2D points are lifted with only X and Y set, and their Z then goes
                        // through the vertical-datum lookup like any other point.
                        await WriteRecordGeometryAndIncrement(pointSequence++, new Point3D() { X = point.X, Y = point.Y }, GetDescription(row.Result.Record, configuration.Descriptor.Value));
                        break;
                    case Line2D line:
                        await WriteLinkedGeometryAndIncrement(new Line3D(line.Points.Select((point) => new Point3D() { X = point.X, Y = point.Y })), row.Result.Record);
                        break;
                    case Line3D line:
                        await WriteLinkedGeometryAndIncrement(line, row.Result.Record);
                        break;
                    case Polygon2D polygon:
                        await WritePolygonAndIncrement(new Polygon3D(polygon.Rings.Select((ring) =>
                        {
                            var polgyonGeometryPoints = new List<Point3D>();
                            polgyonGeometryPoints.AddRange(ring.Select((point) => new Point3D() { X = point.X, Y = point.Y }));
                            return (IList<Point3D>)polgyonGeometryPoints;
                        }).ToList()), row.Result.Record);
                        break;
                    case Polygon3D polygon:
                        await WritePolygonAndIncrement(polygon, row.Result.Record);
                        break;
                    default:
                        // Unsupported geometry is logged and skipped without consuming a sequence
                        // number.
                        _logger.LogError($"Points export: Unsupported geometry found {geospatialTraitData.GetType()}");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// The unit system is read and the target SRID updated once, before the closure is returned.
    /// Each call of the closure then reprojects X/Y. A NaN elevation passes through unconverted and
    /// is written as an empty field.
    /// </summary>
    private async Task<Func<(double X, double Y, double Z), (double X, double Y, double Z)>> GetCoordinateTransformer(IReportDataGenerator dataGenerator)
    {
        // We mix & match "unmanaged" (the projected SRID priority system) and "managed" (the unit system setting)
        var isProjectedInImperialUnits = await dataGenerator.GetProjectedUnitSystem() is UnitSystem.Imperial;
        await dataGenerator.UpdateTargetSrid();

        return source =>
        {
            (var x, var y) = dataGenerator.TransformToCurrentTargetSrid(source.X, source.Y);
            var z = source.Z;

            if (!double.IsNaN(source.Z) && isProjectedInImperialUnits)
            {
                z = UnitConverter.ConvertValue(z, Unit.Meter, Unit.Feet);
            }

            return (x, y, z);
        };
    }

    /// <summary>
    /// With the abbreviated descriptor, "Storm Drain Inlet" and sequence 2 give "SDI2". Empty
    /// pieces from repeated spaces are dropped, and a null sequence adds nothing.
    /// </summary>
    private string GetDescription(Record record, CsvPointExportDescriptor descriptor, int? geometrySequenceNumber = null)
    {
        return descriptor switch
        {
            CsvPointExportDescriptor.RecordName => record.Name,
            CsvPointExportDescriptor.SequencedRecordTypeName => $"{record.RecordType.Name}{geometrySequenceNumber}",
            CsvPointExportDescriptor.SequencedAbbreviatedRecordTypeName => $"{new string(record.RecordType.Name.Split(" ").Where(x => !string.IsNullOrWhiteSpace(x)).Select(y => y[0]).ToArray())}{geometrySequenceNumber}",
            _ => throw new InvalidOperationException("Invalid descriptor")
        };
    }

    /// <summary>
    /// Maps the configured delimiter enum to its character. An unrecognised value throws.
    /// </summary>
    private char GetDelimiter(CsvDelimiter delimiter)
    {
        return delimiter switch
        {
            CsvDelimiter.Comma => ',',
            CsvDelimiter.Space => ' ',
            CsvDelimiter.SemiColon => ';',
            CsvDelimiter.Tab => '\t',
            _ => throw new InvalidOperationException("Invalid csv delimiter")
        };
    }
    /// <summary>
    /// Each character that is invalid in a file name on the running platform becomes '_', so "A/B"
    /// becomes "A_B".
    /// </summary>
    private static string GetSanitizedFileName(string name)
    {
        var invalidChars = System.IO.Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Null and NaN both become an empty field. Other values are formatted with the given culture.
    /// </summary>
    private string CheckNullDouble(double? value, IFormatProvider numberFormat)
    {
        if (value == null || double.IsNaN((double)value))
            return string.Empty;
        else
            return value.Value.ToString(numberFormat);
    }

    /// <summary>
    /// The first non-null raw value seen for a header decides the column, and the answer is cached.
    /// Null values are not cached, so a later cell in the same column can still decide.
    /// </summary>
    private static bool IsNumericColumn(RecordDataCellViewModel cell, Dictionary<RecordDataColumnHeader, bool> numericColumns)
    {
        if (numericColumns.TryGetValue(cell.Header, out var isNumeric))
        {
            return isNumeric;
        }

        var rawValue = cell.RawValue;
        if (rawValue == null)
        {
            return false;
        }

        isNumeric = rawValue is double or float or decimal or int or long or short or uint or ulong or ushort or byte or sbyte
            or double[] or float[] or decimal[] or int[] or long[] or short[] or uint[] or ulong[] or ushort[];

        numericColumns[cell.Header] = isNumeric;

        return isNumeric;
    }

    /// <summary>
    /// Group separators must be removed before the decimal swap. Under a culture using "." for
    /// grouping and "," for decimals, "1.234,5" becomes "1234,5" and then "1234.5", whereas
    /// swapping first would give "1.234.5" and then "12345".
    /// </summary>
    private static string ToDotDecimalSeparator(string displayValue, NumberFormatInfo numberFormat)
    {
        if (string.IsNullOrEmpty(displayValue))
        {
            return displayValue;
        }

        var withoutGroupSeparators = numberFormat.NumberGroupSeparator.Length == 0
            ? displayValue
            : displayValue.Replace(numberFormat.NumberGroupSeparator, string.Empty);

        return withoutGroupSeparators.Replace(numberFormat.NumberDecimalSeparator, ".");
    }

}
