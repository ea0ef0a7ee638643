/*
 * Drives the hosted app's first jobs through the view models of its screens: creating a project,
 * opening it, adding a record and searching its records. All tests share one HostedAppFixture, so
 * projects made by one test stay on the home list for the others. Each test therefore uses its own
 * project name, which keeps the lookups by name with Single unambiguous.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The first jobs on the hosted app's path, each done as a user would: through the view models of the
/// screens the app shows, their commands run on the app's main thread.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class FirstJobTests(HostedAppFixture app)
{
    [Fact]
    public async Task Creating_a_project_from_a_template_lists_it_on_the_home_screen()
    {
        await app.CreateProject("Job one");

        // Single fails if no row carries the name, or more than one does. The file check shows the
        // project was written to disk and not only listed.
        var item = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "Job one");
        Assert.True(File.Exists(item.DbFilePath));
    }

    [Fact]
    public async Task Opening_a_project_with_levels_from_the_home_list_shows_its_start_screen()
    {
        await app.CreateProject("Job two", ReservedTemplates.GetBasicRelationshipTemplate());

        var start = await app.OpenProject("Job two");

        // The storage's active database name shows the right project was opened, and the start
        // screen must show the template's form named "job".
        Assert.Equal("Job two", start.Storage.ActiveDatabaseName);
        Assert.Equal("job", start.FormName);
    }

    [Fact]
    public async Task Adding_a_record_with_its_form_and_saving_it_lists_it_on_the_start_screen()
    {
        // The handle is disposed when the test ends, whether it passes or fails.
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("Job three", HostedAppFixture.PointLevelTemplate());
        var start = await app.OpenProject("Job three");

        await app.AddRecord(start, "Site A");

        // The save completes asynchronously, so the list is polled instead of asserted at once;
        // the text names what was awaited if the wait fails.
        await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "Site A"), "Site A on the start screen");
    }

    [Fact]
    public async Task Searching_a_project_s_records_by_name_finds_the_saved_record()
    {
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("Job four", HostedAppFixture.PointLevelTemplate());
        var start = await app.OpenProject("Job four");
        await app.AddRecord(start, "North field");
        await app.AddRecord(start, "South field");
        var search = start.SearchViewModel;
        // Both records are awaited first, so a single result later comes from the search text and
        // not from a record still being saved.
        await app.WaitUntil(() => search.SearchResults.Count == 2, "both records found");

        await app.OnMainThread(() =>
        {
            // The search icon, then the search bar's text binding.
            search.ToggleSearchBoxCommand.Execute(null);
            search.SearchBoxText = "South";
            return Task.CompletedTask;
        });

        // SequenceEqual demands exactly one result, so "North field" still being listed fails the
        // test.
        await app.WaitUntil(() => search.SearchResults.Select(r => r.RecordName).SequenceEqual(["South field"]), "only South field found");
    }
}
