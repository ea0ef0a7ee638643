/*
 * Drives the map tab through its own buttons and through the SmartMap renderer events that
 * ISmartMapController sends. The tests cover shapes reaching the map's item sources and labels, a
 * tapped line opening the record sheet, a cluster tap selecting its shapes, and rectangle
 * multi-select. They also cover Search here narrowing results to the viewport, My position
 * centring on a connected receiver, distance and path measuring with a unit change, and an MBTiles
 * import from the Layers button. Each test builds records with RecordFormTests, reads the view and
 * map through MapView, and waits on view model state, since the map's searches finish in the
 * background.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Map;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The map tab's shapes, taps and tools, through the map view's own controls and its map's renderer events.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class MapShapesAndToolsTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_point_a_line_and_an_area_are_in_the_map_s_items_a_tapped_line_opens_in_the_record_sheet_and_a_cluster_tap_selects_its_shapes()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("52 shapes");
        // The same three vertices serve as the line and, for Area, as the polygon outline.
        Point2D[] shape = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];
        await forms.SaveAs(await forms.CaptureOnMap(host, "Line", shape), "Fence");
        await app.Back();
        await forms.SaveAs(await forms.CaptureOnMap(host, "Area", shape), "Paddock");
        await app.Back();
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.22, -33.87)), "Gate");
        await app.Back();
        var (view, map) = await MapView();
        var vm = host.MapViewModel!.Map;
        await app.WaitUntil(() => vm.AllCurrentSearchGeometry.Count() == 3 && !vm.IsLoading, "the three records on the map");
        // Single throws unless exactly one shape in the current search result has this label.
        RecordScreenGeometry Shape(string name) => vm.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single(g => g.Label == name);

        // The point source is checked with Contains, the line and polygon sources with Single, so
        // exactly one line and one area must reach the map.
        await app.WaitUntil(() => map.PointItemsSource.Contains(Shape("Gate")) && map.PolylineItemsSource.Single() == Shape("Fence")
            && map.PolygonItemsSource.Single() == Shape("Paddock"), "the point, the line and the area in the map's item sources");
        // The map view's cluster source is the very collection the view model holds.
        Assert.Same(vm.Clusters, map.ClusterItemsSource);

        // The renderer reports the viewport around them: the line's and the area's labels are drawn.
        await app.OnMainThread(() =>
        {
            // The box runs from latitude -33.88 to -33.84 and longitude 151.19 to 151.23, which
            // holds all three shapes; SendViewportChanged then tells the map, as a pan would.
            map.ViewportBounds = new GeographicBoundingBox(-33.88, 151.19, -33.84, 151.23);
            ((ISmartMapController)map).SendViewportChanged();
            return Task.CompletedTask;
        });
        await app.WaitUntil(() => map.LabelItemsSource.Contains(Shape("Fence")) && map.LabelItemsSource.Contains(Shape("Paddock")), "the line's and the area's labels in the map's label items");

        // The line tapped, as the renderer reports it: the map's record sheet shows it.
        await app.OnMainThread(() =>
        {
            ((ISmartMapController)map).SendGeometryTapped(Shape("Fence"));
            return Task.CompletedTask;
        });
        var sheet = await app.WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
        // The sheet holds the same geometry instance that was tapped.
        Assert.Same(Shape("Fence"), sheet.ScreenGeometryData);
        var page = await app.TopPage();
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(page).OfType<Label>().Any(l => l.Text == "Fence"), "Fence on the record sheet");
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();

        // The point and the area tapped together: the cluster's click selects both.
        await app.OnMainThread(() =>
        {
            ((ISmartMapController)map).SendClusterTapped([Shape("Gate"), Shape("Paddock")]);
            return Task.CompletedTask;
        });
        // Only the two shapes passed to the cluster tap become selected; Fence stays unselected.
        await app.WaitUntil(() => Shape("Gate").IsSelected && Shape("Paddock").IsSelected && !Shape("Fence").IsSelected, "Gate and Paddock selected");
        await app.BackToHome();
    }

    [Fact]
    public async Task A_rectangle_drawn_in_multi_select_selects_the_two_points_it_covers()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("52 select");
        foreach (var (x, name) in new[] { (151.20, "Well A"), (151.21, "Well B"), (151.30, "Well C") })
        {
            await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(x, -33.85)), name);
            await app.Back();
        }
        var (view, map) = await MapView();
        var vm = host.MapViewModel!.Map;
        await app.WaitUntil(() => vm.AllCurrentSearchGeometry.Count() == 3 && !vm.IsLoading, "the three wells on the map");

        await Tap(view, "Select");
        await Tap(view, "Rectangle");
        // The rectangle runs from -33.84,151.19 to -33.86,151.22 (latitude, longitude): at -33.85,
        // Well A at 151.20 and Well B at 151.21 fall inside and Well C at 151.30 does not.
        await Touch(map, (TouchMotionType.Start, -33.84, 151.19), (TouchMotionType.Move, -33.85, 151.20), (TouchMotionType.End, -33.86, 151.22));

        await app.WaitUntil(() => string.Join(",", vm.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Where(g => g.IsSelected).Select(g => g.Label).Order()) == "Well A,Well B",
            "Well A and Well B selected");
        await Tap(view, "Done selecting");
        // Done selecting clears every selection, not only the two wells.
        await app.WaitUntil(() => !vm.AllCurrentSearchGeometry.Any(g => g.IsSelected), "the selection cleared");
        await app.BackToHome();
    }

    [Fact]
    public async Task Search_here_keeps_the_records_in_view_and_my_position_centres_the_map_on_the_receiver()
    {
        // await using disconnects the receiver when the test ends, even when it fails.
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("52 here");
        foreach (var (x, name) in new[] { (151.20, "Post A"), (151.21, "Post B"), (151.30, "Post C") })
        {
            await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(x, -33.85)), name);
            await app.Back();
        }
        var (view, map) = await MapView();
        var vm = host.MapViewModel!.Map;
        await app.WaitUntil(() => vm.AllCurrentSearchGeometry.Count() == 3 && !vm.IsLoading, "the three posts on the map");

        // The renderer reports the viewport around A and B, then Search here.
        await app.OnMainThread(() =>
        {
            // Longitudes 151.19 to 151.22 cover Post A and Post B; Post C at 151.30 lies outside,
            // so Search here leaves it out.
            map.ViewportBounds = new GeographicBoundingBox(-33.86, 151.19, -33.84, 151.22);
            ((ISmartMapController)map).SendViewportChanged();
            return Task.CompletedTask;
        });
        await Tap(view, "Search here");
        await app.WaitUntil(() => !vm.IsLoading && string.Join(",", vm.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Select(g => g.Label).Order()) == "Post A,Post B",
            "only Post A and Post B on the map");

        // With the receiver connected, the project again, then My position.
        await app.ConnectReceiver();
        await app.BackToHome();
        // The project is opened again after the receiver connects, and the next wait needs the
        // map's current location before My position is tapped.
        host = await app.OpenWorkspace("52 here");
        (view, _) = await MapView();
        vm = host.MapViewModel!.Map;
        await app.WaitUntil(() => vm.CurrentLocation != null, "the receiver's position on the map");
        await Tap(view, "My position");
        // Both coordinates are rounded to three places before comparing, since the centre is held
        // as doubles.
        await app.WaitUntil(() => vm.CenterPoint is { } c && Math.Round(c.Y, 3) == 45.5 && Math.Round(c.X, 3) == -122.25, "the map centred on the receiver");
        await app.BackToHome();
    }

    [Fact]
    public async Task A_distance_is_shown_in_feet_after_the_unit_change_and_a_path_traced_by_touches_gives_its_length()
    {
        await new RecordFormTests(app).OpenNewBasicProject("52 measure");
        var (view, map) = await MapView();
        var measure = MenuSheetsAndScreensTests.Descendants(view).OfType<MeasureView>().Single();
        var headline = MenuSheetsAndScreensTests.Descendants(measure).OfType<Label>().First();

        await Tap(view, "Measure");
        await Tap(measure, "Distance");
        await app.OnMainThread(() =>
        {
            map.SendMapClicked(new Position(-33.85, 151.20));
            map.SendMapClicked(new Position(-33.86, 151.21));
            return Task.CompletedTask;
        });
        // The same two clicks as in the two-tap measuring test, about 1,445 m apart, show as 1.44
        // km.
        await app.WaitUntil(() => headline.Text == "1.44 km", "1.44 km");

        // The units button (its text the units' summary), Length, Feet.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(measure).OfType<Button>().Single(b => b.Text.Contains(" · ")));
        await Tap(measure, "Length");
        await Tap(measure, "Feet");
        await app.WaitUntil(() => headline.Text.EndsWith(" ft"), "the distance in feet");
        // 1,445 m divided by 0.3048 m per foot is about 4,741 ft, which lies inside the allowed
        // range.
        Assert.InRange(Feet(headline), 4700, 4750);
        await Tap(measure, "Clear");
        await app.WaitUntil(() => string.IsNullOrEmpty(headline.Text), "the measurement cleared");

        // The tool picker again, Path, then a trace over three touches: 0.01° of longitude, then 0.01° of latitude.
        await Tap(view, "Measure");
        await Tap(measure, "Path");
        // Start, Move and End give three points; the label check below waits for Points: 3 before
        // the length is read.
        await Touch(map, (TouchMotionType.Start, -33.85, 151.20), (TouchMotionType.Move, -33.85, 151.21), (TouchMotionType.End, -33.86, 151.21));
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(measure).OfType<Label>().Any(l => l.FormattedText?.ToString() == "Points: 3")
            && headline.Text.EndsWith(" ft"), "the traced path's length");
        // About 925 m east, then 1,110 m south: about 6,680 ft.
        Assert.InRange(Feet(headline), 6600, 6750);
        await Tap(measure, "Exit");
        await app.BackToHome();
    }

    [Fact]
    public async Task Layers_import_layer_adds_an_mbtiles_map_to_the_layer_sheet()
    {
        var file = MapLayerSheetTests.WriteMbTiles("52-harbour.mbtiles");
        await new RecordFormTests(app).OpenNewBasicProject("52 import");
        var (view, _) = await MapView();

        await Tap(view, "Layers");
        var sheet = await app.WaitForScreen<MapLayerSelectorViewModel>();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "Import layer"));
        await app.WaitForScreen<ImportLayerViewModel>();
        var import = (await app.TopPage()).FindByName<Galsanex.Controls.ImportLayerList>("ImportReferenceLayerList");
        var picker = (Galsanex.Host.HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = file;
        try
        {
            await app.Tap(MenuSheetsAndScreensTests.Descendants(import).OfType<Button>().Single());
            await app.WaitUntil(() => sheet.OfflineLayers?.Children?.OfType<OfflineLayerOption>().Any(o => o.Text == "52-harbour.mbtiles") == true, "52-harbour listed");
        }
        finally
        {
            picker.PickPath = null;
        }
        await app.BackToHome();
    }

    /// <summary>
    /// Drops the last three characters, the " ft" unit, then parses with the current culture and
    /// NumberStyles.Number, so a thousands separator in a figure over 1,000 is accepted.
    /// </summary>
    private static double Feet(Label label) =>
        double.Parse(label.Text[..^3], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The workspace's map tab view and its map.</summary>
    internal async Task<(WorkspaceMapView View, SmartMap Map)> MapView()
    {
        // TabContent is the top page's tab host; the wait holds until its content is the map view.
        var tab = (await app.TopPage()).FindByName<Galsanex.Views.Controls.DataTemplateView>("TabContent");
        await app.WaitUntil(() => tab.Content is WorkspaceMapView, "the map tab's view");
        var view = (WorkspaceMapView)tab.Content;
        // Single throws unless the view holds exactly one SmartMap.
        return (view, MenuSheetsAndScreensTests.Descendants(view).OfType<SmartMap>().Single());
    }

    /// <summary>The view's button with this text, tapped.</summary>
    private async Task Tap(Element view, string text)
    {
        Button? button = null;
        // The assignment inside the condition keeps the first visible button with this text, so
        // hidden buttons with the same text are skipped and the tap waits until one shows.
        await app.WaitUntil(() => (button = MenuSheetsAndScreensTests.Descendants(view).OfType<Button>().FirstOrDefault(b => b.Text == text && b.IsVisible)) != null, $"the {text} button");
        await app.Tap(button!);
    }

    /// <summary>Touches on the map, as its renderer sends them (latitude, longitude).</summary>
    private Task Touch(SmartMap map, params (TouchMotionType Type, double Latitude, double Longitude)[] touches) => app.OnMainThread(() =>
    {
        // Each touch goes through SendMapTouch in the order given, all inside one main-thread
        // call, so Start, Move and End arrive as one gesture.
        foreach (var (type, latitude, longitude) in touches)
        {
            ((ISmartMapController)map).SendMapTouch(new MapTouchEventArgs(new Position(latitude, longitude), type, 5));
        }
        return Task.CompletedTask;
    });
}
