using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// Exporting a project's records from the report screen (Home > project menu > Export > Export data) at the
/// access level of a user signed in without a licence (Lite) and of a signed-out user (Free).
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class ExportByAccessLevelTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_lite_user_exports_csv_and_excel_with_the_records_saves_a_profile_and_is_refused_premium_formats()
    {
        var services = app.Hosted.Services;
        var access = services.Ioc.Get<IUserAccessService>();

        // Signed out (Free): Excel asks for an account and the premium formats for a licence.
        await app.CreateProject("24 export free");
        var free = await OpenReportScreen("24 export free");
        Assert.Equal(UserAccessLevel.Free, access.UserAccessLevel);
        Assert.Contains(StringResources.UserAccess_AccountRequiredMessage, await Refused(free, FileFormats.Excel));
        Assert.Contains(StringResources.UserAccess_LicenseRequiredMessage, await Refused(free, FileFormats.Geopackage));

        await app.SignInWithoutLicence();
        try
        {
            await app.CreateProject("24 export");
            var workspace = await DataImportTests.OpenWorkspace(app, "24 export");
            await DataImportTests.Import(app, workspace, DataImportTests.Write("24-trees.csv", DataImportTests.TreesCsv), ImportMode.Create);
            var report = await OpenReportScreen("24 export");
            Assert.True(report.HasGeospatialData);

            // The premium formats are refused with the licence message.
            foreach (var premium in new[] { FileFormats.KmlKmz, FileFormats.Shape, FileFormats.Geopackage, FileFormats.Dxf })
            {
                Assert.Contains(StringResources.UserAccess_LicenseRequiredMessage, await Refused(report, premium));
            }

            // CSV: its setup step, then the export into the folder picked.
            var csvFolder = Directory.CreateTempSubdirectory("galsanex-i24-csv-").FullName;
            await Choose(report, FileFormats.Csv);
            await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
            Assert.IsType<CsvSetupStep>(report.CurrentWizardStep);
            await app.WaitUntil(() => ((CsvSetupStep)report.CurrentWizardStep).SelectedDelimiter != null, "the CSV settings");
            await ExportInto(report, csvFolder);
            var csv = string.Join("\n", Directory.GetFiles(csvFolder, "*.csv", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.All(new[] { "species", "height", "Oak 1", "Elm 2", "Ash 3", "Oak", "12.5" }, text => Assert.Contains(text, csv));

            // Excel: the workbook written where the picker points.
            var excelFolder = Directory.CreateTempSubdirectory("galsanex-i24-xlsx-").FullName;
            await app.OnMainThread(() =>
            {
                report.GoBackCommand.Execute(null);
                return Task.CompletedTask;
            });
            await app.WaitUntil(() => report.CurrentWizardStep is StartReportWizardStep, "the first step");
            await Choose(report, FileFormats.Excel);
            await ExportInto(report, excelFolder);
            var workbook = Directory.GetFiles(excelFolder, "*", SearchOption.AllDirectories).Single();
            var sheets = string.Join("\n", ReadWorkbookText(workbook));
            Assert.All(new[] { "species", "Oak 1", "Elm 2", "Ash 3", "Ash" }, text => Assert.Contains(text, sheets));

            // The export profile saved under its name is listed under Saved reports.
            await app.OnMainThread(() =>
            {
                report.ExportProfileName = "24 tree profile";
                report.SaveExportProfileCommand.Execute(null);
                return Task.CompletedTask;
            });
            var start = (StartReportWizardStep)report.CurrentWizardStep;
            await app.WaitUntil(() =>
            {
                // The save runs in the background: a list read before it finished is left (back) and opened again.
                if (report.CurrentWizardStep is SavedReportsStep s)
                {
                    if (s.ExistingReportTemplates?.Any(t => t.Text == "24 tree profile") == true)
                    {
                        return true;
                    }
                    report.GoBackCommand.Execute(null);
                    return false;
                }
                if (report.CurrentWizardStep == start)
                {
                    start.SavedReportsCommand.Execute(null);
                }
                return false;
            }, "the saved profile listed");
            await app.Back();
        }
        finally
        {
            await app.SignOut();
        }

        await app.BackToHome();
    }

    /// <summary>Home: the project's menu, Export; on the export options screen, Export data.</summary>
    internal async Task<GenerateQuickReportViewModel> OpenReportScreen(string project)
    {
        await app.BackToHome();
        var home = (HomeScreenViewModel)app.Home.BindingContext;
        await app.OnMainThread(() => home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => home.Databases?.Any(d => d.Text == project) == true, $"{project} listed");
        var item = home.Databases!.Single(d => d.Text == project);
        await app.OnMainThread(() =>
        {
            item.ContextMenuItems.Single(m => m.Text == StringResources.Export).SelectCommand.Execute(null);
            return Task.CompletedTask;
        });
        var options = await app.WaitForScreen<ExportOptionsViewModel>();
        await app.OnMainThread(() => options.ExportDataCommand.ExecuteAsync(null));
        var report = await app.WaitForScreen<GenerateQuickReportViewModel>();
        await app.WaitUntil(() => report.ExportFormats != null && report.Level1RelatedRecordTypes?.Count > 0, "the report screen loaded");
        return report;
    }

    /// <summary>What the format picker sets.</summary>
    internal Task Choose(GenerateQuickReportViewModel report, FileFormats format) => app.OnMainThread(() =>
    {
        report.SelectedFormat = report.ExportFormats!.Single(f => f.Key == format);
        return Task.CompletedTask;
    });

    /// <summary>Export with the format chosen; returns what was shown.</summary>
    private async Task<string> Refused(GenerateQuickReportViewModel report, FileFormats format)
    {
        var before = app.Hosted.Services.Shown.Count;
        await Choose(report, format);
        await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
        Assert.IsType<StartReportWizardStep>(report.CurrentWizardStep);
        return string.Join(" / ", app.Hosted.Services.Shown.Skip(before));
    }

    /// <summary>Export, the picker handed the folder; waits for the file written.</summary>
    internal async Task ExportInto(GenerateQuickReportViewModel report, string folder)
    {
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = folder;
        try
        {
            await app.OnMainThread(() => report.ExportCommand.ExecuteAsync(null));
        }
        finally
        {
            picker.PickPath = null;
        }
        await app.WaitUntil(() => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(), $"a file in {folder}");
    }

    /// <summary>The text of the workbook's shared strings and sheets.</summary>
    internal static string[] ReadWorkbookText(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        return zip.Entries.Where(e => e.FullName.StartsWith("xl/") && e.FullName.EndsWith(".xml"))
            .Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray();
    }
}
