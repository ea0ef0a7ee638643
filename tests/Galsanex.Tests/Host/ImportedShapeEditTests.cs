/*
 * Imports a KML file holding one line and one polygon into a new project. It moves one vertex of
 * each on the map, through the record sheet's Move and the feature's edit buttons. It then opens
 * another project and reopens this one, to check that both shapes come back from storage drawn
 * through the moved point. Finally it renames the area in its form and reads the saved extent
 * straight from the project's SQLite file, so the geometry is checked to survive an attribute edit
 * too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data.Import;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>An imported line's and area's geometry edited on the map.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ImportedShapeEditTests(HostedAppFixture app)
{
    [Fact]
    public async Task An_imported_line_and_area_each_get_a_vertex_moved_on_the_map_and_are_drawn_so_after_a_restart()
    {
        // Both placemarks share their first three coordinates, written longitude then latitude as
        // KML orders them; the polygon ring is closed by repeating its first point.
        var file = DataImportTests.Write("58-shapes.kml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <kml xmlns="http://www.opengis.net/kml/2.2"><Document id="d58"><description>Farm</description>
            <Placemark id="f58"><name>Fence 58</name><description>Wire</description><LineString><coordinates>151.20,-33.85 151.21,-33.85 151.21,-33.86</coordinates></LineString></Placemark>
            <Placemark id="p58"><name>Paddock 58</name><description>Grass</description><Polygon><outerBoundaryIs><LinearRing><coordinates>151.20,-33.85 151.21,-33.85 151.21,-33.86 151.20,-33.85</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
            </Document></kml>
            """);
        await app.CreateProject("58 kml");
        var host = await DataImportTests.OpenWorkspace(app, "58 kml");
        // + > Import, Create (the quick import): a record type for the line, one for the area.
        await DataImportTests.Import(app, host, file, ImportMode.Create);
        await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.OnMainThread(() => host.SetCurrentWorkspace(host.SelectableWorkspaces.OfType<WorkspaceMapViewModel>().Single()));
        var map = host.MapViewModel!.Map;
        // Looks the shape up by label in the current search result on every call and returns null
        // until it is there; it reads the local map, so it follows map when that is reassigned
        // after the reopen.
        RecordScreenGeometry? Shape(string name) => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().SingleOrDefault(g => g.Label == name);
        await app.WaitUntil(() => Shape("Fence 58") != null && Shape("Paddock 58") != null && !map.IsLoading, "the line and the area on the map");

        // Each tapped (the record sheet), its Move; the map panned, the feature buttons' Move (the last vertex), Finish.
        foreach (var name in new[] { "Fence 58", "Paddock 58" })
        {
            var (_, smartMap) = await new MapShapesAndToolsTests(app).MapView();
            await app.OnMainThread(() =>
            {
                ((Galsanex.Views.Map.ISmartMapController)smartMap).SendGeometryTapped(Shape(name)!);
                return Task.CompletedTask;
            });
            await app.WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
            await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "Move"));
            await app.WaitUntil(() => map.ActiveMapFeature?.MappingButtons != null, name + "'s edit buttons");
            var buttons = map.ActiveMapFeature!.MappingButtons!;
            await app.OnMainThread(() =>
            {
                // The centre is set before Move runs, in the same main-thread call; the later
                // checks look for exactly this point, 151.23,-33.87, among each shape's vertices.
                map.CenterPoint = new Point2D(151.23, -33.87);
                // Cast to IAsyncRelayCommand so ExecuteAsync can be awaited, so the move has
                // finished before Finish runs.
                return ((IAsyncRelayCommand)buttons.OfType<MovePointButton>().Single().SelectCommand).ExecuteAsync(null);
            });
            await app.OnMainThread(() => ((IAsyncRelayCommand)buttons.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null));
            // Finish ends the edit by clearing the active feature; the next pass must not start
            // while one is still active.
            await app.WaitUntil(() => map.ActiveMapFeature == null, name + "'s edit finished");
            // The edited record selected again: its sheet, closed.
            await app.BackFromRecordSheet();
        }

        // Another project, then this one again from its files: both drawn through the moved vertex.
        await app.CreateProject("58 other");
        // Reopening reads the project from its files; the new map replaces the old one, and Shape
        // now searches it.
        map = (await DataImportTests.OpenWorkspace(app, "58 kml")).MapViewModel!.Map;
        await app.WaitUntil(() => Shape("Fence 58") != null && Shape("Paddock 58") != null && !map.IsLoading, "the line and the area on the map again");
        foreach (var name in new[] { "Fence 58", "Paddock 58" })
        {
            // A line's vertices are its points; anything else is taken as a polygon, and its first
            // ring is checked. Coordinates are rounded to two places so floating error cannot miss
            // the match.
            IEnumerable<Point2D> points = Shape(name)!.Geometry is Line3D line ? line.Points : ((Polygon3D)Shape(name)!.Geometry!).Rings[0];
            Assert.Contains((151.23, -33.87), points.Select(p => (Math.Round(p.X, 2), Math.Round(p.Y, 2))));
        }

        // The area's form (the sheet's View, Edit), renamed and saved: its stored extent stays where it was drawn.
        var (_, mapView) = await new MapShapesAndToolsTests(app).MapView();
        await app.OnMainThread(() =>
        {
            ((Galsanex.Views.Map.ISmartMapController)mapView).SendGeometryTapped(Shape("Paddock 58")!);
            return Task.CompletedTask;
        });
        await app.WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "View"));
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        // View opens the record in its own workspace host; the wait is for a top page whose record
        // details name the area.
        await app.WaitUntil(() => navigator.GetNavigationStack().Last().BindingContext is WorkspaceHostViewModel { RecordDetails.Record.Name: "Paddock 58" }, "the area's workspace");
        var details = (WorkspaceHostViewModel)navigator.GetNavigationStack().Last().BindingContext;
        await app.OnMainThread(() => details.RecordDetails!.EditCommand.ExecuteAsync(null));
        await app.WaitForScreen<EditRecordViewModel>();
        var form = await app.TopPage();
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(form).OfType<Editor>().Any(e => e.Text == "Paddock 58"), "the area's name on its form");
        // Task.FromResult wraps the assignment so the edit runs on the main thread, as
        // OnMainThread expects a task.
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(form).OfType<Editor>().First(e => e.Text == "Paddock 58").Text = "Paddock 58b"));
        await app.Tap(form.FindByName<Galsanex.Views.Controls.IconButton>("SaveBtn"));
        // The project's database file is found through its entry in the home screen's list.
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "58 kml").DbFilePath;
        await app.WaitUntil(() => Extent(database, "Paddock 58b") != null, "the renamed area saved");
        // With the moved vertex at 151.23,-33.87 and the others at 151.20 or 151.21 and -33.85 or
        // -33.86, min x is 151.2, min y -33.87, max x 151.23 and max y -33.85; SQLite prints the
        // rounded 151.20 as 151.2.
        Assert.Equal("151.2 -33.87 151.23 -33.85", Extent(database, "Paddock 58b"));
        await app.BackToHome();
    }

    /// <summary>The stored extent (min x, min y, max x, max y, rounded to 2 places) of the record with this name.</summary>
    private static string? Extent(string database, string name)
    {
        using var db = new SQLite.SQLiteConnection(database);
        // Returns null while no row has this name, as when the save has not landed yet;
        // SingleOrDefault throws if two rows share it.
        return db.QueryScalars<string>("SELECT round(minX, 2) || ' ' || round(minY, 2) || ' ' || round(maxX, 2) || ' ' || round(maxY, 2) FROM galsanex_record WHERE name = ?", name).SingleOrDefault();
    }
}
