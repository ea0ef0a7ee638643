using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel;
using GARRINIX.CoordinateSystems;
using Galsanex.Data;
using Galsanex.Data.Export;
using Galsanex.Data.Export.Csv;
using Galsanex.Data.Export.Dxf;
using Galsanex.Data.Import;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Tests.Storage;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OfficeOpenXml;
using ProjNet.CoordinateSystems;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Data;

/// <summary>
/// Each export format written from a report over a small project (two wells with a depth and a
/// location) the way the report screen builds it, then read back.
/// </summary>
public sealed class ExportFormatsTests : IAsyncLifetime
{
    private static readonly Galsanex.Data.MicrosoftLoggerAdapter Logger = new(NullLogger.Instance);
    private readonly TempProject _temp = new();
    private ProjectStorage _storage = null!;
    private (RecordColumnHeaderType, string)[] _columns = null!;

    public async Task InitializeAsync()
    {
        // The GeoPackage exporter and the trait renderers take services from the application's container.
        var ioc = DispatchProxy.Create<global::Mvvm.Core.IAppServiceContainer, Container>();
        ((Container)(object)ioc).Services = new() { [typeof(ISpatialReferenceServices)] = Spatial(), [typeof(ILoggerFactory)] = NullLoggerFactory.Instance,
            [typeof(IGeometryMeasurements)] = new GeometryMeasurements(Spatial().Directory, Fake<IAppSettings>.Create(), Fake<Galsanex.Services.IProjectManager>.Create(), NullLoggerFactory.Instance) };
        _storage = new ProjectStorage(Fake<global::System.IApplication>.Create(new Dictionary<string, object> { ["Ioc"] = ioc }), null!, NullLogger.Instance);
        await _storage.Create(_temp.Info(), _temp.User);
        var wells = new RecordType("Wells", 3, "#00FF00");
        var depth = new Trait("Depth", DataType.Number);
        var location = new Trait("Location", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point);
        await _storage.Insert(wells);
        await _storage.Insert(depth);
        await _storage.Insert(location);
        var depthField = new RecordTypeTrait(wells, depth);
        var locationField = new RecordTypeTrait(wells, location);
        await _storage.Insert(depthField);
        await _storage.Insert(locationField);
        _columns = [(RecordColumnHeaderType.RecordName, null!), (RecordColumnHeaderType.Trait, depth.Id), (RecordColumnHeaderType.Trait, location.Id)];
        foreach (var (name, metres, x, y) in new[] { ("Well 1", 30L, 12.5, 41.25), ("Well 2", 12L, 12.75, 41.5) })
        {
            var point = new GeospatialValue(FormattableString.Invariant($"{{\"type\":\"Point\",\"coordinates\":[{x},{y}]}}"), null, x, y, x, y);
            await _storage.Insert(new Record(name, wells, new Dictionary<RecordTypeTrait, TraitDataBase>
            {
                [depthField] = new NumberTraitData(depth, metres.ToString(), metres),
                [locationField] = new GeoSpatialTraitData(location, point),
            }));
        }
    }

    public Task DisposeAsync()
    {
        _storage.Close();
        _storage.Dispose();
        _temp.Dispose();
        return Task.CompletedTask;
    }

    private SpatialReferenceServices Spatial() =>
        new(new SpatialReferenceDirectory(Fake<ICoordinateSystemsCache>.Create(new Dictionary<string, object>
        {
            [nameof(ICoordinateSystemsCache.Lookup)] = Task.FromResult<CoordinateSystem?>(ProjectedCoordinateSystem.WGS84_UTM(33, true)),
        }), Logger), Logger);

    /// <summary>A report on every record with name, depth and location, as the report screen builds it.</summary>
    private ReportDataGenerator Generator(CoordinateSystemSettings? coordinateSystem = null)
    {
        var path = new ReportGenerationPath(new QuickFilter { Query = new RecordQuery { SortOption = SortOption.Created }, VisibleColumns = _columns });
        var template = new ReportTemplate { Path = path, CoordinateSystem = coordinateSystem ?? new CoordinateSystemSettings(default, CoordinateSystemType.LatitudeLongitude, null, null) };
        return new ReportDataGenerator(template, _storage, Fake<IAppSettings>.Create(), Spatial(), false, default) { ReportName = "Survey" };
    }

    /// <summary>The application's service container, serving the registered services by type.</summary>
    public class Container : DispatchProxy
    {
        internal Dictionary<Type, object> Services = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            Services.GetValueOrDefault(targetMethod!.IsGenericMethod ? targetMethod.GetGenericArguments()[0] : (Type)args![0]!);
    }

    private string Output(string name) => Path.Combine(_temp.Folder, name);

    [Fact]
    public async Task Csv_all_columns_reads_back_as_records_and_the_points_format_lists_each_point()
    {
        var folder = new DirectoryPath(Output("csv"));
        await new CsvExporter(NullLogger.Instance).ExportAllColumnsFormat(Generator(), folder, CsvExportConfiguration.GetDefault());
        var points = Output("points.csv");
        await new CsvExporter(NullLogger.Instance).ExportPointsFormat(Generator(), points, CsvExportConfiguration.GetDefault() with { Format = CsvExportFormat.PNEZD, UseDotDecimalSeparator = true });

        var source = new CsvImportableSource(new FilePath(Path.Combine(folder, "Survey-Wells.csv")), true, Logger);
        var records = await source.GetRecords().Cast<IParsedFieldImportableRecord>().ToListAsync();
        Assert.Equal(new[] { "Well 1", "Well 2" }, records.Select(r => r.Descriptor.Name));
        Assert.Equal(30, (await records[0].GetNumber("Depth").SingleAsync()).Value);
        // Point number, northing, easting, elevation (none stored), description.
        var rows = File.ReadAllLines(points).Select(l => l.Split(',')).ToArray();
        Assert.Equal(2, rows.Length);
        Assert.Equal(("1", 41.25, 12.5, "", "Well 1"), (rows[0][0], double.Parse(rows[0][1], CultureInfo.InvariantCulture), double.Parse(rows[0][2], CultureInfo.InvariantCulture), rows[0][3], rows[0][4]));
        Assert.Equal(12.75, double.Parse(rows[1][2], CultureInfo.InvariantCulture), 9);
    }

    [Fact]
    public async Task Excel_gets_a_sheet_per_record_type_with_a_header_row_and_a_row_per_record()
    {
        // As the desktop page sets it where System.Drawing has no fonts (libgdiplus).
        ExcelExporter.PlatformDoesNotSupportDrawingFonts = true;
        var written = await new ExcelExporter(new FilePath(Output("survey.xlsx")), NullLogger.Instance).Export(Generator());

        using var package = new ExcelPackage(new FileInfo(written));
        var sheet = package.Workbook.Worksheets.Single(w => w.Name.Contains("Wells"));
        var cells = sheet.Cells[sheet.Dimension.Address].Select(c => c.Text).ToList();
        Assert.Contains("Depth", cells);
        Assert.Contains("Well 1", cells);
        Assert.Contains("Well 2", cells);
        Assert.Contains("30", cells);
    }

    [Fact]
    public async Task Kml_placemarks_read_back_with_their_point_and_depth()
    {
        var path = Output("survey.kml");
        await new KmlExporter(path, _storage, Fake<IAppSettings>.Create(), Spatial(), NullLogger.Instance).Export(Generator());

        var provider = await KmlImportableSourceProvider.Create(new FilePath(path), Logger);
        var records = new List<IParsedFieldImportableRecord>();
        foreach (var name in provider.Sources.Where(s => s != HiddenImportableSourceDescriptor.Folder.Name))
            records.AddRange(await (await provider.GetSource(name)).GetRecords().Cast<IParsedFieldImportableRecord>().ToListAsync());

        var well = Assert.Single(records, r => r.Descriptor.Name == "Well 1");
        var point = (Point)GeoJson.FromGeoJson((await well.GetGeometry(GeoSpatialValueTypes.Point.ToString()).SingleAsync()).GeoJson)!;
        Assert.Equal((12.5, 41.25), (point.X, point.Y));
        Assert.Equal(30, (await well.GetNumber("Depth").SingleAsync()).Value);
    }

    [Fact]
    public async Task A_shapefile_is_written_per_record_type_and_reads_back_with_attributes_and_points()
    {
        var exporter = new ShapefileExporter(new DirectoryPath(Output("shape")), _storage, NullLogger.Instance);
        await exporter.Export(Generator(), new ProgressMessage());

        var shp = Directory.GetFiles(exporter.OutputDirectory.FullPath, "*.shp", SearchOption.AllDirectories).Single();
        var source = await ShapeFileImportableSource.Create(new FilePath(shp), Logger);
        var geometryField = (await source.GetFields()).OfType<ImportableGeometryField>().Single();
        // A shapefile record reads from the shared reader, so each is read before the next.
        var wells = new Dictionary<string, (Point Point, long Depth)>();
        await foreach (IParsedFieldImportableRecord record in source.GetRecords())
        {
            var point = (Point)GeoJson.FromGeoJson((await record.GetGeometry(geometryField.Name).SingleAsync()).GeoJson)!;
            wells[(await record.GetString("Name").SingleAsync()).Value] = (point, (await record.GetNumber("Depth").SingleAsync()).Value);
        }

        Assert.Equal(new[] { "Well 1", "Well 2" }, wells.Keys.Order());
        Assert.Equal((12.5, 41.25, 30L), (Math.Round(wells["Well 1"].Point.X, 6), Math.Round(wells["Well 1"].Point.Y, 6), wells["Well 1"].Depth));
    }

    [Fact]
    public async Task A_shapefile_field_with_a_long_name_is_cut_to_ten_characters_and_keeps_its_values()
    {
        var samples = new RecordType("Samples", 3, "#0000FF");
        var depth = new Trait("SampleDepthMetres", DataType.Number);
        var location = new Trait("Spot", DataType.GeoSpatial, (int)GeoSpatialValueTypes.Point);
        await _storage.Insert(samples);
        await _storage.Insert(depth);
        await _storage.Insert(location);
        var depthField = new RecordTypeTrait(samples, depth);
        var locationField = new RecordTypeTrait(samples, location);
        await _storage.Insert(depthField);
        await _storage.Insert(locationField);
        await _storage.Insert(new Record("Sample 1", samples, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [depthField] = new NumberTraitData(depth, "7", 7),
            [locationField] = new GeoSpatialTraitData(location, new GeospatialValue("{\"type\":\"Point\",\"coordinates\":[12.5,41.25]}", null, 12.5, 41.25, 12.5, 41.25)),
        }));
        _columns = [.. _columns, (RecordColumnHeaderType.Trait, depth.Id), (RecordColumnHeaderType.Trait, location.Id)];

        var exporter = new ShapefileExporter(new DirectoryPath(Output("long")), _storage, NullLogger.Instance);
        await exporter.Export(Generator(), new ProgressMessage());

        var shp = Directory.GetFiles(exporter.OutputDirectory.FullPath, "*Samples*.shp", SearchOption.AllDirectories).Single();
        var source = await ShapeFileImportableSource.Create(new FilePath(shp), Logger);
        var record = Assert.Single(await source.GetRecords().Cast<IParsedFieldImportableRecord>().ToListAsync());
        Assert.Equal(7, (await record.GetNumber("SampleDept").SingleAsync()).Value);
    }

    [Fact]
    public async Task A_geopackage_export_imports_back_as_a_record_type_source_with_its_records()
    {
        var path = Output("survey.gpkg");
        await new GeoPackageDataStorageExporter(path, _storage, Fake<IAppSettings>.Create(), NullLogger.Instance).Export(Generator(), true);

        using var provider = await DataStorageImportableSourceProvider.Create(new FilePath(path), Logger, Spatial().Directory);
        var source = await provider.GetSource(provider.Sources!.Single(s => s.Contains("Wells")));
        var records = await source.GetRecords().ToListAsync();
        Assert.Equal(new[] { "Well 1", "Well 2" }, records.Select(r => r.Descriptor.Name).Order());
        Assert.Equal(new[] { ("Name", DataType.String), ("Depth", DataType.Number), ("Location", DataType.GeoSpatial) },
            (await source.GetFields()).Select(f => (f.Name, f.DataType)));
    }

    [Fact]
    public async Task Dxf_places_each_record_in_the_chosen_projected_system()
    {
        var path = Output("survey.dxf");
        var utm = new CoordinateSystemSettings(default, CoordinateSystemType.ResultantGis, 32633, "WGS 84 / UTM zone 33N");
        await new DxfExporter(path, Fake<IAppSettings>.Create(), _storage, NullLogger.Instance).Export(Generator(utm), new ProgressMessage());

        var text = File.ReadAllText(path);
        // Well 1 at 12.5 E 41.25 N lies about 290 km east, 4569 km north in UTM zone 33.
        Assert.Contains("Well 1", text);
        Assert.Contains("GALSANEX_WELLS_0", text);
        Assert.Matches(@"\b29\d{4}\.\d+", text);
        Assert.Matches(@"\b456\d{4}\.\d+", text);
    }

    [Fact]
    public async Task GeoJson_is_a_feature_collection_with_the_record_type_and_attributes_of_each_record()
    {
        var path = Output("survey.geojson");
        await new GeoJsonExporter(path, NullLogger.Instance, 4326, Spatial()).Export(Generator());

        var features = new GeoJsonReader().Read<FeatureCollection>(File.ReadAllText(path));
        Assert.Equal(2, features.Count);
        var well = features.Single(f => f.Geometry is Point p && p.X == 12.5);
        Assert.Equal(41.25, well.Geometry.Coordinate.Y);
        Assert.Equal(30L, Convert.ToInt64(well.Attributes["Depth"]));
        Assert.Contains("\"recordType\": \"Wells\"", File.ReadAllText(path));
    }
}
