using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// A record's date is the value typed or imported into its Date/Time field. The export
/// page (the List's Export) writes each record's date in its one Date/Time column.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordDateTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_date_time_set_on_the_form_or_mapped_on_import_is_the_record_s_date_in_the_list_and_the_export()
    {
        await using (await app.SignedInWithoutLicence())
        {
            await Job();
        }
        // Signed out, a project of the signed-out user open: the next job may open again the project it finds open.
        await app.CreateProject("45 signed out");
    }

    private async Task Job()
    {
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("45 record date");
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));

        // List tab: Add, Point; on the form: the name, the Date/Time set by hand (or left alone), Save; back.
        var saving = DateTimeOffset.Now.AddSeconds(-1);
        foreach (var (name, date) in new[] { ("Well 45A", (DateTime?)new DateTime(2026, 11, 1, 10, 30, 0)), ("Well 45B", null) })
        {
            await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
            await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
            var edit = await app.WaitForScreen<EditRecordViewModel>();
            await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Date/Time")?.TraitData != null, "the Date/Time field");
            await app.OnMainThread(() =>
            {
                ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
                if (date != null)
                {
                    ((DateTimeTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Date/Time").TraitData).SetValue(date);
                }
                return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
            });
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
        }
        var saved = DateTimeOffset.Now;

        // + > Import > Mapped onto Point, the surveyed column on the Date/Time row.
        await DataImportTests.Import(app, host, DataImportTests.Write("45-surveys.csv",
            "name,species,surveyed,lat,lon\nOak 45,Oak,2026-10-05 09:15,45.50,-73.60\nElm 45,Elm,2026-10-06 14:40,45.51,-73.61\nAsh 45,Ash,2026-10-07 08:05,45.52,-73.62\n"),
            ImportMode.Mapped, map: source =>
            {
                var row = source.TraitMaps.Single(m => m.TraitName == "Date/Time");
                row.SelectedField = row.SourceFields.Single(f => f.Name == "surveyed");
            });
        await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        await app.OnMainThread(() => host.CurrentWorkspace!.OnToolbarItemClick(WorkspaceToolbarItems.Export));
        var report = await app.WaitForScreen<GenerateQuickReportViewModel>();
        await app.WaitUntil(() => report.ExportFormats != null && report.Level1RelatedRecordTypes?.Count > 0, "the export page loaded");
        var (csv, sheets) = await ExportCsvAndExcel(report);

        // Each record's date in the List, at the start of its CSV row (the one Date/Time column) and in the workbook.
        Assert.Equal("Date/Time,Name,Description,Location,Attachments", csv[0]);
        string[] names = ["Well 45A", "Well 45B", "Oak 45", "Elm 45", "Ash 45"];
        await app.WaitUntil(() => names.All(n => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == n)), "the records listed");
        var items = names.ToDictionary(n => n, n => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == n));
        Assert.InRange(items["Well 45B"].Result.Record.Date, saving, saved);
        foreach (var (name, date) in new[] { ("Well 45A", new DateTime(2026, 11, 1, 10, 30, 0)), ("Well 45B", items["Well 45B"].Result.RecordDate),
                     ("Oak 45", new DateTime(2026, 10, 5, 9, 15, 0)), ("Elm 45", new DateTime(2026, 10, 6, 14, 40, 0)), ("Ash 45", new DateTime(2026, 10, 7, 8, 5, 0)) })
        {
            Assert.Equal(RecordViewModel.ToDisplayDateString(date), items[name].DateSubtext);
            Assert.StartsWith(date.ToString("g") + ",", csv.Single(l => l.Contains(name)));
            Assert.Contains(date.ToString("g"), sheets);
        }
    }

    /// <summary>On the export page: CSV (its setup step, Export), then back and Excel. The CSV's lines, the workbook's text.</summary>
    internal async Task<(string[] Csv, string Sheets)> ExportCsvAndExcel(GenerateQuickReportViewModel report)
    {
        var export = new ExportByAccessLevelTests(app);
        await export.Choose(report, FileFormats.Csv);
        await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
        await app.WaitUntil(() => (report.CurrentWizardStep as CsvSetupStep)?.SelectedDelimiter != null, "the CSV settings");
        var csv = File.ReadAllLines((await ExportInto(report)).Single(f => f.EndsWith(".csv")));
        await app.OnMainThread(() => { report.GoBackCommand.Execute(null); return Task.CompletedTask; });
        await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
        await export.Choose(report, FileFormats.Excel);
        return (csv, string.Join("\n", ExportByAccessLevelTests.ReadWorkbookText((await ExportInto(report)).Single())));
    }

    /// <summary>Export, the picker handed a new folder; the files written there.</summary>
    private async Task<string[]> ExportInto(GenerateQuickReportViewModel report)
    {
        var folder = Directory.CreateTempSubdirectory("galsanex-i45-").FullName;
        await new ExportByAccessLevelTests(app).ExportInto(report, folder);
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
    }
}
