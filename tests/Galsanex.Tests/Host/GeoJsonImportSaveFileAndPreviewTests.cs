/*
 * Drives three jobs through the app's screens: a GeoJSON FeatureCollection imported into a new
 * project, an Excel export copied by the report sheet's Save File, and attachments whose action
 * sheet offers Preview only for an image. File pickers are answered by setting
 * HostFilePicker.PickPath before the command that asks, and the path is cleared in finally blocks
 * so later pickers do not receive it. SaveFile is internal so other test classes can reuse it.
 * SheetOf taps an attachment's tile and returns the button labels of the sheet that opens.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// A GeoJSON file imported as a KML is, an export saved through Save File, an attached image's Preview.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class GeoJsonImportSaveFileAndPreviewTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_geojson_feature_collection_imports_its_points_and_line_with_their_properties()
    {
        // Two Point features and one LineString, each with its own properties, written to a file
        // for the import.
        var file = DataImportTests.Write("58-trees.json", """
            {"type": "FeatureCollection", "features": [
            {"type": "Feature", "properties": {"name": "Oak 1", "species": "Oak", "height": 12.5}, "geometry": {"type": "Point", "coordinates": [-73.60, 45.50]}},
            {"type": "Feature", "properties": {"name": "Ash 3", "species": "Ash", "height": 10}, "geometry": {"type": "Point", "coordinates": [-73.62, 45.52]}},
            {"type": "Feature", "properties": {"name": "Trail", "surface": "gravel"}, "geometry": {"type": "LineString", "coordinates": [[-73.60, 45.50], [-73.62, 45.52]]}}]}
            """);
        await app.CreateProject("58 geojson");
        var workspace = await DataImportTests.OpenWorkspace(app, "58 geojson");

        await DataImportTests.Import(app, workspace, file, ImportMode.Create, "Point");

        var storage = app.Hosted.Services.Ioc.Get<IProjectManager>().ActiveStorage!;
        // Sorting by name keeps the assertion independent of the order in which the records were
        // stored.
        var imported = (await new RecordQuery().ExecuteAsync(storage)).OrderBy(r => r.Name).ToList();
        Assert.Equal(["Ash 3", "Oak 1", "Trail"], imported.Select(r => r.Name));
        var found = new System.Collections.Generic.List<string>();
        foreach (var record in imported)
        {
            var data = await record.FetchTraitData();
            // Single fails if a record has no geospatial value or has more than one. The stored
            // GeoJSON text is parsed so its type and coordinates can be compared.
            var geometry = System.Text.Json.JsonDocument.Parse(((GeoSpatialTraitData)data.Single(d => d.Key.Trait.DataType == DataType.GeoSpatial).Value).Value!.GeoJson).RootElement;
            // Only the file's own properties are kept, sorted by trait name. For example, Oak 1
            // yields "height=12.5 species=Oak" whatever the storage order.
            var values = data.Where(d => d.Key.Trait.Name is "species" or "height" or "surface").OrderBy(d => d.Key.Trait.Name).Select(d => $"{d.Key.Trait.Name}={d.Value.DisplayText}");
            // Coordinates print as the stored JSON's raw text. For example, "[-73.60, 45.50]" in
            // the file appears as "[-73.6,45.5]", so the geometry was written out again on import.
            found.Add($"{record.Name} {record.RecordType?.Name} {geometry.GetProperty("type")} {geometry.GetProperty("coordinates")} {string.Join(" ", values)}");
        }
        Assert.Equal([
            "Ash 3 Point Point [-73.62,45.52] height=10 species=Ash",
            "Oak 1 Point Point [-73.6,45.5] height=12.5 species=Oak",
            "Trail Line LineString [[-73.6,45.5],[-73.62,45.52]] surface=gravel"], found);
    }

    [Fact]
    public async Task Save_File_on_the_export_s_sheet_copies_the_workbook_where_the_picker_points_and_a_cancel_writes_nothing()
    {
        // Signing out happens in the finally block, so a failed step still leaves the fixture
        // signed out.
        await app.SignInWithoutLicence();
        try
        {
            await app.CreateProject("58 save file");
            var workspace = await DataImportTests.OpenWorkspace(app, "58 save file");
            await DataImportTests.Import(app, workspace, DataImportTests.Write("58-trees.csv", DataImportTests.TreesCsv), ImportMode.Create);
            // Reuses the export tests' helpers to reach the report screen and choose Excel.
            var export = new ExportByAccessLevelTests(app);
            var report = await export.OpenReportScreen("58 save file");
            await export.Choose(report, FileFormats.Excel);
            // Messages already shown are counted, so later checks skip them and only messages from
            // this save are considered.
            var shown = app.Hosted.Services.Shown.Count;

            // Save File: the export is written where the picker points, then the save's picker is handed another folder.
            var (exported, saved) = (Directory.CreateTempSubdirectory("galsanex-i58-xlsx-").FullName, Directory.CreateTempSubdirectory("galsanex-i58-saved-").FullName);
            await SaveFile(report, exported, saved);
            // Single requires that the export wrote exactly one file.
            var workbook = Directory.GetFiles(exported).Single();
            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains("File Saved")), "the saved message");
            // A byte-for-byte comparison: the copy keeps both the workbook's file name and its
            // content.
            Assert.Equal(File.ReadAllBytes(workbook), File.ReadAllBytes(Path.Combine(saved, Path.GetFileName(workbook))));

            // The save's picker cancelled: nothing more written, no message, no failure.
            shown = app.Hosted.Services.Shown.Count;
            var again = Directory.CreateTempSubdirectory("galsanex-i58-again-").FullName;
            // A null save folder is how SaveFile stands for a cancelled picker.
            await SaveFile(report, again, null);
            // No event marks "nothing happened", so a fixed pause gives any late write or message
            // time to appear before the checks.
            await Task.Delay(1000);
            // The first save's folder still holds only its one copy.
            Assert.Single(Directory.GetFiles(saved));
            Assert.Single(Directory.GetFiles(again));
            // The failure text is built from the resource with Excel's display text, so it matches
            // the export-failure message for this format.
            Assert.Empty(app.Hosted.Services.Shown.Skip(shown).Where(s => s.Contains("File Saved") || s.Contains(string.Format(StringResources.Report_FailedToExport, FileFormats.Excel.ToDisplayText()))));
        }
        finally
        {
            await app.SignOut();
        }
    }

    [Fact]
    public async Task An_attached_png_offers_Preview_which_shows_the_image_and_a_txt_offers_none()
    {
        await using var user = await app.SignedInWithoutLicence();
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject("58 preview");
        var edit = await forms.AddFromWorkspace(host, "Point");
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        // A 40×20 red PNG is encoded into a temporary folder. Its path is also assigned to
        // PickPath so the loop below can read it back.
        using (var bitmap = new SkiaSharp.SKBitmap(40, 20))
        using (var png = File.Create(picker.PickPath = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i58-").FullName, "58-sketch.png")))
        {
            bitmap.Erase(SkiaSharp.SKColors.Red);
            bitmap.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
        }
        var text = DataImportTests.Write("58-notes.txt", "notes");
        try
        {
            // The array is built before the loop reassigns PickPath, so the first entry is the
            // PNG's path and the second is the text file.
            foreach (var file in new[] { picker.PickPath, text })
            {
                picker.PickPath = file;
                // The form's single attachment editor runs its pick command, which receives the
                // current PickPath. The test then waits for the edit screen to be on top again.
                await app.OnMainThread(() => ((IAsyncRelayCommand)((AttachmentArrayEditor)edit.RecordTraits!.Single(t => t.TraitData is AttachmentArrayEditor).TraitData).PickFileCommand).ExecuteAsync(null));
                await app.WaitForScreen<EditRecordViewModel>();
            }
        }
        finally
        {
            // Cleared so no later picker receives the text file's path.
            picker.PickPath = null;
        }

        // The .txt's tile: its sheet has no Preview.
        Assert.DoesNotContain(StringResources.Preview, await SheetOf("58-notes.txt"));
        // Back closes the sheet, leaving the form for the next tile.
        await app.Back();
        await app.WaitForScreen<EditRecordViewModel>();

        // The .png's tile: Preview, which opens the image's preview.
        Assert.Contains(StringResources.Preview, await SheetOf("58-sketch.png"));
        var page = await app.TopPage();
        // Single fails unless the sheet shows exactly one Preview button.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == StringResources.Preview));
        await app.WaitForScreen<ImagePreviewViewModel>();
    }

    /// <summary>A tap on the attachment's tile in the form; the labels of the sheet it opens.</summary>
    private async Task<string[]> SheetOf(string fileName)
    {
        var form = await app.TopPage();
        Galsanex.Views.Controls.ContentButton? tile = null;
        // The tile is assigned inside the condition, so the match found during polling is
        // available after the wait. Tiles are matched by the file name of their bound
        // AttachmentItemEditor.
        await app.WaitUntil(() => (tile = MenuSheetsAndScreensTests.Descendants(form).OfType<Galsanex.Views.Controls.ContentButton>()
            .FirstOrDefault(b => (b.BindingContext as AttachmentItemEditor)?.FileName == fileName)) != null, fileName + "'s tile");
        await app.Tap(tile!);
        await app.WaitForScreen<ActionSheetViewModel>();
        var sheet = await app.TopPage();
        return MenuSheetsAndScreensTests.Descendants(sheet).OfType<Button>().Select(b => b.Text).ToArray();
    }

    /// <summary>
    /// The report page's Export, Save File on its sheet: the export's picker is handed <paramref name="exportFolder"/>,
    /// the save's <paramref name="saveFolder"/> (none is a cancel).
    /// </summary>
    internal async Task SaveFile(GenerateQuickReportViewModel report, string exportFolder, string? saveFolder)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        // When FinishExport fires, the handler redirects the picker. Requests before that event
        // get exportFolder, and requests after it get saveFolder.
        System.EventHandler<BrowseFileEventArgs> saveAsks = (_, _) => picker.PickPath = saveFolder;
        picker.PickPath = exportFolder;
        report.FinishExport += saveAsks;
        try
        {
            // The command is started but not yet awaited, since the export raises a sheet that
            // must be answered first. It is awaited only after Save File is chosen.
            var pressed = app.OnMainThread(async () =>
            {
                // The last report page on the stack is the one used, since the sheet can sit above
                // it.
                var page = (GenerateQuickReportPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last(p => p is GenerateQuickReportPage);
                await ((IAsyncCommand)page.ExportCommand).ExecuteAsync();
            });
            var sheet = await app.WaitForScreen<ActionSheetViewModel>();
            await app.OnMainThread(() => ((IAsyncCommand)sheet.Items.Single(i => i.Item.Label == StringResources.SaveFile).Command).ExecuteAsync());
            await pressed;
            // The export's own write can finish after the command returns, so the folder is polled
            // for the workbook.
            await app.WaitUntil(() => Directory.EnumerateFiles(exportFolder).Any(), $"the workbook in {exportFolder}");
        }
        finally
        {
            // Unsubscribed so later exports from the same report model do not redirect their
            // pickers.
            report.FinishExport -= saveAsks;
            picker.PickPath = null;
        }
    }
}
