using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Services;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xunit;
using Record = Galsanex.Storage.Model.Record;

namespace Galsanex.Tests.Host;

/// <summary>
/// Importing data into an open project as a user does it: the workspace's + and the record type selector's Import
/// button, the import flow's mode and file, the import screen's source and its field
/// mapping onto the project's Point form, then Import.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class DataImportTests(HostedAppFixture app)
{
    /// <summary>Three trees, the second without a species.</summary>
    internal const string TreesCsv = "name,species,height,lat,lon\nOak 1,Oak,12.5,45.50,-73.60\nElm 2,,8.25,45.51,-73.61\nAsh 3,Ash,10,45.52,-73.62\n";

    /// <summary>The same trees as placemarks with their data.</summary>
    internal const string TreesKml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <kml xmlns="http://www.opengis.net/kml/2.2"><Document>
        <Placemark><name>Oak 1</name><ExtendedData><Data name="species"><value>Oak</value></Data><Data name="height"><value>12.5</value></Data></ExtendedData><Point><coordinates>-73.60,45.50</coordinates></Point></Placemark>
        <Placemark><name>Elm 2</name><ExtendedData><Data name="species"><value></value></Data><Data name="height"><value>8.25</value></Data></ExtendedData><Point><coordinates>-73.61,45.51</coordinates></Point></Placemark>
        <Placemark><name>Ash 3</name><ExtendedData><Data name="species"><value>Ash</value></Data><Data name="height"><value>10</value></Data></ExtendedData><Point><coordinates>-73.62,45.52</coordinates></Point></Placemark>
        </Document></kml>
        """;

    [Fact]
    public async Task A_csv_with_coordinates_imports_its_rows_with_their_fields_and_points()
    {
        var file = Write("24-trees.csv", TreesCsv);
        await app.CreateProject("24 import csv");
        var workspace = await OpenWorkspace(app, "24 import csv");

        var records = await Import(app, workspace, file, ImportMode.Create);

        await AssertTrees(records);
    }

    [Fact]
    public async Task A_kml_file_imports_its_placemarks_with_their_fields()
    {
        var file = Write("24-trees.kml", TreesKml);
        await app.CreateProject("24 import kml");
        var workspace = await OpenWorkspace(app, "24 import kml");

        await Import(app, workspace, file, ImportMode.Create);

        // The placemarks come in under the record type made for the KML's points (its folder under another).
        var storage = app.Hosted.Services.Ioc.Get<IProjectManager>().ActiveStorage!;
        var records = await new RecordQuery().ExecuteAsync(storage);
        await AssertTrees(records.Where(r => r.RecordType?.Name == "Point").ToList());
    }

    [Fact]
    public async Task A_zipped_shapefile_imports_its_features_with_their_fields()
    {
        var folder = Directory.CreateTempSubdirectory("galsanex-i24-shp-").FullName;
        var factory = new NetTopologySuite.Geometries.GeometryFactory();
        NetTopologySuite.IO.Esri.Shapefile.WriteAllFeatures(
            new[] { ("Oak 1", "Oak", 12.5, -73.60, 45.50), ("Elm 2", "", 8.25, -73.61, 45.51), ("Ash 3", "Ash", 10.0, -73.62, 45.52) }
                .Select(t => new NetTopologySuite.Features.Feature(factory.CreatePoint(new NetTopologySuite.Geometries.Coordinate(t.Item4, t.Item5)),
                    new NetTopologySuite.Features.AttributesTable { { "name", t.Item1 }, { "species", t.Item2 }, { "height", t.Item3 } })),
            Path.Combine(folder, "24-trees.shp"));
        File.WriteAllText(Path.Combine(folder, "24-trees.prj"),
            "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]");
        var zip = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i24-zip-").FullName, "24-trees.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip);
        await app.CreateProject("24 import shp");
        var workspace = await OpenWorkspace(app, "24 import shp");

        await AssertTrees(await Import(app, workspace, zip, ImportMode.Create));
    }

    [Fact]
    public async Task A_geopackage_imports_the_records_of_its_record_types()
    {
        // The GeoPackage: a project's export (the project-level GeoPackage export) of the trees imported from CSV.
        await app.CreateProject("24 gpkg source");
        var source = await OpenWorkspace(app, "24 gpkg source");
        await Import(app, source, Write("24-trees.csv", TreesCsv), ImportMode.Create);
        var file = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i24-gpkg-").FullName, "24-trees.gpkg");
        var services = app.Hosted.Services.Ioc;
        await new Galsanex.Data.Export.GeoPackageDataStorageExporter(file, services.Get<IProjectManager>().ActiveStorage!, services.Get<Galsanex.Model.IAppSettings>(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance).Export(true);

        await app.CreateProject("24 import gpkg");
        var workspace = await OpenWorkspace(app, "24 import gpkg");

        await AssertTrees(await Import(app, workspace, file, ImportMode.Create, "24-trees"));
    }

    [Fact]
    public async Task A_file_of_another_kind_is_refused_with_its_message()
    {
        var file = Write("24-notes.txt", "not data");
        await app.CreateProject("24 import wrong");
        var workspace = await OpenWorkspace(app, "24 import wrong");
        var shown = app.Hosted.Services.Shown.Count;

        var flow = await app.OpenImportFlow(workspace);
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = file;
        try
        {
            await app.OnMainThread(() => flow.SelectModeCommand.ExecuteAsync(ImportMode.Mapped));
        }
        finally
        {
            picker.PickPath = null;
        }

        Assert.Contains(Galsanex.Properties.StringResources.Import_FileNotSupported, string.Join(" / ", app.Hosted.Services.Shown.Skip(shown)));
        Assert.Same(flow, await app.WaitForScreen<ImportFlowViewModel>());
        await app.OnMainThread(() => flow.CloseCommand.ExecuteAsync(null));
        // Back on the record type selector the flow was opened from.
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }

    [Fact]
    public async Task Mapped_onto_the_point_form_a_csv_takes_its_lat_lon_columns_and_a_kml_its_placemarks()
    {
        // Mapping onto Point, the one record type a user without a licence may save.
        await using var user = await app.SignedInWithoutLicence();
        // CSV: the Location row offers the lat, lon (and height) columns together, as inferred.
        await app.CreateProject("21 mapped csv");
        var csv = await OpenWorkspace(app, "21 mapped csv");
        await AssertTrees(await Import(app, csv, Write("21-trees.csv", TreesCsv), ImportMode.Mapped));

        // KML: the file's hidden folder source is left out of a mapped import.
        await app.CreateProject("21 mapped kml");
        var kml = await OpenWorkspace(app, "21 mapped kml");
        await AssertTrees(await Import(app, kml, Write("21-trees.kml", TreesKml), ImportMode.Mapped));
    }

    [Fact]
    public async Task Mapped_onto_the_point_form_a_csv_whose_coordinate_system_is_skipped_imports_its_rows_when_the_user_continues()
    {
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("81 mapped skip");
        var workspace = await OpenWorkspace(app, "81 mapped skip");

        // The coordinate system prompt answered Skip import, the next one Continue import (without location).
        var records = await Import(app, workspace, Write("81-trees.csv", TreesCsv), ImportMode.Mapped, map: _ => app.Hosted.Services.AnswerPrompt = () =>
            app.Hosted.Services.Shown[^1].Contains(Galsanex.Properties.StringResources.Import_SkipImport) ? Galsanex.Properties.StringResources.Import_SkipImport : Galsanex.Properties.StringResources.Import_ContinueImport);

        Assert.Equal(["Ash 3", "Elm 2", "Oak 1"], records.Select(r => r.Name).Order());
    }

    /// <summary>Home: a tap on the (Basic) project; the GNSS setup it may open first is closed with back.</summary>
    internal static async Task<WorkspaceHostViewModel> OpenWorkspace(HostedAppFixture app, string name)
    {
        var home = (HomeScreenViewModel)app.Home.BindingContext;
        var item = home.Databases!.Single(d => d.Text == name);
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        await app.WaitUntil(() => navigator.GetNavigationStack().Any(p => p.BindingContext is WorkspaceHostViewModel), "the project's workspace");
        await Task.Delay(1000);
        if (await app.OnMainThread(() => Task.FromResult(navigator.GetNavigationStack().Last().BindingContext is GnssConfigurationViewModel)))
        {
            await app.Back();
        }
        var workspace = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => workspace.CurrentWorkspace != null, "the workspace tab");
        return workspace;
    }

    internal static string Write(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i24-").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The workspace's + > Import, the mode, the file. Mapped: on the import screen the project's Point form is
    /// chosen for the source (the selector the screen opens), Description is mapped to the species field, then
    /// Import. Create: the quick import (Auto), then Import on its quick select screen. The coordinate system it
    /// asks for is the one detected, a preview is confirmed. Returns the records of the form imported into.
    /// Mapped: map sets any other rows' field pickers.
    /// </summary>
    internal static async Task<IReadOnlyList<Record>> Import(HostedAppFixture app, WorkspaceHostViewModel workspace, string file, ImportMode mode, string? recordType = null,
        Action<ImportableSourceViewModel>? map = null)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        var flow = await app.OpenImportFlow(workspace);
        picker.PickPath = file;
        try
        {
            if (mode == ImportMode.Create)
            {
                await app.OnMainThread(() => flow.SelectModeCommand.ExecuteAsync(ImportMode.Create));
                await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)flow.QuickImportCommand).ExecuteAsync(null));
            }
            else
            {
                await app.OnMainThread(() => flow.SelectModeCommand.ExecuteAsync(ImportMode.Mapped));
            }
        }
        finally
        {
            picker.PickPath = null;
        }

        // The coordinate system the import asks for: the one detected (answered as soon as the import starts).
        app.Hosted.Services.AnswerPrompt = () => Galsanex.Properties.StringResources.Import_UseCurrent;
        ImportViewModel import;
        try
        {
            if (mode == ImportMode.Create)
            {
                import = await app.WaitForScreen<ImportViewModel>();
                await app.WaitUntil(() => import.Display == ImportDisplay.QuickSelect, "the quick select screen");
                _ = app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)import.QuickImportCommand).ExecuteAsync(null));
            }
            else
            {
                // The import screen reads the file's single source and opens the record type selector for it (the
                // selector that opened the import flow closes first).
                await app.WaitUntil(() => navigator.GetNavigationStack().SkipWhile(p => p.BindingContext is not ImportViewModel)
                    .Any(p => p.BindingContext is RecordTypeSelectorViewModel), "the import screen's record type selector");
                var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
                import = await app.OnMainThread(() => Task.FromResult(navigator.GetNavigationStack().Select(p => p.BindingContext).OfType<ImportViewModel>().Single()));
                await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Text == "Point") == true, "the Point form offered");
                await app.OnMainThread(() =>
                {
                    selector.SelectableForms!.First(f => f.Text == "Point").SelectCommand.Execute(null);
                    return Task.CompletedTask;
                });
                await app.WaitUntil(() => import.Display == ImportDisplay.SourceConfig && import.SelectedSource?.TraitMaps.Count > 0, "the field mapping");
                await app.OnMainThread(() =>
                {
                    // What the Description row's field picker sets: the species field.
                    var description = import.SelectedSource!.TraitMaps.Single(m => m.TraitName == "Description");
                    description.SelectedField = description.SourceFields.Single(f => f.Name.Equals("species", StringComparison.OrdinalIgnoreCase));
                    map?.Invoke(import.SelectedSource!);
                    _ = import.ImportCommand.ExecuteAsync(null);
                    return Task.CompletedTask;
                });
            }

            await app.WaitUntil(() =>
            {
                if (navigator.GetNavigationStack().LastOrDefault()?.BindingContext is ImportPreviewViewModel preview && preview.ConfirmCommand.CanExecute(null))
                {
                    preview.ConfirmCommand.Execute(null);
                }
                return import.Message?.HasBeenHidden != false || import.Display == ImportDisplay.Issues;
            }, "the import done", TimeSpan.FromSeconds(60));
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }
        // Done with warnings (the empty field), the issues are shown: the user closes them.
        if (import.Display == ImportDisplay.Issues)
        {
            await app.OnMainThread(() => import.CloseCommand.ExecuteAsync(null));
        }

        var storage = app.Hosted.Services.Ioc.Get<IProjectManager>().ActiveStorage!;
        // Mapped: the Point form; Create: the record type made for the source, named after it.
        var name = mode == ImportMode.Mapped ? "Point" : recordType ?? Path.GetFileNameWithoutExtension(file);
        IReadOnlyList<Record> records = [];
        foreach (var type in (await storage.GetRootRecordTypes()).Where(t => t.Name.StartsWith(name)))
        {
            var found = await new RecordQuery { RecordTypeFilters = [type.Id] }.ExecuteAsync(storage);
            records = found.Count > records.Count ? found : records;
        }
        return records;
    }

    /// <summary>Each tree by name: its species in Description (none for Elm 2) and its point.</summary>
    internal static async Task AssertTrees(IReadOnlyList<Record> records)
    {
        var trees = new List<(string?, string?, double, double)>();
        foreach (var record in records)
        {
            var data = await record.FetchTraitData();
            var value = data.FirstOrDefault(d => d.Key.Trait.Name is "Description" or "species").Value;
            var description = string.IsNullOrEmpty(value?.DisplayText) ? string.Join(",", value?.AsStringValues() ?? []) : value.DisplayText;
            var point = ((GeoSpatialTraitData)data.Single(d => d.Key.Trait.DataType == DataType.GeoSpatial).Value).Value!;
            var xy = System.Text.Json.JsonDocument.Parse(point.GeoJson).RootElement.GetProperty("coordinates");
            trees.Add((record.Name, string.IsNullOrEmpty(description) ? null : description, Math.Round(xy[1].GetDouble(), 2), Math.Round(xy[0].GetDouble(), 2)));
        }
        Assert.Equal([("Ash 3", "Ash", 45.52, -73.62), ("Elm 2", null, 45.51, -73.61), ("Oak 1", "Oak", 45.50, -73.60)], trees.OrderBy(t => t.Item1));
    }
}
