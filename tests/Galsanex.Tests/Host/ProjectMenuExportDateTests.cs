using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Geometry;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The project menu's Export > Export data writes each record's date in its Date/Time column.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ProjectMenuExportDateTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_project_menu_s_export_writes_the_date_time_set_on_the_form_in_csv_and_excel()
    {
        await using (await app.SignedInWithoutLicence())
        {
            // A point captured on the map; on its form the Date/Time set by hand, the name, Save; back.
            var forms = new RecordFormTests(app);
            var (host, _) = await forms.OpenNewBasicProject("48 project export");
            var edit = await forms.CaptureOnMap(host, "Point", new Point2D(151.2051, -33.8512));
            var date = new DateTime(2026, 11, 1, 10, 30, 0);
            await app.OnMainThread(() =>
            {
                ((DateTimeTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Date/Time").TraitData).SetValue(date);
                return Task.CompletedTask;
            });
            await forms.SaveAs(edit, "Well 48");
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();

            // Home: the project's menu, Export, Export data; CSV, then Excel.
            var report = await new ExportByAccessLevelTests(app).OpenReportScreen("48 project export");
            var (csv, sheets) = await new RecordDateTests(app).ExportCsvAndExcel(report);
            Assert.Equal("Date/Time,Name,Description,Location,Attachments", csv[0]);
            Assert.StartsWith(date.ToString("g") + ",", csv.Single(l => l.Contains("Well 48")));
            Assert.Contains(date.ToString("g"), sheets);
        }
        // Signed out, a project of the signed-out user open: the next job may open again the project it finds open.
        await app.CreateProject("48 signed out");
    }
}
