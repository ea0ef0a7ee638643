/*
 * Drives the record picker and the field-value filter page in the hosted app, locating controls by
 * walking the visual tree with MenuSheetsAndScreensTests.Descendants. The picker test borrows the
 * job and child-form helpers of StartScreenPlusAndChildFormTests and SaveAs from RecordFormTests.
 * It picks through SearchDialogViewModel pages and checks galsanex_link rows with Linked. The
 * filter test inserts Points directly into storage and then edits filter rows through OpenFilters
 * and SetFilter. After each Apply it compares the sorted names the list shows. Both tests end with
 * BackToHome so the next test in the shared collection starts from the home screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The record picker lists and picks records; the field-value filter page shows its filters.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordPickerAndFieldFilterTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_child_Point_s_Job_field_picks_Job_North_from_the_picker_searched_for_north_and_is_saved_linked_to_it()
    {
        await using var user = await app.SignedInWithoutLicence();
        // Reuses that class's helpers with the same app fixture, so its job project and child form
        // are built exactly as its own tests build them.
        var records = new StartScreenPlusAndChildFormTests(app);
        var job = await records.OpenJob("52 pick");
        // Job North is inserted straight into storage with no field values; the project already
        // holds Job South, which the picker must also list.
        await job.Storage.Insert(new Galsanex.Storage.Model.Record("Job North", (await job.Storage.GetRecordTypes()).Single(t => t.Name == "Job"), new Dictionary<RecordTypeTrait, TraitDataBase>()));
        var edit = await records.ChildForm(job);
        // The Point's Job field is the single trait labelled Job, and its editor is a
        // LinkTraitDataEditor.
        var field = (LinkTraitDataEditor)edit.RecordTraits!.Single(e => e.Text == "Job").TraitData;

        // The Job field's search button opens the picker: it lists the jobs; "north" narrows them to Job North.
        await app.OnMainThread(() => ((IAsyncRelayCommand)field.ShowSearchDialogCommand).ExecuteAsync(null));
        await app.WaitForScreen<SearchDialogViewModel>();
        var picker = await app.TopPage();
        // The row labels are sorted before comparison, so the order in which the picker shows the
        // jobs does not matter.
        await app.WaitUntil(() => Rows(picker).Select(r => r.Text).Order().SequenceEqual(["Job North", "Job South"]), "the jobs listed");
        // The search text is set on the picker's only EntryView on the main thread, and
        // Task.FromResult wraps the assignment for OnMainThread.
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(picker).OfType<EntryView>().Single().Text = "north"));
        await app.WaitUntil(() => Rows(picker).Select(r => r.Text).SequenceEqual(["Job North"]), "the list narrowed to Job North");

        // A tap on Job North picks it; Save stores the Point linked to it.
        await app.Tap(Rows(picker).Single());
        await app.WaitForScreen<EditRecordViewModel>();
        Assert.Equal("Job North", field.SelectedRecord?.RecordName);
        await new RecordFormTests(app).SaveAs(edit, "52 Well");
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "52 pick").DbFilePath;
        // The link is written when the save completes, so the database is polled until the Point's
        // only link targets Job North.
        await app.WaitUntil(() => Linked(database, "52 Well").SequenceEqual(["Job North"]), "52 Well stored linked to Job North");

        // Job South's add-existing Points: the picker lists the Points with no job; two picked, the first removed, OK.
        var point = (await job.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        foreach (var name in new[] { "52 Post A", "52 Post B" })
        {
            // Two Points with no job are inserted, so they can be offered when existing records
            // are linked.
            await job.Storage.Insert(new Galsanex.Storage.Model.Record(name, point, new Dictionary<RecordTypeTrait, TraitDataBase>()));
        }
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        // The job's related Features (the workspace's add-existing), as the workspace lists them.
        var points = (await job.ContextualRecordTypes!.FetchRelatedFormViewModels()).Single(r => r.RecordType.Name == "Feature");
        await points.LoadAsync();
        // Linking existing records is offered only after LoadAsync, so the wait comes before the
        // command runs.
        await app.WaitUntil(() => points.IsExistingItemLinkable == true, "Points to link");
        await app.OnMainThread(() => points.AddRelationshipCommand.ExecuteAsync(null));
        await app.WaitForScreen<SearchDialogViewModel>();
        picker = await app.TopPage();
        // Only names starting with 52 Post are counted, which leaves other Points in the project
        // out of the check.
        await app.WaitUntil(() => Rows(picker).Count(r => r.Text.StartsWith("52 Post")) == 2, "the Points listed");
        await app.Tap(Rows(picker).Single(r => r.Text == "52 Post A"));
        await app.Tap(Rows(picker).Single(r => r.Text == "52 Post B"));
        // Each tap adds the record to the picked list, which gives it a Remove button.
        await app.WaitUntil(() => Removes(picker).Length == 2, "both in the picked list");
        // The Remove button's BindingContext is the picked record, which is how the one for 52
        // Post A is found.
        await app.Tap(Removes(picker).Single(b => ((Galsanex.Model.RecordViewModel)b.BindingContext).RecordName == "52 Post A"));
        await app.WaitUntil(() => Removes(picker).Length == 1, "52 Post A removed from the picked list");
        await app.Tap(MenuSheetsAndScreensTests.Descendants(picker).OfType<Button>().Single(b => b.Text == "OK"));
        // OK links only what remains picked. 52 Post B gets one link to Job South, and 52 Post A
        // gets none.
        await app.WaitUntil(() => Linked(database, "52 Post B").SequenceEqual(["Job South"]), "52 Post B linked to Job South");
        Assert.Empty(Linked(database, "52 Post A"));
        await app.BackToHome();
    }

    [Fact]
    public async Task Description_contains_gate_lists_the_matching_Points_a_second_filter_matches_any_then_all_and_a_deleted_filter_no_longer_applies()
    {
        await using var user = await app.SignedInWithoutLicence();
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("52 filter");
        var point = (await host.Storage.GetRecordTypes()).Single(t => t.Name == "Point");
        var fields = await host.Storage.GetRecordTypeTraits(point.Id);
        var (nameField, description) = (fields.Single(t => t.Trait.Name == "Name"), fields.Single(t => t.Trait.Name == "Description"));
        // Worked cases: gate appears in the descriptions of Gate A and Fence B, and B appears in
        // the names of Fence B and Post B.
        foreach (var (name, text) in new[] { ("Gate A", "main gate"), ("Fence B", "fence by the gate"), ("Post B", "fence post") })
        {
            await host.Storage.Insert(new Galsanex.Storage.Model.Record(name, point, new Dictionary<RecordTypeTrait, TraitDataBase>
            {
                [nameField] = new StringTraitData(nameField.Trait, name, name),
                [description] = new StringTraitData(description.Trait, text, text),
            }));
        }
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        // Listed sorts names alphabetically, so the expected sequences here are in alphabetical
        // order.
        await app.WaitUntil(() => Listed(list).SequenceEqual(["Fence B", "Gate A", "Post B"]), "the three Points listed");

        // Description contains gate, Apply.
        var page = await OpenFilters(host);
        // The page opened from Description has one row, which is already on that field, so only
        // the comparison and value are set.
        await SetFilter(Filters(page).Single(), "gate");
        await app.Tap(Button(page, "Apply"));
        await app.WaitUntil(() => Listed(list).SequenceEqual(["Fence B", "Gate A"]), "the Points whose description holds gate");

        // Add filter: Name contains B; Match any, Apply; then Match all, Apply.
        page = await OpenFilters(host);
        await app.Tap(Button(page, "Add filter"));
        await app.WaitUntil(() => Filters(page).Length == 2, "a second filter row");
        var second = Filters(page)[1];
        // The new row's Field selector is set to the menu item whose trait is Name, found among
        // its ItemsSource entries.
        await app.OnMainThread(() => Task.FromResult(Selector(second, "Field").SelectedItem = ((System.Collections.IEnumerable)Selector(second, "Field").ItemsSource).Cast<MenuItem<RecordTypeTrait>>().Single(m => m.Key.Trait.Name == "Name")));
        await SetFilter(second, "B");
        await app.Tap(Button(page, "Match any"));
        await app.Tap(Button(page, "Apply"));
        // Match any joins the filters with or. Gate A and Fence B match on gate, and Post B
        // matches on B, so all three are listed.
        await app.WaitUntil(() => Listed(list).SequenceEqual(["Fence B", "Gate A", "Post B"]), "the Points whose description holds gate or whose name holds B");
        page = await OpenFilters(host);
        await app.WaitUntil(() => Filters(page).Length == 2, "both filters");
        await app.Tap(Button(page, "Match all"));
        await app.Tap(Button(page, "Apply"));
        // Match all needs both to hold, and only Fence B has gate in its description and B in its
        // name.
        await app.WaitUntil(() => Listed(list).SequenceEqual(["Fence B"]), "the Point whose description holds gate and whose name holds B");

        // The gate filter's delete, Apply: the name filter alone applies.
        page = await OpenFilters(host);
        await app.WaitUntil(() => Filters(page).Length == 2, "both filters");
        // The row whose value entry reads gate holds exactly one IconButton, its delete.
        await app.Tap(MenuSheetsAndScreensTests.Descendants(Filters(page).Single(f => Value(f)!.Text == "gate")).OfType<IconButton>().Single());
        await app.WaitUntil(() => Filters(page).Length == 1, "the gate filter deleted");
        await app.Tap(Button(page, "Apply"));
        // With only Name contains B left, Fence B and Post B remain.
        await app.WaitUntil(() => Listed(list).SequenceEqual(["Fence B", "Post B"]), "the Points whose name holds B");
        await app.BackToHome();
    }

    /// <summary>The List's filter sheet: Point's Description (or its applied filter) opens the field-value filter page.</summary>
    internal async Task<Page> OpenFilters(WorkspaceHostViewModel host)
    {
        // The sheet may already be on top, and then the toolbar click is skipped. Otherwise the
        // click's task is not awaited, and the sheet is waited for on its own.
        if ((await app.TopPage()).BindingContext is not FilterOptionsViewModel)
        {
            _ = app.OnMainThread(() => host.CurrentWorkspace!.OnToolbarItemClick(WorkspaceToolbarItems.Filter));
        }
        var sheet = await app.WaitForScreen<FilterOptionsViewModel>();
        RecordTypeFilterOption? type = null;
        await app.WaitUntil(() => (type = sheet.RecordTypeFilterOptions?.SingleOrDefault(o => o.RecordType.Name == "Point")) != null, "Point on the filter sheet");
        // Point is toggled on only when it is off, since a click on a toggled row would turn it
        // off.
        if (!type!.IsToggled)
        {
            await app.OnMainThread(() => type.ClickCommand.ExecuteAsync(null));
        }
        TraitFilterOption? field = null;
        await app.WaitUntil(() => (field = type.Children?.OfType<TraitFilterOption>().SingleOrDefault(t => t.RecordTypeTrait.Trait.Name == "Description")) != null, "Point's Description on the filter sheet");
        // Once applied, the field lists its filter, whose tap opens the page.
        var row = field!.Children?.OfType<AppliedTraitFilterOption>().FirstOrDefault() ?? (CascadingSelectionItem)field;
        await app.OnMainThread(() => row.ClickCommand.ExecuteAsync(null));
        await app.WaitForScreen<TraitFilterEditorViewModel>();
        var page = await app.TopPage();
        // The rows are built after the page appears, so callers receive the page only once at
        // least one row exists.
        await app.WaitUntil(() => Filters(page).Length > 0, "the filter rows");
        return page;
    }

    /// <summary>A filter row whose field is chosen: Contains, the value typed.</summary>
    private async Task SetFilter(CreateFilterView row, string value)
    {
        // A row's comparison list and value entry appear after its field is chosen, so both are
        // waited for first.
        await app.WaitUntil(() => Selector(row, "Comparison")?.ItemsSource != null && Value(row) != null, "the row's comparison and value");
        await app.OnMainThread(() =>
        {
            var comparison = Selector(row, "Comparison");
            // Contains is the single comparison entry whose Comparison is Comparison.Contains.
            comparison.SelectedItem = ((System.Collections.IEnumerable)comparison.ItemsSource).Cast<ComparisonTypeViewModel>().Single(c => c.Comparison == Comparison.Contains);
            Value(row)!.Text = value;
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Every CreateFilterView on the page in visual-tree order, so index 1 is the second row.
    /// </summary>
    private static CreateFilterView[] Filters(Page page) => MenuSheetsAndScreensTests.Descendants(page).OfType<CreateFilterView>().ToArray();

    /// <summary>
    /// The row's selector with the given header; the result is null when there is none.
    /// </summary>
    private static PickListSelector Selector(CreateFilterView row, string header) =>
        MenuSheetsAndScreensTests.Descendants(row).OfType<PickListSelector>().SingleOrDefault(p => p.Header == header)!;

    /// <summary>
    /// A row's value entry is recognised by its Value placeholder.
    /// </summary>
    private static EntryView? Value(CreateFilterView row) =>
        MenuSheetsAndScreensTests.Descendants(row).OfType<EntryView>().SingleOrDefault(e => e.Placeholder == "Value");

    /// <summary>
    /// Single makes the lookup throw unless exactly one button on the page has this text.
    /// </summary>
    private static Button Button(Page page, string text) => MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == text);

    /// <summary>
    /// The record names the list currently shows, sorted so the comparisons do not depend on feed
    /// order.
    /// </summary>
    private static string[] Listed(WorkspaceListViewModel list) => list.FeedItemsSource.Items.Select(i => i.Result.RecordName!).Order().ToArray();

    /// <summary>The names of the records the stored record links to.</summary>
    private static string[] Linked(string database, string record)
    {
        // Each galsanex_link row joins its source record (recordId) to its target
        // (targetRecordId), and the source is matched by name.
        using var db = new SQLite.SQLiteConnection(database);
        return db.QueryScalars<string>(
            "SELECT j.name FROM galsanex_link l JOIN galsanex_record j ON j.id = l.targetRecordId JOIN galsanex_record r ON r.id = l.recordId WHERE r.name = ?", record).ToArray();
    }

    /// <summary>The Remove buttons of the picker's picked list.</summary>
    private static Button[] Removes(Page picker) =>
        MenuSheetsAndScreensTests.Descendants(picker).OfType<Button>().Where(b => b.Text == "Remove").ToArray();

    /// <summary>The picker's result rows: the labels a tap picks.</summary>
    private static Label[] Rows(Page picker) =>
        MenuSheetsAndScreensTests.Descendants(picker).OfType<Label>().Where(l => l.GestureRecognizers.OfType<TapGestureRecognizer>().Any()).ToArray();
}
