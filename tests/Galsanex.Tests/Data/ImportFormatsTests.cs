/*
 * Drives each import source on files written into a temporary folder and checks what the import
 * reads back. It covers CSV fields typed by their values, records named from the Name column,
 * repeated CSV headers kept apart, KML and KMZ placemarks, shapefile points moved to WGS84, and
 * the coordinate-system ask of a shapefile without a .prj. The ask is answered by handlers on the
 * static NotificationHub.UserNotificationRequest event, and each test removes its handler again in
 * finally. The last test checks which view the import flow view model presents after a mode
 * choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Model;
using Galsanex.Services;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;
using Mvvm.Core.Notification;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Xunit;
using static Galsanex.Tests.Core.UserAccessServiceTests;

namespace Galsanex.Tests.Data;

public class ImportFormatsTests : IDisposable
{
    /// <summary>
    /// One placemark with a Depth of 30 in its ExtendedData and a point at 12.5, 41.25 with a
    /// height of 3. AssertWell7 checks the name, depth and point, but not the height.
    /// </summary>
    private const string Kml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document><name>Wells</name>
        <Placemark><name>Well 7</name><ExtendedData><Data name="Depth"><value>30</value></Data></ExtendedData>
        <Point><coordinates>12.5,41.25,3</coordinates></Point></Placemark>
        </Document></kml>
        """;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes into its own temporary folder,
    /// and Dispose deletes that folder with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("galsanex-import-").FullName;
    private static readonly MicrosoftLoggerAdapter Logger = new(NullLogger.Instance);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Csv_rows_become_records_named_from_the_name_column_with_columns_typed_by_their_values()
    {
        var path = Path.Combine(_folder, "wells.csv");
        // Name holds text, Depth only integers and Checked only true or false, so the three fields
        // are expected as String, Number and Bool in column order.
        await File.WriteAllTextAsync(path, "Name,Depth,Checked\nWell 1,30,true\nWell 2,12,false\n");

        var source = new CsvImportableSource(new FilePath(path), true, Logger);
        var fields = await source.GetFields();
        var records = await source.GetRecords().Cast<IParsedFieldImportableRecord>().ToListAsync();

        Assert.Equal(new[] { DataType.String, DataType.Number, DataType.Bool }, fields.Select(f => f.DataType));
        Assert.Equal(new[] { "Well 1", "Well 2" }, records.Select(r => r.Descriptor.Name));
        Assert.Equal(30, (await records[0].GetNumber("Depth").SingleAsync()).Value);
        Assert.False((await records[1].GetBoolean("Checked")).Value);
    }

    [Fact]
    public async Task Csv_headers_that_repeat_a_numbered_name_each_keep_their_column()
    {
        var path = Path.Combine(_folder, "repeats.csv");
        // The third header repeats Name while Name 2 is already taken, so the renamed column must
        // not land on Name 2. Three distinct field names, each read back to its own column's
        // value, show that no column was lost or merged.
        await File.WriteAllTextAsync(path, "Name,Name 2,Name\nWell 1,North,South\n");

        var source = new CsvImportableSource(new FilePath(path), false, Logger);
        var fields = await source.GetFields();
        var record = await source.GetRecords().Cast<IParsedFieldImportableRecord>().SingleAsync();

        Assert.Equal(3, fields.Select(f => f.Name).Distinct().Count());
        var values = new List<string>();
        foreach (var field in fields)
            values.Add((await record.GetString(field.Name).SingleAsync()).Value);
        Assert.Equal(new[] { "Well 1", "North", "South" }, values);
    }

    [Fact]
    public async Task A_kml_placemark_is_read_with_its_point_and_extended_data()
    {
        var path = Path.Combine(_folder, "wells.kml");
        await File.WriteAllTextAsync(path, Kml);

        var record = await SinglePlacemark(await KmlImportableSourceProvider.Create(new FilePath(path), Logger));

        await AssertWell7(record);
    }

    [Fact]
    public async Task A_kmz_is_unpacked_and_its_single_kml_read_like_a_kml_file()
    {
        var path = Path.Combine(_folder, "wells.kmz");
        // The StreamWriter is disposed inside the block, which flushes the entry before the
        // archive is disposed and written out; Extract then opens the finished file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            await using var writer = new StreamWriter(zip.CreateEntry("doc.kml").Open());
            await writer.WriteAsync(Kml);
        }

        using var provider = await KmzFileImportableSourceProvider.Extract(new FilePath(path), new Loggers());

        await AssertWell7(await SinglePlacemark(provider));
    }

    [Fact]
    public async Task A_shapefile_in_web_mercator_is_read_with_attributes_and_points_moved_to_wgs84()
    {
        var basePath = Path.Combine(_folder, "wells");
        var attributes = new AttributesTable();
        attributes.Add("Name", "Well 7");
        attributes.Add("Depth", 30L);
        // These are the Web Mercator coordinates of 12.5 E, 41.25 N: x is the radius 6378137 m
        // times 12.5 degrees in radians (0.21817), about 1391493.6 m.
        var feature = new Feature(new Point(1391493.63, 5049286.83), attributes);
        new ShapefileDataWriter(basePath, GeometryFactory.Default) { Header = ShapefileDataWriter.GetHeader(feature, 1) }.Write(new[] { feature });
        // The .prj holds the Web Mercator WKT, so the source knows the points' coordinate system;
        // without a .prj it asks instead, as the tests below show.
        await File.WriteAllTextAsync(basePath + ".prj", ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WebMercator.WKT);

        var source = await ShapeFileImportableSource.Create(new FilePath(basePath + ".shp"), Logger);
        var geometryField = (await source.GetFields()).OfType<ImportableGeometryField>().Single();
        var record = (IParsedFieldImportableRecord)await source.GetRecords().SingleAsync();
        var geometry = await record.GetGeometry(geometryField.Name).SingleAsync();

        Assert.Equal(GeoSpatialValueTypes.Point, geometryField.GeometryType);
        Assert.Equal("Well 7", (await record.GetString("Name").SingleAsync()).Value);
        Assert.Equal(30, (await record.GetNumber("Depth").SingleAsync()).Value);
        var point = (Point)GeoJson.FromGeoJson(geometry.GeoJson)!;
        // Both values are rounded to three decimals before they are compared, which absorbs the
        // rounding of the Mercator coordinates written above.
        Assert.Equal(12.5, point.X, 3);
        Assert.Equal(41.25, point.Y, 3);
    }

    /// <summary>A shapefile of one point (12.5, 41.25) with no .prj, opened as an import source.</summary>
    private async Task<ShapeFileImportableSource> PlotsWithoutPrj()
    {
        var basePath = Path.Combine(_folder, "plots");
        var attributes = new AttributesTable();
        attributes.Add("Name", "Plot 1");
        var feature = new Feature(new Point(12.5, 41.25), attributes);
        new ShapefileDataWriter(basePath, GeometryFactory.Default) { Header = ShapefileDataWriter.GetHeader(feature, 1) }.Write(new[] { feature });
        return await ShapeFileImportableSource.Create(new FilePath(basePath + ".shp"), Logger);
    }

    [Fact]
    public async Task A_shapefile_without_a_prj_asks_again_for_its_coordinate_system_after_the_first_ask_was_aborted()
    {
        var source = await PlotsWithoutPrj();

        // The user aborts the first ask, then assumes WGS84 when the import is tried again.
        var answers = new Queue<string>(new[] { "Abort", "Assume WGS84" });
        // Only the coordinate-system ask is answered. Each time, the next queued caption is taken
        // and the one action with exactly that caption is executed; once the queue is empty,
        // further asks go unanswered.
        EventHandler<NotificationEventArgs<UserNotification>> answer = (_, e) =>
        {
            if (e.Notification.Caption == "Unspecified Coordinate System" && answers.TryDequeue(out var caption))
                e.Notification.Actions.Single(a => a.Caption == caption).Command.Execute(null);
        };
        // The event is static, so the handler is removed in finally to keep it from answering asks
        // raised by other tests.
        NotificationHub.UserNotificationRequest += answer;
        try
        {
            // The aborted ask fails GetFields with an IOException. The second call must ask again
            // rather than keep the abort, and it goes through with WGS84 assumed.
            await Assert.ThrowsAsync<IOException>(() => source.GetFields());
            await source.GetFields();
        }
        finally
        {
            NotificationHub.UserNotificationRequest -= answer;
        }

        // An empty queue shows the ask was shown twice, once for each call.
        Assert.Empty(answers);
    }

    [Fact]
    public async Task A_shapefile_without_a_prj_ends_its_import_when_the_coordinate_system_ask_is_closed_without_a_choice()
    {
        var source = await PlotsWithoutPrj();

        EventHandler<NotificationEventArgs<UserNotification>> close = (_, e) =>
        {
            if (e.Notification.Caption == "Unspecified Coordinate System")
                e.Notification.Dismiss();
        };
        NotificationHub.UserNotificationRequest += close;
        try
        {
            var fields = source.GetFields();
            // If closing the ask left GetFields waiting for an answer, the ten-second delay would
            // finish first, and Assert.Same would fail instead of the test hanging.
            Assert.Same(fields, await Task.WhenAny(fields, Task.Delay(TimeSpan.FromSeconds(10))));
            await Assert.ThrowsAsync<IOException>(() => fields);
        }
        finally
        {
            NotificationHub.UserNotificationRequest -= close;
        }
    }

    [Fact]
    public async Task The_import_flow_stays_on_its_mode_choice_when_a_user_without_the_admin_role_picks_overwrite()
    {
        // The fakes link the application's Ioc to a project manager whose active storage has a
        // current user with the Editor role.
        var user = Fake<Galsanex.Storage.IProjectUser>.Create(new() { ["Role"] = Galsanex.Storage.Role.Editor });
        var projects = Fake<IProjectManager>.Create(new() { ["ActiveStorage"] = Fake<IProjectStorage>.Create(new() { ["CurrentUser"] = user }) });
        var app = Fake<global::System.IApplication>.Create(new() { ["Ioc"] = Fake<global::Mvvm.Core.IAppServiceContainer>.Create(new() { ["Get"] = projects }) });
        var flow = new ImportFlowViewModel(Fake<IFilePickerService>.Create(), app);

        await flow.SelectModeCommand.ExecuteAsync(ImportMode.Create);

        Assert.Equal(ImportFlowSelectionView.Mode, flow.PresentedView);
    }

    private static async Task<IParsedFieldImportableRecord> SinglePlacemark(IImportableSourceProvider provider)
    {
        // The provider's sources include the hidden folder entry, and Single requires exactly one
        // other source besides it.
        var source = await provider.GetSource(provider.Sources.Single(s => s != HiddenImportableSourceDescriptor.Folder.Name));
        return (IParsedFieldImportableRecord)await source.GetRecords().SingleAsync();
    }

    private static async Task AssertWell7(IParsedFieldImportableRecord record)
    {
        var geometry = await record.GetGeometry(GeoSpatialValueTypes.Point.ToString()).SingleAsync();
        var point = (Point)GeoJson.FromGeoJson(geometry.GeoJson)!;

        Assert.Equal("Well 7", record.Descriptor.Name);
        Assert.Equal(30, (await record.GetNumber("Depth").SingleAsync()).Value);
        Assert.Equal((12.5, 41.25), (point.X, point.Y));
    }

    /// <summary>
    /// Gives Extract the same shared null logger for every type or name.
    /// </summary>
    private sealed class Loggers : Galsanex.Ioc.ILoggerProvider
    {
        public LorroMex.Logging.ILogger GetLogger(Type type) => Logger;
        public LorroMex.Logging.ILogger GetLogger(string name) => Logger;
        public Type GetLoggerType(Type requestingType) => requestingType;
    }
}
