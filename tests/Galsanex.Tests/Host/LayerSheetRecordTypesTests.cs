/*
 * Two tests drive the hosted app through the map's layer sheet, sharing one running app through
 * the fixture collection. Each builds a new Basic project with RecordFormTests, saves records
 * captured on the map, and waits for the throttled search to finish. It then opens the layer sheet
 * and sets record type selections on the main thread, as their bindings would. The first checks
 * the map's labels and the column selector after each change. The second checks select-all after
 * one column was chosen. Both end on the home screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Record types ticked on and off on the map's layer sheet.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class LayerSheetRecordTypesTests(HostedAppFixture app)
{
    [Fact]
    public async Task Record_types_ticked_on_and_off_in_the_layer_sheet_show_and_hide_their_records_and_the_columns_follow()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("37 layers");
        await forms.SaveAs(await forms.CaptureOnMap(host, "Line", new(151.20, -33.85), new(151.21, -33.85)), "Fence");
        await app.Back();
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20, -33.85)), "Gate");
        await app.Back();
        var map = host.MapViewModel!.Map;
        var columns = map.SearchViewModel.ColumnsSelector;
        // The search that the saves ask for (throttled) has run: a filter changed while a search runs is not searched.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 2, "both records on the map");
        // IsSearching can still be false before the throttle lets the search start, so waiting
        // twice the throttle time keeps the next wait from passing before that search has begun.
        await Task.Delay(SearchViewModel.DataChangedThrottleTime * 2);
        await app.WaitUntil(() => !map.SearchViewModel.IsSearching && !map.IsLoading, "the map's search done");

        // Layers; the record type layers loaded.
        await app.OnMainThread(() => host.SelectableWorkspaces.OfType<WorkspaceMapViewModel>().Single().ShowMapLayersCommand.ExecuteAsync(null));
        var sheet = await app.WaitForScreen<MapLayerSelectorViewModel>();
        var group = sheet.RecordTypeLayerOptions.OfType<AllRecordTypesLayerOption>().Single();
        await app.WaitUntil(() => group.IsLoaded, "the record type layers loaded");
        // Keyed by layer text, so the Basic template's "Point" and "Line" types are looked up by
        // name, and two layers with the same text would make ToDictionary throw.
        var layers = group.Children!.OfType<RecordTypeLayerOption>().ToDictionary(o => o.Text!);

        var errors = new StringWriter();
        var stderr = Console.Error;
        // Standard error is collected during the toggles so that anything reported as unhandled
        // there fails the test. It is synchronized because the writes may come from other threads,
        // and the finally block restores the old writer even when a wait times out.
        Console.SetError(TextWriter.Synchronized(errors));
        try
        {
            // Expected columns follow the ticked types. With only Point ticked, Location is
            // listed, and with only Line ticked, Line Geometry is. With both ticked, neither of
            // those is listed.
            foreach (var (type, on, shown, shownColumns) in new[]
            {
                ("Point", true, "Gate", "Date/Time,Name,Description,Location,Attachments"),
                ("Line", true, "Fence,Gate", "Date/Time,Name,Description,Attachments"),
                ("Point", false, "Fence", "Date/Time,Name,Description,Line Geometry,Attachments"),
                // The last type ticked off: nothing is shown, and no type gives columns.
                ("Line", false, "", null),
                ("Point", true, "Gate", "Date/Time,Name,Description,Location,Attachments"),
            })
            {
                // The layer's check box, as its binding sets it.
                await app.OnMainThread(() =>
                {
                    layers[type].IsSelected = on;
                    return Task.CompletedTask;
                });
                // Labels are sorted so map order does not matter, and a null AvailableColumns is
                // compared as null, matching the row that expects no columns.
                await app.WaitUntil(() => !map.IsLoading
                    && string.Join(",", map.AllCurrentSearchGeometry.OfType<RecordScreenGeometry>().Select(g => g.Label).Order()) == shown
                    && (columns.AvailableColumns is null ? null : string.Join(",", columns.AvailableColumns.Select(c => c.Name))) == shownColumns,
                    $"{type} ticked {(on ? "on" : "off")}: [{shown}] on the map, columns [{shownColumns}]");
            }
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.DoesNotContain("Unhandled", errors.ToString());
        await app.BackToHome();
    }

    [Fact]
    public async Task Select_all_columns_after_one_was_chosen_gives_the_search_every_column()
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("77 columns");
        await forms.SaveAs(await forms.CaptureOnMap(host, "Point", new Point2D(151.20, -33.85)), "Gate");
        await app.Back();
        var map = host.MapViewModel!.Map;
        var search = map.SearchViewModel;
        var columns = search.ColumnsSelector;
        // Columns shown, as a related table's search shows them.
        search.CanShowColumnSelector = true;
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 1, "Gate on the map");
        await Task.Delay(SearchViewModel.DataChangedThrottleTime * 2);
        await app.WaitUntil(() => !search.IsSearching && !map.IsLoading, "the map's search done");

        // Point ticked on in the layer sheet, its Name column chosen; then select all.
        await app.OnMainThread(() => host.SelectableWorkspaces.OfType<WorkspaceMapViewModel>().Single().ShowMapLayersCommand.ExecuteAsync(null));
        var group = (await app.WaitForScreen<MapLayerSelectorViewModel>()).RecordTypeLayerOptions.OfType<AllRecordTypesLayerOption>().Single();
        await app.WaitUntil(() => group.IsLoaded, "the record type layers loaded");
        // Task.FromResult wraps the assignment so it runs inside the Task-returning main-thread
        // call.
        await app.OnMainThread(() => Task.FromResult(group.Children!.OfType<RecordTypeLayerOption>().Single(o => o.Text == "Point").IsSelected = true));
        await app.WaitUntil(() => columns.AvailableColumns?.Any(c => c.Name == "Name") == true, "Point's columns");
        await app.OnMainThread(() => Task.FromResult(columns.AvailableColumns!.Single(c => c.Name == "Name").IsSelected = true));
        // One selected column confirms that the Name choice reached the search before select-all,
        // so the assertion tests select-all after a single choice.
        await app.WaitUntil(() => search.SelectedColumns?.Length == 1, "the Name column");
        await app.OnMainThread(() => columns.SelectAll());
        // Description was never chosen by hand, so finding it shows that select-all reached the
        // search's selected columns.
        Assert.Contains("Description", search.SelectedColumns!.Select(h => h.Trait?.Name));
        search.CanShowColumnSelector = false;
        await app.BackToHome();
    }
}
