/*
 * Drives the hosted app through two map scenarios. The first captures three identical lines and
 * opens their style page through a simulated shape tap, checking that "Apply to all" restyles
 * every line while a later single-record change touches only its own line. The second imports an
 * .mbtiles file through the host's file picker, ticks it on the layer sheet, and reopens the
 * project after switching to another one, checking that the offline layer is drawn exactly once
 * and that unticking and ticking hide and show it once each. The private helpers Layers, Tick and
 * Style wrap the navigation, and each test ends back on the home screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Tests.Host;

/// <summary>The map's shapes after a style change, its offline layer after a restart.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class MapStyleAndOfflineLayerTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_line_style_applied_to_all_from_the_record_sheet_is_carried_by_every_line_and_a_single_record_s_only_by_it()
    {
        // RecordFormTests is built on the same fixture only to reuse its project, capture and save
        // helpers.
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("57 style");
        // All three lines share these vertices, so only their labels tell them apart on the map.
        Point2D[] shape = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];
        foreach (var name in new[] { "Fence", "Wall", "Hedge" })
        {
            // CaptureOnMap draws the shape as a Line record and SaveAs names it; Back then returns
            // to the map for the next capture.
            await forms.SaveAs(await forms.CaptureOnMap(host, "Line", shape), name);
            await app.Back();
        }
        var map = host.MapViewModel!.Map;
        // Checks the loading flag as well as the count, so the lookups below do not run while the
        // map is still refreshing its geometry.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Count() == 3 && !map.IsLoading, "the three lines on the map");
        // Looks the shape up afresh on every call. Single throws if a label is missing or appears
        // twice, so each later check also confirms there is exactly one line per name.
        RecordScreenGeometry Shape(string name) => map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Single(g => g.Label == name);

        // Fence tapped, the record sheet's Style: the third colour, Dashed, width 6, Apply to all, OK: every line carries it.
        string? color = null;
        await Style(Shape("Fence"), page =>
        {
            // Colour swatches are the grids bound to a MenuItem with a colour and a gesture
            // recognizer. ElementAt(2) picks the third. It is returned rather than tapped here
            // because Style taps it through the app, the way a user would.
            var swatch = MenuSheetsAndScreensTests.Descendants(page).OfType<Grid>().Where(g => g.BindingContext is MenuItem { Color: not null } && g.GestureRecognizers.Count > 0).ElementAt(2);
            // Kept so the final check can compare each line's colour with the one the swatch
            // offered.
            color = ((MenuItem)swatch.BindingContext).Color;
            DesignerPagesTests.Pick(page, "Line style", StrokeStyle.Dashed);
            MenuSheetsAndScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Line width").Text = "6";
            // The first check box on the style page is taken to be "Apply to all".
            MenuSheetsAndScreensTests.Descendants(page).OfType<CheckBox>().First().IsChecked = true;
            return swatch;
        });
        // Compares colour, stroke style and width as one tuple. Width is written 6d because
        // StrokeThickness is compared as a double.
        await app.WaitUntil(() => new[] { "Fence", "Wall", "Hedge" }.All(n => (Shape(n).StyleData.Color, Shape(n).LineStyle, Shape(n).StrokeThickness) == (color, StrokeStyle.Dashed, 6d)), "every line restyled");

        // Wall's own style: width 2 alone: only Wall carries it.
        await Style(Shape("Wall"), page =>
        {
            MenuSheetsAndScreensTests.Descendants(page).OfType<Entry>().Single(e => e.Placeholder == "Line width").Text = "2";
            // Null means Style taps no swatch, so only the width changes.
            return null;
        });
        await app.WaitUntil(() => Shape("Wall").StrokeThickness == 2, "Wall at width 2");
        // Fence and Hedge must keep the width 6 from the earlier "Apply to all".
        Assert.Equal((6d, 6d), (Shape("Fence").StrokeThickness, Shape("Hedge").StrokeThickness));
        await app.BackToHome();
    }

    /// <summary>
    /// Checks that the offline layer ticked before a restart is restored without being added twice.
    /// </summary>
    [Fact]
    public async Task An_offline_map_ticked_before_a_restart_is_drawn_once_and_untick_and_tick_hide_and_show_it_once_each()
    {
        // The file's name is the text Tick later looks for on the layer sheet.
        var file = MapLayerSheetTests.WriteMbTiles("57-harbour.mbtiles");
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("57 offline");

        // Layers, Import layer (the picker handed the file), its box ticked.
        var sheet = await Layers();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "Import layer"));
        await app.WaitForScreen<ImportLayerViewModel>();
        var import = (await app.TopPage()).FindByName<Galsanex.Controls.ImportLayerList>("ImportReferenceLayerList");
        // The host's file picker is cast to its concrete type so the test can preset the path it
        // hands back.
        var picker = (Galsanex.Host.HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = file;
        try
        {
            // The import list's only button opens the picker, which returns the preset file.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(import).OfType<Button>().Single());
        }
        finally
        {
            // Cleared in finally so later picks in the shared app get no stale path, even if the
            // tap throws.
            picker.PickPath = null;
        }
        await Tick(sheet, true);
        await app.WaitUntil(() => host.MapViewModel!.Map.SelectedOfflineLayers.Count == 1, "the map drawn");
        // Closes the layer sheet, leaving the project on its map.
        await app.Back();

        // Another project, then this one again from its files: the map drawn once; untick: gone; tick: once.
        await app.CreateProject("57 other");
        var map = (await app.OpenWorkspace("57 offline")).MapViewModel!.Map;
        await app.WaitUntil(() => map.SelectedOfflineLayers.Count > 0, "the map restored");
        sheet = await Layers();
        // A fixed pause gives a duplicate layer time to be added. The wait above passes as soon as
        // any layer exists, so without this pause a second copy could arrive after the check.
        await Task.Delay(1000);
        Assert.Single(map.SelectedOfflineLayers);
        await Tick(sheet, false);
        await app.WaitUntil(() => map.SelectedOfflineLayers.Count == 0, "the map hidden");
        await Tick(sheet, true);
        await app.WaitUntil(() => map.SelectedOfflineLayers.Count == 1, "the map shown");
        // Same pause after re-ticking, so a second copy added late would fail Assert.Single.
        await Task.Delay(500);
        Assert.Single(map.SelectedOfflineLayers);
        await app.BackToHome();
    }

    /// <summary>The map view's Layers: the layer sheet, its offline maps listed.</summary>
    private async Task<MapLayerSelectorViewModel> Layers()
    {
        // Only the map view is needed here; MapView also returns the map control, which Style
        // uses.
        var (view, _) = await new MapShapesAndToolsTests(app).MapView();
        // The first visible Layers button is used, because a hidden button with the same text
        // could also be in the tree.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(view).OfType<Button>().First(b => b.Text == "Layers" && b.IsVisible));
        return await app.WaitForScreen<MapLayerSelectorViewModel>();
    }

    /// <summary>The sheet's box of the imported map (in its row's template view), as a tap sets it.</summary>
    private async Task Tick(MapLayerSelectorViewModel sheet, bool on)
    {
        // Waits for the sheet's offline options to list the imported file before looking for its
        // row.
        await app.WaitUntil(() => sheet.OfflineLayers?.Children?.OfType<OfflineLayerOption>().Any(o => o.Text == "57-harbour.mbtiles") == true, "57-harbour listed");
        await app.WaitForScreen<MapLayerSelectorViewModel>();
        var page = await app.TopPage();
        CheckBoxView? box = null;
        // A row's template view may have no content until it is built, so the search repeats until
        // a CheckBoxView appears inside a row bound to the harbour option.
        await app.WaitUntil(() => (box = MenuSheetsAndScreensTests.Descendants(page).OfType<DataTemplateView>()
            .Where(v => v.BindingContext is OfflineLayerOption { Text: "57-harbour.mbtiles" } && v.Content != null)
            .SelectMany(v => MenuSheetsAndScreensTests.Descendants(v.Content)).OfType<CheckBoxView>().FirstOrDefault()) != null, "57-harbour's box");
        await app.OnMainThread(() =>
        {
            // Sets IsChecked directly on the main thread, the value a tap on the box would set.
            box!.IsChecked = on;
            return Task.CompletedTask;
        });
    }

    /// <summary>The shape tapped, as the renderer reports it: the record sheet's Style; on the style page what <paramref name="set"/> sets (it may return a swatch to tap), OK; back on the map.</summary>
    private async Task Style(RecordScreenGeometry shape, Func<Page, View?> set)
    {
        // The map control is needed so the tap can be raised as if the renderer had reported it.
        var (_, smartMap) = await new MapShapesAndToolsTests(app).MapView();
        await app.OnMainThread(() =>
        {
            ((Galsanex.Views.Map.ISmartMapController)smartMap).SendGeometryTapped(shape);
            return Task.CompletedTask;
        });
        await app.WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "Style"));
        var style = await app.WaitForScreen<EditStyleViewModel>();
        // A non-null line style shows the page has loaded its values; changes made before that
        // could be overwritten.
        await app.WaitUntil(() => style.SelectedLineStyle != null, "the style page loaded");
        var page = await app.TopPage();
        // The set delegate changes controls, so it runs on the main thread; its result, a swatch
        // or null, comes back through Task.FromResult.
        var swatch = await app.OnMainThread(() => Task.FromResult(set(page)));
        if (swatch != null)
        {
            await app.Tap(swatch);
        }
        // OK is looked up on the page captured before set ran.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == "OK"));
        // Waits for the workspace host, the screen shown once the style page and record sheet are
        // closed.
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }
}
