using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Issue 52, items 3 and 4: the record picker lists and picks records; the field-value filter page shows its filters.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class Issue52SearchFilterTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_child_Point_s_Job_field_picks_Job_North_from_the_picker_searched_for_north_and_is_saved_linked_to_it()
    {
        await using var user = await app.SignedInWithoutLicence();
        var records = new Issue36RecordsTests(app);
        var job = await records.OpenJob("52 pick");
        await job.Storage.Insert(new Galsanex.Storage.Model.Record("Job North", (await job.Storage.GetRecordTypes()).Single(t => t.Name == "Job"), new Dictionary<RecordTypeTrait, TraitDataBase>()));
        var edit = await records.ChildForm(job);
        var field = (LinkTraitDataEditor)edit.RecordTraits!.Single(e => e.Text == "Job").TraitData;

        // The Job field's search button opens the picker: it lists the jobs; "north" narrows them to Job North.
        await app.OnMainThread(() => ((IAsyncRelayCommand)field.ShowSearchDialogCommand).ExecuteAsync(null));
        await app.WaitForScreen<SearchDialogViewModel>();
        var picker = await app.TopPage();
        await app.WaitUntil(() => Rows(picker).Select(r => r.Text).Order().SequenceEqual(["Job North", "Job South"]), "the jobs listed");
        await app.OnMainThread(() => Task.FromResult(Issue18ScreensTests.Descendants(picker).OfType<EntryView>().Single().Text = "north"));
        await app.WaitUntil(() => Rows(picker).Select(r => r.Text).SequenceEqual(["Job North"]), "the list narrowed to Job North");

        // A tap on Job North picks it; Save stores the Point linked to it.
        await app.Tap(Rows(picker).Single());
        await app.WaitForScreen<EditRecordViewModel>();
        Assert.Equal("Job North", field.SelectedRecord?.RecordName);
        await new Issue21RecordFormTests(app).SaveAs(edit, "52 Well");
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "52 pick").DbFilePath;
        await app.WaitUntil(() => Linked(database, "52 Well").SequenceEqual(["Job North"]), "52 Well stored linked to Job North");

        // Job South's add-existing Points: the picker lists the Points with no job; two picked, the first removed, OK.
        var point = (await job.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        foreach (var name in new[] { "52 Post A", "52 Post B" })
        {
            await job.Storage.Insert(new Galsanex.Storage.Model.Record(name, point, new Dictionary<RecordTypeTrait, TraitDataBase>()));
        }
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        // The job's related Features (the workspace's add-existing), as the workspace lists them.
        var points = (await job.ContextualRecordTypes!.FetchRelatedFormViewModels()).Single(r => r.RecordType.Name == "Feature");
        await points.LoadAsync();
        await app.WaitUntil(() => points.IsExistingItemLinkable == true, "Points to link");
        await app.OnMainThread(() => points!.AddRelationshipCommand.ExecuteAsync(null));
        await app.WaitForScreen<SearchDialogViewModel>();
        picker = await app.TopPage();
        await app.WaitUntil(() => Rows(picker).Count(r => r.Text.StartsWith("52 Post")) == 2, "the Points listed");
        await app.Tap(Rows(picker).Single(r => r.Text == "52 Post A"));
        await app.Tap(Rows(picker).Single(r => r.Text == "52 Post B"));
        await app.WaitUntil(() => Removes(picker).Length == 2, "both in the picked list");
        await app.Tap(Removes(picker).Single(b => ((Galsanex.Model.RecordViewModel)b.BindingContext).RecordName == "52 Post A"));
        await app.WaitUntil(() => Removes(picker).Length == 1, "52 Post A removed from the picked list");
        await app.Tap(Issue18ScreensTests.Descendants(picker).OfType<Button>().Single(b => b.Text == "OK"));
        await app.WaitUntil(() => Linked(database, "52 Post B").SequenceEqual(["Job South"]), "52 Post B linked to Job South");
        Assert.Empty(Linked(database, "52 Post A"));
        await app.BackToHome();
    }

    /// <summary>The names of the records the stored record links to.</summary>
    private static string[] Linked(string database, string record)
    {
        using var db = new SQLite.SQLiteConnection(database);
        return db.QueryScalars<string>(
            "SELECT j.name FROM galsanex_link l JOIN galsanex_record j ON j.id = l.targetRecordId JOIN galsanex_record r ON r.id = l.recordId WHERE r.name = ?", record).ToArray();
    }

    /// <summary>The Remove buttons of the picker's picked list.</summary>
    private static Button[] Removes(Page picker) =>
        Issue18ScreensTests.Descendants(picker).OfType<Button>().Where(b => b.Text == "Remove").ToArray();

    /// <summary>The picker's result rows: the labels a tap picks.</summary>
    private static Label[] Rows(Page picker) =>
        Issue18ScreensTests.Descendants(picker).OfType<Label>().Where(l => l.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToArray();
}
