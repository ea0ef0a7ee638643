using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The sample project's export page, whose Feature types (Tree, ...) relate to its Sites.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class SampleProjectExportTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_sample_project_s_export_page_opens_with_its_record_types_and_fields_and_writes_csv_and_excel_with_its_sites()
    {
        var home = (HomeScreenViewModel)app.Home.BindingContext;
        var export = new ExportByAccessLevelTests(app);
        var open = home.ProjectManager.ActiveStorage?.StorageInfo;
        await app.SignInWithoutLicence();
        try
        {
            // Home: the samples folder; the sample's menu, Export, Export data.
            await app.OnMainThread(() => ((IAsyncRelayCommand)home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
            var report = await export.OpenReportScreen("Riverside Park Tree Survey");
            var types = report.Level1RelatedRecordTypes!.ToDictionary(r => r.RecordType.Name, r => r.Fields?.Select(f => f.RecordTypeTrait.Trait.Name).ToArray());
            Assert.Equal(["Date/Time", "Name", "Attachments"], types["Site"]);
            Assert.Equal(["Site", "Date/Time", "Location", "Name", "Attachments"], types["Feature"]);

            // CSV: its setup step, then Export; back, Excel, Export.
            var (csv, sheets) = await new RecordDateTests(app).ExportCsvAndExcel(report);

            // The sample's three Sites (it has no Features; a Lite user is refused adding one).
            Assert.Equal("Date/Time,Name,Attachments", csv[0]);
            Assert.Equal(["North Lawn", "Old Orchard", "River Walk"], csv.Skip(1).Select(l => l.Split(',')[1]).Order());
            Assert.All(new[] { "North Lawn", "Old Orchard", "River Walk" }, site => Assert.Contains($"<t>{site}</t>", sheets));
        }
        finally
        {
            // Home's folder, signed out, the project open before (or none) open again, as the other jobs expect.
            await app.BackToHome();
            await app.OnMainThread(() => home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
            await app.SignOut();
            await app.OnMainThread(() => home.ProjectManager.SetActiveProject(open!));
        }
    }
}
