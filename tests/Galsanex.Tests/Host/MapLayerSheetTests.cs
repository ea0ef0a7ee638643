/*
 * Drives a Basic project's map tab in four tests. One imports an MBTiles file through the layer
 * sheet and sees it listed after the project is reopened. One lists online base maps and loads
 * record type layers without losing captured records. One saves three points in a row across
 * several fresh projects, and one measures a distance from two map clicks. WriteMbTiles builds the
 * small offline map file that this class and MapShapesAndToolsTests import, while OpenLayerSheet,
 * Tap and Top are shared steps for reaching the sheet, pressing view buttons and reading the top
 * screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Host;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The map tab of a Basic project, as a user works it: the layer sheet its Layers button opens (offline maps, online
/// base maps, record types) and the records captured on it.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class MapLayerSheetTests(HostedAppFixture app)
{
    [Fact]
    public async Task An_mbtiles_map_imported_from_the_layer_sheet_is_listed_when_the_project_is_left_and_opened_again()
    {
        var file = WriteMbTiles("30-harbour.mbtiles");
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("30 offline");

        // Layers, Import, the reference layer import (the picker handed the file).
        var sheet = await OpenLayerSheet(host);
        await app.OnMainThread(() => sheet.ImportLayerCommand.ExecuteAsync(null));
        var import = await app.WaitForScreen<ImportLayerViewModel>();
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        // The host picker hands this path to the next pick; it is cleared in finally, so a later
        // test's pick never gets this file, even if the import throws.
        picker.PickPath = file;
        try
        {
            await app.OnMainThread(() => import.ImportReferenceLayerCommand.ExecuteAsync(null));
        }
        finally
        {
            picker.PickPath = null;
        }
        // The import has finished once its screen is no longer on top of the navigation stack.
        await app.WaitUntil(() => Top() is not ImportLayerViewModel, "the import screen closed");

        // Home, the project again: its workspace opens and its layer sheet lists the map.
        await app.BackToHome();
        // Going home and opening the project again means the listing checked below is read after a
        // fresh open of the project.
        host = await app.OpenWorkspace("30 offline");
        sheet = await OpenLayerSheet(host);
        await app.WaitUntil(() => sheet.OfflineLayers?.Children?.OfType<OfflineLayerOption>().Any(o => o.Text == "30-harbour.mbtiles") == true, "30-harbour listed");
        await app.BackToHome();
    }

    [Fact]
    public async Task The_layer_sheet_lists_online_base_maps_and_leaves_the_records_on_the_map_when_closed()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("30 layers");
        var map = host.MapViewModel!.Map;
        for (var i = 0; i < 3; i++)
        {
            // i / 100.0 spreads the points to 151.20, 151.21 and 151.22, so three distinct
            // features are expected.
            await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20 + i / 100.0, -33.85)), $"Post {i}");
            await app.Back();
            // Waiting for the workspace host after each Back keeps the next capture from starting
            // while the form is still on screen.
            await app.WaitForScreen<WorkspaceHostViewModel>();
        }
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 3, "three features on the map");

        var sheet = await OpenLayerSheet(host);
        await app.WaitUntil(() => sheet.OnlineLayers?.Children?.OfType<BaseMapLayerOption>().Any() == true, "online base maps listed");
        await app.WaitUntil(() => sheet.RecordTypeLayerOptions.OfType<AllRecordTypesLayerOption>().SingleOrDefault()?.IsLoaded == true, "the record type layers loaded");
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();

        // The record type layers' load ran the map's search: the three are still there.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 3 && !map.IsLoading, "three features on the map after the sheet closed");
        await app.BackToHome();
    }

    [Fact]
    public async Task Three_points_saved_in_a_row_are_all_on_the_map_in_each_of_several_runs()
    {
        var forms = new RecordFormTests(app);
        // Five fresh projects repeat the same save sequence, so a count short of three in any
        // single run fails the test.
        for (var run = 0; run < 5; run++)
        {
            var (host, _) = await forms.OpenNewBasicProject($"30 run {run}");
            var map = host.MapViewModel!.Map;
            for (var i = 0; i < 3; i++)
            {
                await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20 + i / 100.0, -33.85)), $"Well {i}");
                await app.Back();
                await app.WaitForScreen<WorkspaceHostViewModel>();
            }
            // A 20-second limit gives the map's search longer after three saves in quick
            // succession.
            await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 3 && !map.IsLoading, $"three features on the map in run {run}", TimeSpan.FromSeconds(20));
        }
        await app.BackToHome();
    }

    [Fact]
    public async Task A_distance_measured_from_the_map_view_over_two_taps_is_shown_on_it()
    {
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("30 measure");
        // The lookup runs on the main thread and comes back as a task through Task.FromResult;
        // TabContent is the content host on the top page.
        var view = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()
            .FindByName<Galsanex.Views.Controls.DataTemplateView>("TabContent")));
        await app.WaitUntil(() => view.Content is Galsanex.Views.Map.WorkspaceMapView, "the map tab's view");
        var mapView = (Galsanex.Views.Map.WorkspaceMapView)view.Content;

        // Measure, then Distance among the tools the measure view shows.
        await Tap(mapView, "Measure");
        var measure = MenuSheetsAndScreensTests.Descendants(mapView).OfType<Galsanex.Views.Map.MeasureView>().Single();
        await app.WaitUntil(() => measure.IsVisible && MenuSheetsAndScreensTests.Descendants(measure).OfType<Button>().Any(b => b.Text == "Distance"), "the measure tools");
        await Tap(measure, "Distance");

        // Two taps on the map, as its renderer reports them: 0.01° apart in latitude and longitude.
        var map = (Xamarin.Forms.Maps.Map)MenuSheetsAndScreensTests.Descendants(mapView).OfType<Galsanex.Views.Map.SmartMap>().Single();
        await app.OnMainThread(() =>
        {
            // Position takes latitude first. The clicks are 0.01° apart each way, about 1,112 m of
            // latitude and about 923 m of longitude at this latitude, about 1,445 m together,
            // which shows as 1.44 km.
            map.SendMapClicked(new Xamarin.Forms.Maps.Position(-33.85, 151.20));
            map.SendMapClicked(new Xamarin.Forms.Maps.Position(-33.86, 151.21));
            return Task.CompletedTask;
        });

        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(measure).OfType<Label>().Any(l => l.Text == "1.44 km"), "1.44 km on the measure view");
        await app.BackToHome();
    }

    /// <summary>A button of the view, by its text, as a tap runs it.</summary>
    private Task Tap(Element view, string text) => app.OnMainThread(() =>
    {
        // Runs the button's command directly with its parameter; Single throws unless exactly one
        // button has this text.
        var button = MenuSheetsAndScreensTests.Descendants(view).OfType<Button>().Single(b => b.Text == text);
        button.Command.Execute(button.CommandParameter);
        return Task.CompletedTask;
    });

    /// <summary>The map tab's Layers button.</summary>
    private async Task<MapLayerSelectorViewModel> OpenLayerSheet(WorkspaceHostViewModel host)
    {
        var tab = host.SelectableWorkspaces.OfType<WorkspaceMapViewModel>().Single();
        await app.OnMainThread(() => tab.ShowMapLayersCommand.ExecuteAsync(null));
        return await app.WaitForScreen<MapLayerSelectorViewModel>();
    }

    /// <summary>
    /// The binding context of the top page, or null when the navigation stack is empty.
    /// </summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;

    /// <summary>An MBTiles file: its metadata and one PNG tile over Sydney harbour at zoom 10.</summary>
    internal static string WriteMbTiles(string name)
    {
        // A fresh temporary folder on each call keeps files of the same name from clashing across
        // tests or runs.
        var path = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i30-mbtiles-").FullName, name);
        using var bitmap = new SkiaSharp.SKBitmap(256, 256);
        bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
        // A 256 by 256 image filled with one colour and encoded as PNG serves as the tile's bytes.
        var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        using var db = new SQLite.SQLiteConnection(path);
        db.Execute("CREATE TABLE metadata (name TEXT, value TEXT)");
        db.Execute("CREATE TABLE tiles (zoom_level INTEGER, tile_column INTEGER, tile_row INTEGER, tile_data BLOB)");
        // Name, format, type, zoom range and bounds are MBTiles metadata keys; the minzoom and
        // maxzoom of 10 match the single tile's zoom below.
        foreach (var (key, value) in new[] { ("name", "30-harbour"), ("format", "png"), ("type", "baselayer"), ("minzoom", "10"), ("maxzoom", "10"), ("bounds", "150.8203,-34.0162,151.1719,-33.7243") })
        {
            db.Execute("INSERT INTO metadata VALUES (?, ?)", key, value);
        }
        db.Execute("INSERT INTO tiles VALUES (10, 941, 627, ?)", png);
        return path;
    }
}
