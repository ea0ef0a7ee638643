/*
 * Imports GeoJSON through the import flow: a plain JSON refused and a .geojson file imported with
 * quick import, then the advanced import's Sources list, where each source's card opens its
 * configuration. The helpers follow the screens in order. OpenSources picks the mode and the file,
 * TapCard selects a source and Back returns to the list. ImportAndWait presses Import, answers the
 * prompt and confirms the preview, and Stored turns the active project's records into sorted
 * strings. The picker path and the prompt answer live on the shared fixture, so each helper resets
 * them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>A .geojson file imported; an import's sources shown as cards, picked by a tap.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class GeoJsonImportSourcesTests(HostedAppFixture app)
{
    /// <summary>Two wells and a trail.</summary>
    private const string Wells = """
        {"type": "FeatureCollection", "features": [
        {"type": "Feature", "properties": {"name": "Well 1", "depth": 12.5, "dry": false}, "geometry": {"type": "Point", "coordinates": [-73.60, 45.50]}},
        {"type": "Feature", "properties": {"name": "Well 2", "depth": 10, "dry": true}, "geometry": {"type": "Point", "coordinates": [-73.62, 45.52]}},
        {"type": "Feature", "properties": {"name": "Trail", "surface": "gravel"}, "geometry": {"type": "LineString", "coordinates": [[-73.60, 45.50], [-73.62, 45.52]]}}]}
        """;

    [Fact]
    public async Task A_geojson_file_imports_its_points_and_line_with_their_typed_properties_and_a_plain_json_is_refused()
    {
        await app.CreateProject("63 geojson");
        var workspace = await DataImportTests.OpenWorkspace(app, "63 geojson");
        // Messages already shown are counted, so only the refusal's message is searched below.
        var shown = app.Hosted.Services.Shown.Count;
        // A JSON object without a FeatureCollection must be refused with the not-supported
        // message.
        await app.QuickImport(workspace, DataImportTests.Write("63-notes.json", """{"notes": ["not", "geojson"]}"""));
        Assert.Contains(StringResources.Import_FileNotSupported, string.Join(" / ", app.Hosted.Services.Shown.Skip(shown)));
        // The refusal leaves the import flow and then the record type selector open. Both are
        // closed in turn so the next import starts from the workspace.
        var flow = await app.WaitForScreen<ImportFlowViewModel>();
        await app.OnMainThread(() => flow.CloseCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();

        await DataImportTests.Import(app, workspace, DataImportTests.Write("63-wells.geojson", Wells), ImportMode.Create, "Point");

        // Each property keeps a type. Well 2's depth of 10, an integer in the file, is still
        // stored as a Decimal like 12.5, and dry is stored as a Bool.
        Assert.Equal([
            "Trail Line LineString [[-73.6,45.5],[-73.62,45.52]] surface:String=gravel",
            "Well 1 Point Point [-73.6,45.5] depth:Decimal=12.5 dry:Bool=False",
            "Well 2 Point Point [-73.62,45.52] depth:Decimal=10 dry:Bool=True"], await Stored());
    }

    [Fact]
    public async Task Each_source_shows_as_its_card_a_tap_opens_its_configuration_and_Import_stores_the_chosen_sources()
    {
        var file = DataImportTests.Write("63-wells.geojson", Wells);
        // Advanced import: the cards' taps open each source's fields; Import stores both sources.
        await app.CreateProject("63 advanced");
        // In Create mode, OpenSources goes through Advanced import to reach the sources list.
        var import = await OpenSources(await DataImportTests.OpenWorkspace(app, "63 advanced"), file, ImportMode.Create);
        // Source names end with these words, which is how TapCard finds each card.
        foreach (var name in new[] { "Point", "Line" })
        {
            await TapCard(import, name);
            await app.WaitUntil(() => import.Display == ImportDisplay.SourceConfig, name + "'s fields");
            await Back(import);
        }
        await ImportAndWait(import);
        Assert.Equal([
            "Trail Line LineString [[-73.6,45.5],[-73.62,45.52]] surface:String=gravel",
            "Well 1 Point Point [-73.6,45.5] depth:Decimal=12.5 dry:Bool=False",
            "Well 2 Point Point [-73.62,45.52] depth:Decimal=10 dry:Bool=True"], await Stored());

        // Append, signed in without a licence: Point, the one form such a user may save, chosen for each source (its
        // location takes no line: the trail comes in without it).
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("63 append");
        import = await OpenSources(await DataImportTests.OpenWorkspace(app, "63 append"), file, ImportMode.Mapped);
        var page = await app.TopPage();
        // Before any source is mapped, the Import button is hidden. ImportAndWait later waits for
        // it to appear.
        Assert.False(page.FindByName<IconButton>("ActionButton").IsVisible);
        foreach (var name in new[] { "Point", "Line" })
        {
            // Its configuration: the record type to import into, asked for first.
            await TapCard(import, name);
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            // The selector's forms load asynchronously, so the test waits until Point is offered.
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Text == "Point") == true, "the Point form offered");
            await app.OnMainThread(() =>
            {
                selector.SelectableForms!.First(f => f.Text == "Point").SelectCommand.Execute(null);
                return Task.CompletedTask;
            });
            // The source counts as mapped only when its configuration is shown and it reports that
            // it can import.
            await app.WaitUntil(() => import.Display == ImportDisplay.SourceConfig && import.SelectedSource?.CanImport == true, name + " mapped");
            await Back(import);
        }
        await ImportAndWait(import);
        // Here no record carries the file's depth, dry or surface values, unlike the records from
        // the Create import.
        Assert.Equal([
            "Trail Point",
            "Well 1 Point Point [-73.6,45.5]",
            "Well 2 Point Point [-73.62,45.52]"], await Stored());
    }

    /// <summary>The workspace's + > Import, the mode (Create: Advanced import), the file: the import screen's sources list.</summary>
    private async Task<ImportViewModel> OpenSources(WorkspaceHostViewModel workspace, string file, ImportMode mode)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        var flow = await app.OpenImportFlow(workspace);
        // Set after the flow opens and before the mode is chosen, so the picker the mode opens
        // receives the file.
        picker.PickPath = file;
        try
        {
            await app.OnMainThread(() => flow.SelectModeCommand.ExecuteAsync(mode));
            if (mode == ImportMode.Create)
            {
                // Cast to the async command interface so the advanced import can be awaited.
                await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)flow.AdvancedImportCommand).ExecuteAsync(null));
            }
        }
        finally
        {
            picker.PickPath = null;
        }
        var import = await app.WaitForScreen<ImportViewModel>();
        // Both sources must be listed, one for the points and one for the line, before a card can
        // be tapped.
        await app.WaitUntil(() => import.Display == ImportDisplay.Sources && import.Sources.Count == 2, "the sources list");
        return import;
    }

    /// <summary>A tap on the source's card in the Sources list (the list's item template): its configuration.</summary>
    private async Task TapCard(ImportViewModel import, string name)
    {
        var list = (await app.TopPage()).FindByName<CollectionView>("SourcesView");
        // A card is built from the list's item template on the main thread and bound to the source
        // by hand, instead of finding a rendered cell.
        var card = await app.OnMainThread(() => Task.FromResult((View)list.ItemTemplate.CreateContent()));
        var source = import.Sources.Single(s => s.Name.EndsWith(name));
        await app.OnMainThread(() => Task.FromResult(card.BindingContext = source));
        // The card's labels must include the source's name, which shows the template binds it.
        Assert.Contains(source.Name, MenuSheetsAndScreensTests.Descendants(card).OfType<Label>().Select(l => l.Text));
        // The card's single Frame receives the touch that selects the source.
        await app.TapTouch(MenuSheetsAndScreensTests.Descendants(card).OfType<Frame>().Single());
        await app.WaitUntil(() => import.SelectedSource == source, name + " selected");
    }

    /// <summary>The import screen's back arrow (its action bar's left item): the sources list again.</summary>
    private async Task Back(ImportViewModel import)
    {
        var bar = MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<ActionBarView>().Single();
        await app.OnMainThread(() =>
        {
            ((IMenuItemController)bar.LeftActionItem).Activate();
            return Task.CompletedTask;
        });
        await app.WaitUntil(() => import.Display == ImportDisplay.Sources, "the sources again");
    }

    /// <summary>The import screen's Import button; the coordinate system asked for is the one detected, a preview confirmed.</summary>
    private async Task ImportAndWait(ImportViewModel import)
    {
        var button = (await app.TopPage()).FindByName<IconButton>("ActionButton");
        await app.WaitUntil(() => button.IsVisible, "the Import button");
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        // For the duration of the import, every prompt is answered with the current coordinate
        // system.
        app.Hosted.Services.AnswerPrompt = () => StringResources.Import_UseCurrent;
        try
        {
            await app.Tap(button);
            // Each poll confirms the preview when it is on top and its command can run. The wait
            // ends once the import's message is gone or absent, or the screen shows Issues or
            // Summary. It can take up to sixty seconds.
            await app.WaitUntil(() =>
            {
                if (navigator.GetNavigationStack().LastOrDefault()?.BindingContext is ImportPreviewViewModel preview && preview.ConfirmCommand.CanExecute(null))
                {
                    preview.ConfirmCommand.Execute(null);
                }
                return import.Message?.HasBeenHidden != false || import.Display is ImportDisplay.Issues or ImportDisplay.Summary;
            }, "the import done", System.TimeSpan.FromSeconds(60));
        }
        finally
        {
            // Reset so later prompts are not answered.
            app.Hosted.Services.AnswerPrompt = () => null;
        }
    }

    /// <summary>The active project's records: name, record type, geometry and the typed values of the file's properties.</summary>
    private async Task<List<string>> Stored()
    {
        var storage = app.Hosted.Services.Ioc.Get<IProjectManager>().ActiveStorage!;
        var found = new List<string>();
        foreach (var record in (await new RecordQuery().ExecuteAsync(storage)).OrderBy(r => r.Name))
        {
            var data = await record.FetchTraitData();
            // When a record has no geospatial trait, SingleOrDefault yields a default pair whose
            // Value is null, so the geometry is null.
            var geoJson = (data.SingleOrDefault(d => d.Key.Trait.DataType == DataType.GeoSpatial).Value as GeoSpatialTraitData)?.Value?.GeoJson;
            // The "is var" pattern always matches; it only names the root element so its type and
            // coordinates can be read.
            var geometry = geoJson is null ? null : System.Text.Json.JsonDocument.Parse(geoJson).RootElement is var g ? $"{g.GetProperty("type")} {g.GetProperty("coordinates")}" : null;
            var values = data.Where(d => d.Key.Trait.Name is "depth" or "dry" or "surface").OrderBy(d => d.Key.Trait.Name).Select(d => $"{d.Key.Trait.Name}:{d.Key.Trait.DataType}={d.Value.DisplayText}");
            // Null and empty parts are dropped. A record with neither geometry nor property values
            // shows only its name and type, for example "Trail Point".
            found.Add(string.Join(" ", new[] { record.Name, record.RecordType?.Name, geometry }.Concat(values).Where(v => !string.IsNullOrEmpty(v))));
        }
        return found;
    }
}
