/*
 * Captures and imports points, lines and areas in new projects, then drives the map as its
 * renderer and buttons would, checking the record sheet's Move button and moving or dragging an
 * area's corner. Sheet sends a geometry tap and returns the sheet's Move button; the corner test
 * taps it, pans the map centre, runs the Move point button and Finish. The stored ring is read
 * back from the database's GeoJSON by Ring and checked by AssertTriangle, then checked again from
 * the reopened project's map geometry. Triangle supplies the corners used for capture, in the KML
 * and in the expected rings.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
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

/// <summary>Move on an area's map sheet; an area's corner moved keeps its corners.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ShapeMoveTests(HostedAppFixture app)
{
    /// <summary>
    /// X is longitude and Y latitude; the same three corners are written into the KML below and
    /// subtracted in AssertTriangle, so changing one needs the others changed.
    /// </summary>
    private static readonly Point2D[] Triangle = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];

    [Fact]
    public async Task A_point_s_a_line_s_and_an_area_s_map_sheet_show_Move()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("62 move");
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", Triangle[0]), "Gate");
        await app.Back();
        await forms.SaveAs(await forms.CaptureOnMap(host, "Line", Triangle), "Fence");
        await app.Back();
        await forms.SaveAs(await forms.CaptureOnMap(host, "Area", Triangle), "Paddock");
        await app.Back();
        var map = host.MapViewModel!.Map;
        // All three records must be drawn and loading finished before any tap, since Sheet finds
        // each shape by label with Single.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 3 && !map.IsLoading, "the three records on the map");
        foreach (var name in new[] { "Gate", "Fence", "Paddock" })
        {
            Assert.True((await Sheet(map, name)).IsVisible, name + "'s Move shown");
            // Going back from each sheet and waiting for the workspace lets the next shape tap
            // reach the map.
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
        }
        await app.BackToHome();
    }

    [Fact]
    public async Task A_captured_and_an_imported_triangle_with_a_corner_moved_are_saved_as_triangles_through_the_moved_corner()
    {
        var forms = new RecordFormTests(app);
        var (host, database) = await forms.OpenNewBasicProject("62 corner");
        await forms.SaveAs(await forms.CaptureOnMap(host, "Area", Triangle), "Paddock 62");
        await app.Back();
        // The KML ring repeats its first corner to close, so the imported record starts as the
        // same triangle as the captured one.
        var file = DataImportTests.Write("62-area.kml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <kml xmlns="http://www.opengis.net/kml/2.2"><Document id="d62">
            <Placemark id="p62"><name>Field 62</name><Polygon><outerBoundaryIs><LinearRing><coordinates>151.20,-33.85 151.21,-33.85 151.21,-33.86 151.20,-33.85</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>
            </Document></kml>
            """);
        await DataImportTests.Import(app, host, file, ImportMode.Create);
        await app.WaitForScreen<WorkspaceHostViewModel>();
        // The map workspace is made current so the map read below is the one drawing both areas.
        await app.OnMainThread(() => host.SetCurrentWorkspace(host.SelectableWorkspaces.OfType<WorkspaceMapViewModel>().Single()));
        var map = host.MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 2 && !map.IsLoading, "the two areas on the map");

        // Each tapped: its sheet's Move (shown); the map panned, the feature buttons' Move (the last corner), Finish.
        foreach (var name in new[] { "Paddock 62", "Field 62" })
        {
            var move = await Sheet(map, name);
            Assert.True(move.IsVisible, name + "'s Move shown");
            await app.Tap(move);
            await app.WaitUntil(() => map.ActiveMapFeature?.MappingButtons != null, name + "'s edit buttons");
            var buttons = map.ActiveMapFeature!.MappingButtons!;
            await app.OnMainThread(() =>
            {
                // The centre is set to 151.23, -33.87 before Move runs, the corner AssertTriangle
                // expects as the only new point.
                map.CenterPoint = new Point2D(151.23, -33.87);
                return ((IAsyncRelayCommand)buttons.OfType<MovePointButton>().Single().SelectCommand).ExecuteAsync(null);
            });
            await app.OnMainThread(() => ((IAsyncRelayCommand)buttons.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null));
            // ActiveMapFeature clearing marks the edit as finished before the sheet is left.
            await app.WaitUntil(() => map.ActiveMapFeature == null, name + "'s edit finished");
            await app.BackFromRecordSheet();
            // The stored ring (in either direction): two corners kept, the moved one, and the first again.
            AssertTriangle(Ring(database, name));
        }

        // Another project, then this one again from its files: both drawn as triangles through the moved corner.
        await app.CreateProject("62 other");
        // Switching to another project and reopening this one shows the geometry read back from
        // its files rather than what stayed in memory.
        map = (await DataImportTests.OpenWorkspace(app, "62 corner")).MapViewModel!.Map;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 2 && !map.IsLoading, "the two areas on the map again");
        // The geometry may be 3D or 2D; either ring is rounded to two places so a value such as
        // 151.2300001 compares as "151.23".
        Assert.All(map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>(), shape => AssertTriangle(
            (shape.Geometry is Polygon3D p3 ? p3.Rings[0].Cast<Point2D>() : ((Polygon2D)shape.Geometry!).Rings[0]).Select(p => $"{Math.Round(p.X, 2)} {Math.Round(p.Y, 2)}").ToArray()));
        await app.BackToHome();
    }

    [Fact]
    public async Task An_area_s_first_corner_dragged_onto_its_third_moves_the_first_and_keeps_the_ring_closed()
    {
        await app.CreateProject("77 drag");
        var host = await app.OpenWorkspace("77 drag");
        var feature = await app.StartMapping(host, "Area");
        var map = host.MapViewModel!.Map;
        foreach (var corner in Triangle)
        {
            await app.OnMainThread(() =>
            {
                map.CenterPoint = corner;
                return ((IAsyncRelayCommand)feature.MappingButtons!.OfType<AddPointButton>().Single().SelectCommand).ExecuteAsync(null);
            });
        }
        // Each AddPointButton run, with the centre on one corner, adds one point, so three runs
        // give the three corners.
        await app.WaitUntil(() => feature.CapturedPointGeometries.Count == 3, "the three corners");

        // The first corner dragged as the map's touch drag drags it, onto the third corner.
        await app.OnMainThread(() =>
        {
            // The new position (151.21, -33.86) is the third corner, so the first and third points
            // coincide.
            feature.CapturedPointGeometries[0].DragVertexToPoint(new Point2D(151.21, -33.86));
            return Task.CompletedTask;
        });
        // The first point now equals the third, the second is unchanged, and the closing fourth
        // point follows the moved first, so the ring stays closed.
        Assert.Equal(["151.21 -33.86", "151.21 -33.85", "151.21 -33.86", "151.21 -33.86"],
            ((Polygon2D)feature.ActiveGeometry!.Geometry!).Rings[0].Select(p => $"{p.X} {p.Y}"));
    }

    /// <summary>The shape with this label tapped, as the renderer reports it: the record sheet's Move button.</summary>
    private async Task<Button> Sheet(EditableWorkspaceMap map, string name)
    {
        // MapView supplies the rendered map control, whose controller interface reports the tap as
        // the renderer would.
        var (_, smartMap) = await new MapShapesAndToolsTests(app).MapView();
        await app.OnMainThread(() =>
        {
            ((Galsanex.Views.Map.ISmartMapController)smartMap).SendGeometryTapped(map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single(g => g.Label == name));
            return Task.CompletedTask;
        });
        await app.WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
        // Single fails when the sheet shows no Move button or more than one.
        return MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "Move");
    }

    /// <summary>A closed ring of three corners, one of them the moved corner, the others the triangle's.</summary>
    private static void AssertTriangle(string[] ring)
    {
        // A closed triangle ring has 4 points, its last equal to its first, and 3 distinct points;
        // the order is never compared, so either direction passes.
        Assert.Equal((4, ring[0], 3), (ring.Length, ring[^1], ring.Distinct().Count()));
        // Except removes the two kept corners, leaving just the moved one; a ring with no moved
        // corner, or two, gives a different list.
        Assert.Equal(["151.23 -33.87"], ring.Except(Triangle.Select(t => $"{t.X} {t.Y}")));
    }

    /// <summary>The stored ring's points (x y, rounded to 2 places) of the record with this name, read from its trait data's GeoJSON.</summary>
    private static string[] Ring(string database, string name)
    {
        // The project database file is opened directly, so the check reads what was stored rather
        // than the app's state.
        using var db = new SQLite.SQLiteConnection(database);
        var data = db.QueryScalars<string>("SELECT traitData FROM galsanex_record WHERE name = ?", name).Single();
        // The pattern takes each innermost bracketed pair, e.g. "[151.2300001, -33.87]" becomes
        // "151.23 -33.87"; a third number inside the brackets is skipped by the part before the
        // closing bracket.
        return Regex.Matches(data, @"\[(-?[\d.]+),\s*(-?[\d.]+)[^\[\]]*\]").Select(m => $"{Math.Round(double.Parse(m.Groups[1].Value), 2)} {Math.Round(double.Parse(m.Groups[2].Value), 2)}").ToArray();
    }
}
