/*
 * Drives the hosted app through a project's workspace: a record is stored directly, the List tab
 * is opened by tapping its tab-strip entry, and the record's row is tapped to push a workspace
 * whose Details tab shows the record's values. Each step waits on the UI through the fixture's
 * WaitUntil, because views are built asynchronously after a tap. TapTouch, added to the shared
 * fixture, replays a tap by raising the touch effect's completion on the main thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The workspace's List and Details tabs show the page's own list and record-details views.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class WorkspaceTabsTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_List_tab_lists_the_project_s_records_and_a_row_s_tap_opens_the_record_s_Details_tab_with_its_values()
    {
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("tabs list");
        // Single throws unless the new basic project holds exactly one record type named Point,
        // and the next lines need exactly one Name and one Description field on it.
        var point = (await host.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        var fields = await host.Storage.GetRecordTypeTraits(point.Id);
        var (name, description) = (fields.Single(t => t.Trait.Name == "Name"), fields.Single(t => t.Trait.Name == "Description"));
        await host.Storage.Insert(new Galsanex.Storage.Model.Record("Gate A", point, new Dictionary<RecordTypeTrait, TraitDataBase>
        {
            [name] = new StringTraitData(name.Trait, "Gate A", "Gate A"),
            [description] = new StringTraitData(description.Trait, "main gate", "main gate"),
        }));

        // The tab strip's List.
        var page = await app.TopPage();
        // Tabs are found by the view model bound to each grid in the strip rather than by their
        // text, so the List entry is the grid whose BindingContext is a WorkspaceListViewModel.
        var tabs = MenuSheetsAndScreensTests.Descendants(page.FindByName<Frame>("TabStrip")).OfType<Grid>();
        await app.TapTouch(tabs.Single(g => g.BindingContext is WorkspaceListViewModel));
        var tab = page.FindByName<DataTemplateView>("TabContent");
        WorkspaceListView? list = null;
        // The lambda assigns list as a side effect, so once WaitUntil returns, the view it found
        // is kept for the next step.
        await app.WaitUntil(() => (list = MenuSheetsAndScreensTests.Descendants(tab).OfType<WorkspaceListView>().SingleOrDefault()) != null, "the List tab's list view");
        var rows = list!.FindByName<CollectionView>("ListView");
        await app.WaitUntil(() => ((IEnumerable<RecordListItemViewModel>)rows.ItemsSource).Any(r => r.Result.RecordName == "Gate A"), "Gate A listed");

        // A tap on Gate A's row, as its cell (the list's item template) takes it: the record's workspace on its Details tab.
        var row = await app.OnMainThread(() => Task.FromResult((View)rows.ItemTemplate.CreateContent()));
        await app.OnMainThread(() => Task.FromResult(row.BindingContext = ((IEnumerable<RecordListItemViewModel>)rows.ItemsSource).Single(r => r.Result.RecordName == "Gate A")));
        await app.TapTouch(row);
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        // The property pattern matches only when the top of the navigation stack is a workspace
        // host whose details hold the record named Gate A.
        await app.WaitUntil(() => navigator.GetNavigationStack().Last().BindingContext is WorkspaceHostViewModel { RecordDetails.Record.Name: "Gate A" }, "Gate A's workspace");
        var details = (await app.TopPage()).FindByName<DataTemplateView>("TabContent");
        await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(details).OfType<RecordDetailsView>().Any(), "the Details tab's record view");
        var view = MenuSheetsAndScreensTests.Descendants(details).OfType<RecordDetailsView>().Single();
        await app.WaitUntil(() => new[] { "Gate A", "main gate" }.All(MenuSheetsAndScreensTests.Descendants(view).OfType<Label>().Select(l => l.Text).Contains), "Gate A's values shown");
        // Returns the app to its home page, because the fixture is shared by the collection's
        // tests.
        await app.BackToHome();
    }
}

public sealed partial class HostedAppFixture
{
    /// <summary>A tap on a control with a touch effect (a tab, a list row), as the platform effect reports its end.</summary>
    public Task TapTouch(View view) => OnMainThread(() =>
    {
        // First throws if the view carries no TouchEffect, so the tap fails at once on a control
        // without one.
        view.Effects.OfType<Xamarin.CommunityToolkit.Effects.TouchEffect>().First().HandleTouchCompleted(view);
        return Task.CompletedTask;
    });
}
