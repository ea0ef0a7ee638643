using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Galsanex.Data;
using Galsanex.Host;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.Views.Pages;
using GARRINIX.Geometry;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// Three wells captured on the map of a Basic project, exported from the report screen as a user does it:
/// the page's own Export button, then Open on the sheet it shows.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class CapturedWellsExportTests(HostedAppFixture app)
{
    private static readonly (string Name, Point2D Point)[] Wells =
        [("Wells A", new(151.2051, -33.8512)), ("Wells B", new(151.2152, -33.8613)), ("Wells C", new(151.2253, -33.8714))];

    [Fact]
    public async Task The_report_page_s_export_writes_csv_and_excel_with_the_wells_and_their_coordinates_and_a_saved_csv_profile_reopens_as_csv()
    {
        var export = new ExportByAccessLevelTests(app);
        await app.SignInWithoutLicence();
        try
        {
            await AddWells("30 export");
            var shown = app.Hosted.Services.Shown.Count;
            var report = await export.OpenReportScreen("30 export");

            // CSV: Export shows its setup step, Export again writes the file.
            var csvFolder = Directory.CreateTempSubdirectory("galsanex-i30-csv-").FullName;
            await export.Choose(report, FileFormats.Csv);
            await PressExport();
            Assert.IsType<CsvSetupStep>(report.CurrentWizardStep);
            await app.WaitUntil(() => ((CsvSetupStep)report.CurrentWizardStep).SelectedDelimiter != null, "the CSV settings");
            var csv = string.Join("\n", (await ExportInto(csvFolder)).Select(File.ReadAllText));
            AssertWells(csv);

            // Back to the first step, where the CSV export is saved as a profile.
            await app.OnMainThread(() =>
            {
                report.GoBackCommand.Execute(null);
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
            var before = app.Hosted.Services.Shown.Count;
            await app.OnMainThread(() =>
            {
                report.ExportProfileName = "Wells CSV";
                report.SaveExportProfileCommand.Execute(null);
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(before).Any(s => s.Contains(string.Format(Galsanex.Properties.StringResources.Report_SavedTemplate, "Wells CSV"))), "the profile saved");

            // Excel, Export.
            await export.Choose(report, FileFormats.Excel);
            var workbook = (await ExportInto(Directory.CreateTempSubdirectory("galsanex-i30-xlsx-").FullName)).Single();
            Assert.Equal(".xlsx", Path.GetExtension(workbook));
            AssertWells(string.Join("\n", ExportByAccessLevelTests.ReadWorkbookText(workbook)));

            // The report screen again, Saved reports, Wells CSV: CSV is the format.
            report = await export.OpenReportScreen("30 export");
            await app.OnMainThread(() => ((StartReportWizardStep)report.CurrentWizardStep).SavedReportsCommand.ExecuteAsync(null));
            var saved = (SavedReportsStep)report.CurrentWizardStep;
            await app.WaitUntil(() => saved.ExistingReportTemplates?.Any(t => t.Text == "Wells CSV") == true, "Wells CSV listed");
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)saved.ExistingReportTemplates!.Single(t => t.Text == "Wells CSV").SelectCommand).ExecuteAsync(null));
            await app.WaitUntil(() => report.ExportProfileName == "Wells CSV", "the profile applied");
            Assert.Equal(FileFormats.Csv, report.SelectedFormat?.Key);

            // The Basic types relate to none: the screen's loads prompted nothing about it.
            Assert.DoesNotContain(app.Hosted.Services.Shown.Skip(shown), s => s.Contains(Galsanex.Properties.StringResources.RecordMultiSelect_NoRelatedRecordTypes));
        }
        finally
        {
            await app.SignOut();
        }
        await app.BackToHome();
    }

    [Fact]
    public async Task A_saved_profile_of_a_record_whose_details_hold_a_related_column_of_one_of_its_fields_opens_with_that_field_selected()
    {
        var export = new ExportByAccessLevelTests(app);
        await app.SignInWithoutLicence();
        try
        {
            // A Point of a Sub-projects sample project, and a saved profile for it whose details hold its Job's
            // Attachments, a field the Point has too.
            var start = await app.OpenProjectWithJobs("87 profile", "Job 1");
            var point = (await start.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
            var fields = await start.Storage.GetRecordTypeTraits(point.Id);
            var well = new Galsanex.Storage.Model.Record("87 Well", point, new System.Collections.Generic.Dictionary<Galsanex.Storage.Model.RecordTypeTrait, Galsanex.Storage.Model.TraitData.TraitDataBase>());
            await start.Storage.Insert(well);
            await start.Storage.SaveSettingAsync("report_template", "87 Job attachments", new Galsanex.Data.Export.ReportTemplate
            {
                Path = ReportGenerationPath.CreateDefaultReport(point),
                FilterRecordTypeId = point.Id,
                ReportItemIds = [well.Id],
                IncludedRecordDetails = [(Galsanex.Model.RecordColumnHeaderType.RelatedTrait,
                    RecordColumnPath.ToTraitPathString(fields.Single(t => t.Trait.Name == "Job").Trait, fields.Single(t => t.Trait.Name == "Attachments").Trait))],
            });

            // The report screen, Saved reports, the profile: the Point's Attachments are selected, its Name is not.
            var report = await export.OpenReportScreen("87 profile");
            await app.OnMainThread(() => ((StartReportWizardStep)report.CurrentWizardStep).SavedReportsCommand.ExecuteAsync(null));
            var saved = (SavedReportsStep)report.CurrentWizardStep;
            await app.WaitUntil(() => saved.ExistingReportTemplates?.Any(t => t.Text == "87 Job attachments") == true, "the profile listed");
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)saved.ExistingReportTemplates!.Single(t => t.Text == "87 Job attachments").SelectCommand).ExecuteAsync(null));
            await app.WaitUntil(() => report.RecordFields?.Any(f => f.RecordTypeTrait.Trait.Name == "Attachments") == true, "the Point's fields");
            Assert.True(report.RecordFields!.Single(f => f.RecordTypeTrait.Trait.Name == "Attachments").IsSelected);
            Assert.False(report.RecordFields!.Single(f => f.RecordTypeTrait.Trait.Name == "Name").IsSelected);
        }
        finally
        {
            await app.SignOut();
        }
        await app.BackToHome();
    }

    /// <summary>A Basic project with the three wells captured on its map as points.</summary>
    private async Task AddWells(string project)
    {
        var forms = new RecordFormTests(app);
        var (host, _) = await forms.OpenNewBasicProject(project);
        foreach (var (name, point) in Wells)
        {
            await forms.SaveAs(await forms.CaptureOnMap(host, "Point", point), name);
            await app.Back();
            await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
        }
    }

    /// <summary>
    /// Each well's name, and its point as the app shows coordinates (its default display system, latitude and
    /// longitude), to the seventh decimal.
    /// </summary>
    private static void AssertWells(string text)
    {
        var numbers = System.Text.RegularExpressions.Regex.Matches(text, @"-?\d+\.\d+").Select(m => double.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        foreach (var (name, point) in Wells)
        {
            Assert.True(text.Contains(name) && numbers.Any(n => Math.Abs(n - point.Y) < 1e-7) && numbers.Any(n => Math.Abs(n - point.X) < 1e-7),
                $"{name} at {point.Y}, {point.X} in: {text}");
        }
    }

    /// <summary>The report page's Export button.</summary>
    private Task PressExport() => app.OnMainThread(async () =>
    {
        var page = (GenerateQuickReportPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last(p => p is GenerateQuickReportPage);
        await ((IAsyncCommand)page.ExportCommand).ExecuteAsync();
    });

    /// <summary>Export, Open on the sheet it shows (the picker handed the folder); the files written.</summary>
    private async Task<string[]> ExportInto(string folder)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = folder;
        try
        {
            var pressed = PressExport();
            var sheet = await app.WaitForScreen<ActionSheetViewModel>();
            await app.OnMainThread(() => ((IAsyncCommand)sheet.Items.Single(i => i.Item.Label == Galsanex.Properties.StringResources.Open).Command).ExecuteAsync());
            await pressed;
            await app.WaitUntil(() => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(), $"a file in {folder}");
        }
        finally
        {
            picker.PickPath = null;
        }
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
    }
}
