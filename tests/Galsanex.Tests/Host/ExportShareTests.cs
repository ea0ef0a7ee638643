/*
 * Imports a trees CSV into a new project, then presses Share and Open on the report page's export,
 * first as an all-columns CSV and then as Excel. Console output is captured in a StringWriter so
 * that HandOn can read back the path the share sheet or the launcher prints. Before each press the
 * file picker is pointed at a fresh temporary folder, so the files the export wrote can be checked
 * against what was handed on. For CSV the handed path must be one zip whose entries match the
 * folder's files by name and text. For Excel it must be the folder's only file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.Views.Pages;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Open and Share of an all-columns CSV export hand on one zip, of a workbook the workbook.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ExportShareTests(HostedAppFixture app)
{
    [Fact]
    public async Task Share_and_Open_of_an_all_columns_csv_export_hand_on_one_zip_of_its_csvs_and_of_an_excel_export_the_workbook()
    {
        await app.SignInWithoutLicence();
        var output = new StringWriter();
        var stdout = Console.Out;
        // Synchronized because the app writes to this writer from its own threads while the test's
        // waits read it.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            await app.CreateProject("66 csv share");
            var workspace = await DataImportTests.OpenWorkspace(app, "66 csv share");
            await DataImportTests.Import(app, workspace, DataImportTests.Write("66-trees.csv", DataImportTests.TreesCsv), ImportMode.Create);
            var export = new ExportByAccessLevelTests(app);
            var report = await export.OpenReportScreen("66 csv share");
            await export.Choose(report, FileFormats.Csv);
            await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
            // The null-conditional chain gives null while another step is current, so the wait
            // keeps polling until the CSV setup step shows AllColumns.
            await app.WaitUntil(() => (report.CurrentWizardStep as CsvSetupStep)?.SelectedExportFormat?.Key == CsvExportFormat.AllColumns, "the CSV settings, all columns");

            // Share, then Open, on the export's sheet: each hands on one zip holding each CSV written.
            foreach (var item in new[] { StringResources.Share, StringResources.Open })
            {
                // A new folder for each press means Directory.GetFiles sees only the files written
                // by this export.
                var folder = Directory.CreateTempSubdirectory("galsanex-i66-csv-").FullName;
                var handed = await HandOn(output, item, folder);
                Assert.Equal(".zip", Path.GetExtension(handed));
                using var zip = ZipFile.OpenRead(handed);
                // Both sides are sorted, so listing order does not matter; entry names are
                // compared with bare file names, so the entries must sit at the zip's root.
                Assert.Equal(Directory.GetFiles(folder).Select(Path.GetFileName).Order(), zip.Entries.Select(e => e.FullName).Order());
                Assert.All(zip.Entries, e => Assert.Equal(File.ReadAllText(Path.Combine(folder, e.FullName)), new StreamReader(e.Open()).ReadToEnd()));
            }

            // Back to the first step, Excel: Share and Open hand on the workbook itself.
            await app.OnMainThread(() =>
            {
                report.GoBackCommand.Execute(null);
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
            await export.Choose(report, FileFormats.Excel);
            foreach (var item in new[] { StringResources.Share, StringResources.Open })
            {
                var folder = Directory.CreateTempSubdirectory("galsanex-i66-xlsx-").FullName;
                // Single fails if the Excel export wrote no file or more than one.
                Assert.Equal(await HandOn(output, item, folder), Directory.GetFiles(folder).Single());
            }
        }
        finally
        {
            // Restored before signing out, so later tests write to the real console again.
            Console.SetOut(stdout);
            await app.SignOut();
        }
        await app.BackToHome();
    }

    /// <summary>
    /// The report page's Export, <paramref name="item"/> on its sheet (the export's picker handed <paramref name="folder"/>);
    /// the path the share sheet or the launcher stand-in then prints.
    /// </summary>
    private async Task<string> HandOn(StringWriter output, string item, string folder)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        // Remembers how long the output is before this press; the regex searches only the text
        // after it, e.g. output[120..] if 120 characters were already there.
        var from = output.ToString().Length;
        picker.PickPath = folder;
        try
        {
            // Not awaited yet: the export runs until an item on its action sheet is chosen, so the
            // sheet is waited for and pressed first, and only then is pressed awaited.
            var pressed = app.OnMainThread(async () =>
            {
                var page = (GenerateQuickReportPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last(p => p is GenerateQuickReportPage);
                await ((IAsyncCommand)page.ExportCommand).ExecuteAsync();
            });
            var sheet = await app.WaitForScreen<ActionSheetViewModel>();
            await app.OnMainThread(() => ((IAsyncCommand)sheet.Items.Single(i => i.Item.Label == item).Command).ExecuteAsync());
            await pressed;
        }
        finally
        {
            // Cleared even on failure, so later picks are not sent to this folder.
            picker.PickPath = null;
        }
        var verb = item == StringResources.Share ? "Share" : "Open";
        Match? handed = null;
        // Multiline lets ^ and $ match each printed line; a line such as "Share sheet: /tmp/a.zip"
        // gives group 1 "/tmp/a.zip", without any trailing \r; handed keeps the match from the
        // last poll.
        await app.WaitUntil(() => (handed = Regex.Match(output.ToString()[from..], $@"^{verb} [^:\n]*: (.*?)\r?$", RegexOptions.Multiline)).Success, $"the path handed to {item}");
        return handed!.Groups[1].Value;
    }
}
