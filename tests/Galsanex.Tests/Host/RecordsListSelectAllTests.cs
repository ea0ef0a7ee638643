using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Select all and Deselect all of the List tab's selection menu.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordsListSelectAllTests(HostedAppFixture app)
{
    [Fact]
    public async Task Select_all_ticks_every_row_and_Deselect_all_unticks_them_hides_the_menu_and_a_row_tap_opens_the_record()
    {
        var (_, list, rows, _, row) = await RecordsListSelectionTests.OpenListOfFourWells(app, "66 select all");
        var ticked = () => row.Keys.Where(w => MenuSheetsAndScreensTests.Descendants(row[w]).OfType<CheckBox>().Single().IsChecked).OrderBy(w => w).ToList();
        var menu = MenuSheetsAndScreensTests.Descendants(list).OfType<RecordSelectionMenuView>().Single();
        var selectAll = () => MenuSheetsAndScreensTests.Descendants(menu).OfType<IconButton>().Single(b => b.BindingContext is MenuItem<RecordMultiSelectViewModel.MenuItems> { Key: RecordMultiSelectViewModel.MenuItems.SelectAll });
        var selection = list.ViewModel.SearchViewModel.SelectionViewModel;

        // Well 1's box ticked shows the menu; its Select all ticks all four, and the menu stays with Deselect all.
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(row["Well 1"]).OfType<CheckBox>().Single().IsChecked = true));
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
