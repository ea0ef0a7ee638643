/*
 * Drives the List tab of a workspace through its rows' check boxes. Ticks and unticks are checked
 * against both the boxes and the selection view model's count. The selection menu's Delete removes
 * the ticked records once its prompt is answered, and a plain row tap opens a record.
 * OpenListOfFourWells builds the common start, which RecordsListSelectAllTests reuses: a new Basic
 * project with four Point records and the List tab open. It returns the database path, the list
 * view, its CollectionView, a live reader of its items and a bound row view per record name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Records ticked on the List tab through their rows' check boxes.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordsListSelectionTests(HostedAppFixture app)
{
    [Fact]
    public async Task Two_rows_ticked_on_the_List_stay_selected_and_its_Delete_deletes_the_two_while_a_tap_with_nothing_ticked_opens_the_record()
    {
        var (database, list, _, items, row) = await OpenListOfFourWells(app, "63 list");
        // The rows are views made from the item template and bound by hand, so ticking a box
        // reaches the selection only through that view's bindings to its item view model.
        var box = (string well) => MenuSheetsAndScreensTests.Descendants(row[well]).OfType<CheckBox>().Single();
        // Set on the main thread because the check box is a Xamarin.Forms view; Task.FromResult
        // only wraps the assignment so OnMainThread has a task to await.
        var tick = (string well, bool on) => app.OnMainThread(() => Task.FromResult(box(well).IsChecked = on));
        var selection = list.ViewModel.SearchViewModel.SelectionViewModel;

        // Well 1 and Well 3 ticked; Well 2 ticked and unticked: two shown ticked and counted.
        await tick("Well 1", true);
        await tick("Well 3", true);
        await tick("Well 2", true);
        // Ticking and then unticking Well 2 checks that an untick takes the record out of the
        // selection again.
        await tick("Well 2", false);
        await Task.Delay(1000);
        // The selected names are sorted before the comparison, so the order of ticking doesn't
        // matter, but any extra or missing record fails it.
        await app.WaitUntil(() => selection.SelectedItems.Select(r => r.RecordName).OrderBy(n => n).SequenceEqual(["Well 1", "Well 3"]), "Well 1 and Well 3 selected");
        // The boxes on the rows must agree with the view model: exactly the same two names ticked.
        Assert.Equal(["Well 1", "Well 3"], row.Keys.Where(w => box(w).IsChecked).OrderBy(w => w));

        // The selection's Delete, confirmed: two left, also once the project is opened again.
        app.Hosted.Services.AnswerPrompt = () => StringResources.Delete;
        // Number of messages shown so far, so the check after the delete looks only at messages
        // shown from then on.
        var shown = app.Hosted.Services.Shown.Count;
        try
        {
            // Delete is found by its label among the list's icon buttons; the confirmation it
            // raises is answered with the Delete text set just above.
            await app.Tap(MenuSheetsAndScreensTests.Descendants(list).OfType<IconButton>().Single(b => b.LabelText == StringResources.MultiSelect_Delete));
            await app.WaitUntil(() => items().Select(i => i.Result.RecordName).OrderBy(n => n).SequenceEqual(["Well 2", "Well 4"]), "Well 2 and Well 4 left");
        }
        finally
        {
            // Put back in finally, so later prompts get a null answer even when the wait fails.
            app.Hosted.Services.AnswerPrompt = () => null;
        }
        // The message after the delete must contain the records text formatted with the count 2.
        Assert.Contains(app.Hosted.Services.Shown.Skip(shown), s => s.Contains(string.Format(StringResources.RecordMultiSelect_RecordsText, 2)));

        // Nothing ticked: a tap on Well 2's row opens its workspace.
        await app.TapTouch(row["Well 2"]);
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        // With no box ticked the row tap navigates instead of selecting; the top page must be
        // bound to a workspace host showing Well 2.
        await app.WaitUntil(() => navigator.GetNavigationStack().Last().BindingContext is WorkspaceHostViewModel { RecordDetails.Record.Name: "Well 2" }, "Well 2's workspace");

        // Creating another project and then opening this one again checks the delete after the
        // project has been reloaded, not just in the open list.
        await app.CreateProject("63 other");
        await DataImportTests.OpenWorkspace(app, "63 list");
        using var db = new SQLite.SQLiteConnection(database);
        // Read straight from the SQLite file: only the two unticked wells remain in
        // galsanex_record.
        Assert.Equal(["Well 2", "Well 4"], db.QueryScalars<string>("SELECT name FROM galsanex_record ORDER BY name"));
        await app.BackToHome();
    }

    /// <summary>A new Basic project with Well 1 to 4, its tab strip's List: the list view, its rows' items and a row for each record, as the list's item template makes it.</summary>
    internal static async Task<(string Database, WorkspaceListView List, CollectionView Rows, Func<List<RecordListItemViewModel>> Items, Dictionary<string, View> Row)> OpenListOfFourWells(HostedAppFixture app, string project)
    {
        var (host, database) = await new RecordFormTests(app).OpenNewBasicProject(project);
        var point = (await host.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        var name = (await host.Storage.GetRecordTypeTraits(point.Id)).Single(t => t.Trait.Name == "Name");
        foreach (var well in new[] { "Well 1", "Well 2", "Well 3", "Well 4" })
        {
            // Each well is a Point record whose Name trait holds its name.
            await host.Storage.Insert(new Galsanex.Storage.Model.Record(well, point, new Dictionary<RecordTypeTrait, TraitDataBase> { [name] = new StringTraitData(name.Trait, well, well) }));
        }

        // The tab strip's List; a row for each record, as the list's item template makes it.
        var page = await app.TopPage();
        // The List tab is the tab strip's grid bound to a WorkspaceListViewModel.
        await app.TapTouch(MenuSheetsAndScreensTests.Descendants(page.FindByName<Frame>("TabStrip")).OfType<Grid>().Single(g => g.BindingContext is WorkspaceListViewModel));
        WorkspaceListView? list = null;
        // The list view appears in the tab content some time after the tap, so it is polled;
        // SingleOrDefault gives null until then, and the assignment keeps the view found.
        await app.WaitUntil(() => (list = MenuSheetsAndScreensTests.Descendants(page.FindByName<DataTemplateView>("TabContent")).OfType<WorkspaceListView>().SingleOrDefault()) != null, "the List tab's list view");
        var rows = list!.FindByName<CollectionView>("ListView");
        // A function rather than a list, so each call reads the CollectionView's current
        // ItemsSource, which shrinks after a delete.
        var items = () => ((IEnumerable<RecordListItemViewModel>)rows.ItemsSource).ToList();
        await app.WaitUntil(() => items().Count == 4, "the four wells listed");
        // Keyed by record name, so ToDictionary throws if two items share a name; the template
        // content is created on the main thread.
        var row = await app.OnMainThread(() => Task.FromResult(items().ToDictionary(i => i.Result.RecordName, i =>
        {
            var view = (View)rows.ItemTemplate.CreateContent();
            view.BindingContext = i;
            return view;
        })));
        return (database, list, rows, items, row);
    }
}
