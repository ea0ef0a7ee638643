using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data;
using Galsanex.Host;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Issue 41: the export page (the List's Export) writes each record's date in its Date/Time column.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue41ExportDateTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_list_s_export_writes_each_record_s_date_in_the_date_time_column_of_csv_and_excel()
    {
        await using var user = await app.SignedInWithoutLicence();
        var (host, _) = await new Issue21RecordFormTests(app).OpenNewBasicProject("41 export date");
        string[] wells = ["Well 41A", "Well 41B"];

        // List tab: Add, Point; on the form: the name (the Date/Time left as it opens, the time it is saved), Save; back.
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        foreach (var name in wells)
        {
            await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
            await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
            var edit = await app.WaitForScreen<EditRecordViewModel>();
            await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
            await app.OnMainThread(() =>
            {
                ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
                return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
            });
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
        }

        var (csv, sheets) = await ExportCsvAndExcel(host);

        // One Date/Time column, the other fields' columns after it; each well's row has its date as the List has it.
        Assert.Equal("Date/Time,Name,Description,Location,Attachments", csv[0]);
        await app.WaitUntil(() => wells.All(w => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == w)), "the wells listed");
        foreach (var name in wells)
        {
            var date = list.FeedItemsSource.Items.Single(i => i.Result.RecordName == name).Result.Record.Date.LocalDateTime.ToString("g");
            Assert.StartsWith(date + ",", csv.Single(l => l.Contains(name)));
            Assert.Contains(date, sheets);
        }
        await app.BackToHome();
    }

    /// <summary>The List's Export: the export page; CSV (its setup step, Export), then back and Excel. The CSV's lines, the workbook's text.</summary>
    internal async Task<(string[] Csv, string Sheets)> ExportCsvAndExcel(WorkspaceHostViewModel host)
    {
        await app.OnMainThread(() => host.CurrentWorkspace!.OnToolbarItemClick(WorkspaceToolbarItems.Export));
        var report = await app.WaitForScreen<GenerateQuickReportViewModel>();
        await app.WaitUntil(() => report.ExportFormats != null && report.Level1RelatedRecordTypes?.Count > 0, "the export page loaded");
        var export = new Issue24ExportTests(app);
        await export.Choose(report, FileFormats.Csv);
        await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
        await app.WaitUntil(() => (report.CurrentWizardStep as CsvSetupStep)?.SelectedDelimiter != null, "the CSV settings");
        var csv = File.ReadAllLines((await ExportInto(report)).Single(f => f.EndsWith(".csv")));
        await app.OnMainThread(() => { report.GoBackCommand.Execute(null); return Task.CompletedTask; });
        await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
        await export.Choose(report, FileFormats.Excel);
        return (csv, string.Join("\n", Issue24ExportTests.ReadWorkbookText((await ExportInto(report)).Single())));
    }

    /// <summary>Export, the picker handed a new folder; the files written there.</summary>
    private async Task<string[]> ExportInto(GenerateQuickReportViewModel report)
    {
        var folder = Directory.CreateTempSubdirectory("galsanex-i41-").FullName;
        await new Issue24ExportTests(app).ExportInto(report, folder);
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
    }
}
