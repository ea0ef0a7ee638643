/*
 * Imports two CSV files into one project, each becoming its own record type, and selects both
 * types on the filter sheet. It checks that the list shows the records of both and that the last
 * search carries two type filters. It then opens a site of a sample project and checks that the
 * type filter counts load. Both parts record the log length before acting and check that no
 * "RecordTypeFilter Failed" line was logged since, and the finally block returns home to the home
 * folder.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data.Import;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Searches over several record types (the record types ORed) return their records.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class MultiTypeSearchTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_list_filtered_to_two_record_types_lists_the_records_of_both_and_a_site_s_workspace_opens_without_a_failed_type_filter()
    {
        await app.CreateProject("36 search");
        // The log length is recorded so LogSince checks only lines written after this point.
        var opened = app.LogLength;
        var host = await DataImportTests.OpenWorkspace(app, "36 search");
        await DataImportTests.Import(app, host, DataImportTests.Write("36-trees.csv", DataImportTests.TreesCsv), ImportMode.Create);
        // A one-row CSV, so the second type has a single record to look for.
        await DataImportTests.Import(app, host, DataImportTests.Write("36-posts.csv", "name,lat,lon\nPost 4,45.53,-73.63\n"), ImportMode.Create);
        await app.WaitForScreen<WorkspaceHostViewModel>();
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));

        // The filter sheet: the trees' type, then the posts' type as well.
        _ = app.OnMainThread(() => host.CurrentWorkspace!.OnToolbarItemClick(WorkspaceToolbarItems.Filter));
        var filter = await app.WaitForScreen<FilterOptionsViewModel>();
        // The imported types appear under names starting with "36-"; both must be listed before
        // either is selected.
        await app.WaitUntil(() => filter.RecordTypeFilterOptions?.Count(o => o.RecordType.Name.StartsWith("36-")) == 2, "both imported types in the filter");
        await Select(filter, "36-trees");
        // The names are sorted before comparing, so the list's own order does not matter.
        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).Order().SequenceEqual(["Ash 3", "Elm 2", "Oak 1"]), "the trees listed");
        await Select(filter, "36-posts");
        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).Order().SequenceEqual(["Ash 3", "Elm 2", "Oak 1", "Post 4"]), "the trees and the post listed");
        // Confirms the list's last search used both type filters together, not just the last one
        // picked.
        Assert.Equal(2, list.SearchViewModel.LastSearch.RecordTypeFilters!.Length);
        await app.OnMainThread(() => filter.HideCommand.ExecuteAsync(null));
        Assert.DoesNotContain("RecordTypeFilter Failed", app.LogSince(opened));

        // A site of the sample project: its workspace counts its Features (Tree, Hedgerow and Stand).
        var home = (HomeScreenViewModel)app.Home.BindingContext;
        await app.BackToHome();
        try
        {
            // Waits for the samples folder to be listed before opening it.
            await app.WaitUntil(() => home.CurrentFolder?.Folders.Any(f => f.Text == StringResources.Home_SampleProjects) == true, "the samples folder");
            await app.OnMainThread(() => ((IAsyncRelayCommand)home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
            await app.WaitUntil(() => home.Databases?.Any(d => d.Text == "Riverside Park Tree Survey") == true, "the sample project in its folder");
            var start = await app.OpenProject("Riverside Park Tree Survey");
            await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "North Lawn"), "North Lawn listed");
            // The log position is taken again, so only lines logged while opening the site are
            // checked.
            opened = app.LogLength;
            await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "North Lawn")));
            var site = await app.WaitForScreen<WorkspaceHostViewModel>();
            // Waits until the Feature option exists and reports a record count of 0.
            await app.WaitUntil(() => site.SharedFilterOptions.RecordTypeFilterOptions?.SingleOrDefault(o => o.RecordType.Name == "Feature")?.RecordCount == 0, "the Features counted");
            Assert.DoesNotContain("RecordTypeFilter Failed", app.LogSince(opened));
        }
        finally
        {
            await app.BackToHome();
            // Returns the home screen to its top folder, so later tests do not start inside the
            // samples folder.
            await app.OnMainThread(() => home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        }
    }

    /// <summary>The record type's check box on the filter sheet.</summary>
    private Task Select(FilterOptionsViewModel filter, string recordType) =>
        app.OnMainThread(() => Task.FromResult(filter.RecordTypeFilterOptions!.Single(o => o.RecordType.Name == recordType).IsSelected = true));
}
