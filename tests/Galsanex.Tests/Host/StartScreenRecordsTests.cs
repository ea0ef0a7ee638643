/*
 * Opens the bundled sample project, then a new project made from the Tree sample template, then
 * the sample again, checking each start screen's records. The middle project must list nothing
 * once its search has finished, which catches the previous project's items lingering. On the
 * sample's second opening, a site is opened to its Details and the log written since then must
 * contain no NullReferenceException. The finally block returns home's folder to the home folder,
 * because OpenSample leaves the samples folder as current.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Each project's start screen lists its own records, not those of the project opened before it.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class StartScreenRecordsTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task The_sample_lists_its_sites_a_Tree_Survey_project_after_it_none_and_the_sample_again_its_sites_whose_details_open()
    {
        // Already in alphabetical order, because Listed sorts before comparing.
        string[] sites = ["North Lawn", "Old Orchard", "River Walk"];
        var start = await OpenSample();
        await app.WaitUntil(() => Listed().SequenceEqual(sites), "the sample's sites");

        await app.CreateProject("51 SO Trees", TemplateLoader.GetTreeSample());
        start = await app.OpenProject("51 SO Trees");
        // Items can only be judged once a search has run and finished.
        await app.WaitUntil(() => start.SearchViewModel.LastSearch != null && !start.SearchViewModel.IsSearching, "its records searched");
        // The extra pause gives stale items from the previous project time to appear before Items
        // is checked for being empty.
        await Task.Delay(500);
        Assert.Empty(start.Items);

        start = await OpenSample();
        try
        {
            await app.WaitUntil(() => Listed().SequenceEqual(sites), "the sample's sites again");
            // Marks the log's current length, so LogSince checks only the lines written after the
            // site was opened.
            var opened = app.LogLength;
            await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "North Lawn")));
            var site = await app.WaitForScreen<WorkspaceHostViewModel>();
            await app.WaitUntil(() => site.SelectableWorkspaces?.OfType<WorkspaceDetailsViewModel>().Any() == true, "the site's Details");
            // Details may be added to SelectableWorkspaces after the host is shown, so its
            // presence is polled for before it is selected.
            await app.OnMainThread(() => site.SetCurrentWorkspace(site.SelectableWorkspaces.OfType<WorkspaceDetailsViewModel>().Single()));
            await app.WaitUntil(() => site.RecordDetails.Record?.Name == "North Lawn", "North Lawn's details");
            Assert.DoesNotContain("NullReferenceException", app.LogSince(opened));
        }
        finally
        {
            await app.BackToHome();
            await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        }

        // The local function captures the variable start, not its value, so it always lists the
        // start screen opened last.
        string[] Listed() => start.Items.Select(i => i.RecordName!).Order().ToArray();
    }

    /// <summary>Home: the samples folder, the sample project in it.</summary>
    private async Task<StartScreenViewModel> OpenSample()
    {
        await app.BackToHome();
        // The projects must be loaded before folder navigation can take effect.
        await app.WaitUntil(() => Home.CurrentFolder != null, "the projects");
        // The home folder is selected first, because the samples folder is a child of it.
        await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        await app.WaitUntil(() => Home.CurrentFolder?.Folders.Any(f => f.Text == StringResources.Home_SampleProjects) == true, "the samples folder");
        await app.OnMainThread(() => ((IAsyncRelayCommand)Home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "Riverside Park Tree Survey") == true, "the sample project in its folder");
        return await app.OpenProject("Riverside Park Tree Survey");
    }
}
