using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Issue 52, item 1: the record form's page shows the fields' editors and moves between them.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue52RecordFormTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_point_typed_and_picked_on_the_form_s_controls_is_saved_and_listed_with_its_values()
    {
        await using var user = await app.SignedInWithoutLicence();
        var form = new Issue21RecordFormTests(app);
        var (host, database) = await form.OpenNewBasicProject("52 form");
        var edit = await form.AddFromWorkspace(host, "Point");
        var page = (EditRecordPage)await app.TopPage();
        await app.OnMainThread(() => { System.IO.File.AppendAllText("/tmp/h2dbg.txt", $"DBG displayed {edit.DisplayedFormFields.Count} visible {edit.VisibleFormFields?.Count()} traits {edit.RecordTraits?.Count} controls {Issue18ScreensTests.Descendants(page).OfType<TraitDataInputContentControl>().Count()} all {string.Join(",", Issue18ScreensTests.Descendants(page).Select(e => e.GetType().Name))}\n"); return Task.CompletedTask; });

        // Next twice, Previous: the selection moves as the view model moves it.
        var next = Buttons(page).Single(b => b.Text == "Next");
        await app.Tap(next);
        await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(0), "the first field selected");
        await app.Tap(next);
        await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(1), "the second field selected");
        await app.Tap(Buttons(page).Single(b => b.Text == "Previous"));
        await app.WaitUntil(() => edit.Selected == edit.DisplayedFormFields.ElementAtOrDefault(0), "the first field selected again");

        // Name and Description typed, Date/Time picked, Save.
        var date = new DateTime(2026, 11, 2, 9, 45, 0);
        await app.OnMainThread(() =>
        {
            Field(page, "Name").OfType<Editor>().Single().Text = "Well 52";
            Field(page, "Description").OfType<Editor>().Single().Text = "By the gate";
            Field(page, "Date/Time").OfType<NullableDatePicker>().Single().Date = date.Date;
            Field(page, "Date/Time").OfType<TimePicker>().Single().Time = date.TimeOfDay;
            return Task.CompletedTask;
        });
        await app.Tap(page.FindByName<IconButton>("SaveBtn"));
        await app.WaitUntil(() => { using var db = new SQLite.SQLiteConnection(database); return db.ExecuteScalar<int>("SELECT COUNT(*) FROM galsanex_record WHERE name = 'Well 52'") == 1; }, "Well 52 saved");
        await app.Back();
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Well 52"), "Well 52 listed");
        var item = list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "Well 52");
        Assert.Equal(RecordViewModel.ToDisplayDateString(date), item.DateSubtext);
    }

    private static System.Collections.Generic.IEnumerable<Button> Buttons(Page page) => Issue18ScreensTests.Descendants(page).OfType<Button>();

    /// <summary>The controls of the field shown under this name.</summary>
    private static System.Collections.Generic.IEnumerable<Element> Field(Page page, string name) =>
        Issue18ScreensTests.Descendants(Issue18ScreensTests.Descendants(page).OfType<TraitDataInputContentControl>()
            .Single(c => c.ViewModel?.Text == name));
}
