/*
 * Covers importing a project database into a new project. The first test makes the database
 * itself: from the home screen it opens the sample projects folder and runs a full export of the
 * sample project into the reports directory. It then returns the home screen to its root folder,
 * imports that file in Create mode, and checks the record type selector and the List tab. The
 * second test writes a text file with a .db extension and expects the import to show the app's
 * generic failure message.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>+ > Import > Create of a project database, the sample project's backup.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ProjectDatabaseImportTests(HostedAppFixture app)
{
    /// <summary>
    /// Read anew on every access, so it always reflects the home page's current binding context.
    /// </summary>
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task A_backup_of_the_sample_project_imports_its_record_types_and_records()
    {
        // Home > Sample projects > the sample's menu > Export > its backup (the button named after it).
        await app.BackToHome();
        await app.WaitUntil(() => Home.CurrentFolder?.Folders.Any(f => f.Text == StringResources.Home_SampleProjects) == true, "the samples folder");
        await app.OnMainThread(() => ((IAsyncRelayCommand)Home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "Riverside Park Tree Survey") == true, "the sample project in its folder");
        // The file the full export is expected to write; both the existence check and the later
        // import use this path.
        var backup = Path.Combine(app.Hosted.Services.Locations.ReportsDirectory, "riverside_park_tree_survey.db");
        try
        {
            var item = Home.Databases!.Single(d => d.Text == "Riverside Park Tree Survey");
            await app.OnMainThread(() => ((IAsyncRelayCommand)item.ContextMenuItems.Single(m => m.Text == StringResources.Export).SelectCommand).ExecuteAsync(null));
            var options = await app.WaitForScreen<ExportOptionsViewModel>();
            await app.OnMainThread(() => options.FullExportCommand.ExecuteAsync(null));
            await app.WaitForScreen<HomeScreenViewModel>();
            // The app's log is passed as the assertion message, so a missing file shows what the
            // export did.
            Assert.True(File.Exists(backup), app.Log());
        }
        finally
        {
            // Returns the home screen to its root folder even when the export fails, so later
            // tests start from there rather than from the samples folder.
            await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        }

        await app.CreateProject("45 import db");
        var workspace = await DataImportTests.OpenWorkspace(app, "45 import db");
        await DataImportTests.Import(app, workspace, backup, ImportMode.Create, "Site");

        // The + lists the record type brought in (the sample's other types hold no records, so none are made for them)
        // and the List tab its records.
        await app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Text == "Site") == true, "Site in the selector");
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();
        var list = workspace.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => workspace.SetCurrentWorkspace(list));
        // Sorting the names before comparing makes the check independent of the list's display
        // order.
        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).Order().SequenceEqual(["North Lawn", "Old Orchard", "River Walk"]), "the sample's sites in the list");
    }

    [Fact]
    public async Task A_db_file_that_is_no_database_is_refused_with_the_app_s_message()
    {
        // The contents are plain text, so the file shares only its extension with a database.
        var file = DataImportTests.Write("45-notes.db", "not a database");
        await app.CreateProject("45 import no db");
        var workspace = await DataImportTests.OpenWorkspace(app, "45 import no db");
        var shown = app.Hosted.Services.Shown.Count;
        await app.QuickImport(workspace, file);

        await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains(StringResources.Import_SomethingWentWrong)), "the app's message");
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }
}
