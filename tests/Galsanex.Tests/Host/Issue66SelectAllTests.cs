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

/// <summary>Issue 66, item 2: Select all and Deselect all of the List tab's selection menu.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue66SelectAllTests(HostedAppFixture app)
{
    [Fact]
    public async Task Select_all_ticks_every_row_and_Deselect_all_unticks_them_hides_the_menu_and_a_row_tap_opens_the_record()
    {
        var (host, _) = await new Issue21RecordFormTests(app).OpenNewBasicProject("66 select all");
        var point = (await host.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        var name = (await host.Storage.GetRecordTypeTraits(point.Id)).Single(t => t.Trait.Name == "Name");
        foreach (var well in new[] { "Well 1", "Well 2", "Well 3", "Well 4" })
        {
            await host.Storage.Insert(new Galsanex.Storage.Model.Record(well, point, new Dictionary<RecordTypeTrait, TraitDataBase> { [name] = new StringTraitData(name.Trait, well, well) }));
        }

        // The tab strip's List; a row for each record, as the list's item template makes it.
        var page = await app.TopPage();
        await app.TapTouch(Issue18ScreensTests.Descendants(page.FindByName<Frame>("TabStrip")).OfType<Grid>().Single(g => g.BindingContext is WorkspaceListViewModel));
        WorkspaceListView? list = null;
        await app.WaitUntil(() => (list = Issue18ScreensTests.Descendants(page.FindByName<DataTemplateView>("TabContent")).OfType<WorkspaceListView>().SingleOrDefault()) != null, "the List tab's list view");
        var rows = list!.FindByName<CollectionView>("ListView");
        var items = () => ((IEnumerable<RecordListItemViewModel>)rows.ItemsSource).ToList();
        await app.WaitUntil(() => items().Count == 4, "the four wells listed");
        var row = await app.OnMainThread(() => Task.FromResult(items().ToDictionary(i => i.Result.RecordName, i =>
        {
            var view = (View)rows.ItemTemplate.CreateContent();
            view.BindingContext = i;
            return view;
        })));
        var ticked = () => row.Keys.Where(w => Issue18ScreensTests.Descendants(row[w]).OfType<CheckBox>().Single().IsChecked).OrderBy(w => w).ToList();
        var menu = Issue18ScreensTests.Descendants(list).OfType<RecordSelectionMenuView>().Single();
        var selectAll = () => Issue18ScreensTests.Descendants(menu).OfType<IconButton>().Single(b => b.BindingContext is MenuItem<RecordMultiSelectViewModel.MenuItems> { Key: RecordMultiSelectViewModel.MenuItems.SelectAll });
        var selection = list.ViewModel.SearchViewModel.SelectionViewModel;

        // Well 1's box ticked shows the menu; its Select all ticks all four, and the menu stays with Deselect all.
        await app.OnMainThread(() => Task.FromResult(Issue18ScreensTests.Descendants(row["Well 1"]).OfType<CheckBox>().Single().IsChecked = true));
        await app.WaitUntil(() => menu.IsVisible, "the selection menu");
        await app.Tap(selectAll());
        await app.WaitUntil(() => selection.SelectedItems.Count == 4, "four selected");
        await Task.Delay(1000);
        Assert.Equal(["Well 1", "Well 2", "Well 3", "Well 4"], ticked());
        Assert.Equal(StringResources.DeselectAll, selectAll().LabelText);
        Assert.True(menu.IsVisible);
        Assert.Equal(SelectionMode.Multiple, rows.SelectionMode);

        // Deselect all: nothing ticked or counted, the menu hidden, the list out of multiple selection.
        await app.Tap(selectAll());
        await app.WaitUntil(() => selection.SelectedItems.Count == 0, "none selected");
        await Task.Delay(1000);
        Assert.Empty(ticked());
        Assert.False(menu.IsVisible);
        Assert.Equal(SelectionMode.None, rows.SelectionMode);
        Assert.Equal(StringResources.SelectAll, selectAll().LabelText);

        // A tap on Well 2's row opens its workspace.
        await app.TapTouch(row["Well 2"]);
        var navigator = app.Hosted.Services.Ioc.Get<GalsanexNavigator>();
        await app.WaitUntil(() => navigator.GetNavigationStack().Last().BindingContext is WorkspaceHostViewModel { RecordDetails.Record.Name: "Well 2" }, "Well 2's workspace");
        await app.BackToHome();
    }
}
