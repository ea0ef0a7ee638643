/*
 * Drives the template designer through its own pages in the hosted app, and checks each step
 * against both the shown controls and the stored record-type fields. The first test builds a
 * template with two record types and works through its fields: it adds, cancels, edits, shares,
 * makes required, hides, unhides and deletes them, then saves the template. It then opens a
 * project made from that template to see the edited choices on a record's form. The second test
 * deletes a field that a logic field's condition filters test, and checks that the filters no
 * longer name it. Labels, Row and MenuButton find a field row's texts and buttons inside the
 * page's EditFormListView, and the waits poll them until the page catches up with storage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Tests.Host;

/// <summary>The field designer's pages (the Fields tab, + field, a field's Edit) on their own controls.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class FieldDesignerTests(HostedAppFixture app)
{
    [Fact]
    public async Task Fields_are_added_opened_edited_made_required_and_deleted_on_the_designer_s_pages()
    {
        // Starts from home so the templates root opens from a known screen; the finally block
        // returns home so later tests in the shared collection begin the same way.
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // The same template name is passed to SavedTemplate after the designer closes, so both
            // strings must match.
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "53 fields");

            // "53 Wall": + field, Select List "Material" (Wood, Steel, Concrete); + field, Decimal "Height", Min 0, Max 30.
            var wall = await TemplateDesignerTests.AddRecordType(app, designer, "53 Wall");
            await TemplateDesignerTests.AddField(app, wall, TraitValueTypes.StringValueTypes.SelectList, "Material", "Wood", "Steel", "Concrete");
            await TemplateDesignerTests.AddField(app, wall, TraitValueTypes.DecimalValueTypes.Default, "Height", page => app.OnMainThread(() =>
            {
                // The Decimal field's options show two EntryView limits bound to
                // DecimalMetaDataControl; the first gets the minimum and the second the maximum,
                // which the stored (0, 30) check below confirms.
                var limits = MenuSheetsAndScreensTests.Descendants(page).OfType<EntryView>().Where(e => e.BindingContext is DecimalMetaDataControl).ToArray();
                limits[0].Text = "0";
                limits[1].Text = "30";
                return Task.CompletedTask;
            }));
            var wallType = wall.RecordType!;
            // height is kept because its TraitId is compared later with the field that 53 Floor
            // shares.
            var height = (await wall.Storage.GetRecordTypeTraits(wallType)).Single(t => t.Trait.Name == "Height");
            Assert.Equal((0d, 30d), (height.Trait.MetaData!.DecimalMetaData!.MinValue, height.Trait.MetaData.DecimalMetaData.MaxValue));

            // + field, Text, no name: Next and OK stay off; ✕.
            await app.OnMainThread(() => wall.AddTraitCommand.ExecuteAsync(null));
            var field = await app.WaitForScreen<NewTraitViewModel>();
            var newPage = await app.TopPage();
            // The tile tapped is the plain Text one: a NewTraitSetupViewModel with no
            // TraitTemplate, DataType String and ValueType 0, so neither an existing field nor a
            // preset is chosen.
            await app.Tap((await TemplateDesignerTests.Views<StackLayout>(app, newPage)).Single(k =>
                k.GestureRecognizers.Count > 0 && k.BindingContext is NewTraitSetupViewModel { TraitTemplate: null, DataType: DataType.String, ValueType: 0 }));
            // With the name still empty, both Next and OK must stay disabled once the naming step
            // shows; ✕ then closes the new-field screen back to 53 Wall's fields.
            await app.WaitUntil(() => field.IsNamingStepVisible, "the naming step");
            Assert.False((await TemplateDesignerTests.PageButton(app, newPage, "Next")).IsEnabled);
            Assert.False((await TemplateDesignerTests.PageButton(app, newPage, "OK")).IsEnabled);
            await app.Tap(await TemplateDesignerTests.PageButton(app, newPage, "✕"));
            await app.WaitForScreen<EditRecordTypeViewModel>();

            // Material's row tapped: its Edit page shows its name and choices; Stone added; no name keeps Save off;
            // "Material used", Required, Save.
            var wallPage = await app.TopPage();
            // Row finds the tappable StackLayout whose first label reads Material.
            await app.Tap(await Row(app, wallPage, "Material"));
            var edit = await app.WaitForScreen<EditTraitScreenViewModel>();
            var editPage = await app.TopPage();
            // The Name entry is read only after HasEditControls, since the options load after the
            // screen appears.
            await app.WaitUntil(() => edit.HasEditControls, "the field's options");
            var name = await TemplateDesignerTests.PageEntry(app, editPage, "Name");
            Assert.Equal("Material", name.Text);
            await app.Tap(await TemplateDesignerTests.PageButton(app, editPage, "Select List options"));
            // The choices are listed only after the Select List options button is tapped; an
            // Intersect count of 3 needs all three names shown, in any order.
            await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(editPage).OfType<Label>().Select(l => l.Text).Intersect(["Wood", "Steel", "Concrete"]).Count() == 3, "the three choices listed");
            await TemplateDesignerTests.AddChoices(app, editPage, "Stone");
            // The entry's Text is set on the main thread; an empty name must turn Save off before
            // a valid one is typed.
            await app.OnMainThread(() => Task.FromResult(name.Text = ""));
            Assert.False((await TemplateDesignerTests.PageButton(app, editPage, "Save")).IsEnabled);
            await app.OnMainThread(() => Task.FromResult(name.Text = "Material used"));
            // The first CheckBox on the page is ticked, and the stored Required check below shows
            // that it is the field's Required box.
            var required = (await TemplateDesignerTests.Views<CheckBox>(app, editPage)).First();
            await app.OnMainThread(() => Task.FromResult(required.IsChecked = true));
            await app.Tap(await TemplateDesignerTests.PageButton(app, editPage, "Save"));
            await app.WaitForScreen<EditRecordTypeViewModel>();
            // Labels gives null while the rows change, so "?.Contains(...) == true" keeps waiting
            // through null.
            await app.WaitUntil(() => Labels(wallPage)?.Contains("Material used") == true, "Material used in the tab");
            Assert.True((await wall.Storage.GetRecordTypeTraits(wallType)).Single(t => t.Trait.Name == "Material used").Required);

            // "53 Floor" (under Point, not under 53 Wall whose fields it would take): + field, Use an existing field,
            // 53 Wall's Height, OK; its row's Make required, then its Delete.
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await app.OnMainThread(() => Task.FromResult(designer.Selected = designer.AllRecordTypes!.Single(r => r.Text == "Point")));
            var floor = await TemplateDesignerTests.AddRecordType(app, designer, "53 Floor");
            await app.OnMainThread(() => floor.AddTraitCommand.ExecuteAsync(null));
            field = await app.WaitForScreen<NewTraitViewModel>();
            newPage = await app.TopPage();
            await app.Tap(await TemplateDesignerTests.PageButton(app, newPage, "Use an existing field"));
            // The record types under Use an existing field load a moment later, so the 53 Wall
            // button is waited for before the tap.
            await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(newPage).OfType<Button>().Any(b => b.Text == "53 Wall"), "53 Wall among the record types");
            await app.Tap(await TemplateDesignerTests.PageButton(app, newPage, "53 Wall"));
            StackLayout? shared = null;
            // shared is assigned inside the condition, so the wait both finds and keeps the Height
            // tile; the TraitTemplate.Name pattern picks the tile offered from 53 Wall's existing
            // field.
            await app.WaitUntil(() => (shared = MenuSheetsAndScreensTests.Descendants(newPage).OfType<StackLayout>().FirstOrDefault(k =>
                k.GestureRecognizers.Count > 0 && k.BindingContext is NewTraitSetupViewModel { TraitTemplate.Name: "Height" })) != null, "53 Wall's Height");
            await app.Tap(shared!);
            // OK is tapped only after the Name entry shows the shared field's name.
            await app.WaitUntil(() => MenuSheetsAndScreensTests.Descendants(newPage).OfType<Entry>().Single(e => e.Placeholder == "Name").Text == "Height", "the shared field's name");
            await app.Tap(await TemplateDesignerTests.PageButton(app, newPage, "OK"));
            await app.WaitForScreen<EditRecordTypeViewModel>();
            var floorPage = await app.TopPage();
            await app.WaitUntil(() => Labels(floorPage)?.Contains("Height") == true, "Height in 53 Floor's tab");
            // An equal TraitId means 53 Floor uses 53 Wall's Height trait rather than a new one of
            // the same name.
            Assert.Equal(height.TraitId, (await floor.Storage.GetRecordTypeTraits(floor.RecordType!)).Single(t => t.Trait.Name == "Height").TraitId);

            // The ⋯ and the menu items it shows are searched within Row's grandparent, the
            // container of that one field row.
            await app.Tap(await MenuButton(app, floorPage, "Height", "⋯"));
            await app.Tap(await MenuButton(app, floorPage, "Height", Properties.StringResources.RecordTypeTrait_MakeRequired));
            var floorType = floor.RecordType!;
            // The condition is a plain bool lambda, so the storage lookup is blocked on with
            // Result each time it is checked.
            await app.WaitUntil(() => floor.Storage.GetRecordTypeTraits(floorType).Result.Single(t => t.Trait.Name == "Height").Required, "Height required");
            // Its Hide, then the row's Unhide: stored hidden, then shown again.
            await app.Tap(await MenuButton(app, floorPage, "Height", Properties.StringResources.Hide));
            // Hidden is checked in storage first; the row's menu changes later, as the next wait
            // covers.
            await app.WaitUntil(() => floor.Storage.GetRecordTypeTraits(floorType).Result.Single(t => t.Trait.Name == "Height").Hidden, "Height hidden");
            // The row's menu follows the stored field a moment later.
            await app.WaitUntil(() =>
            {
                // Walking the tree while its rows change throws InvalidOperationException; false
                // then just means try again.
                try { return MenuSheetsAndScreensTests.Descendants(floorPage).OfType<Button>().Any(b => b.Text == Properties.StringResources.RecordTypeTrait_Unhide); }
                catch (System.InvalidOperationException) { return false; }
            }, "the row's Unhide");
            await app.Tap(await MenuButton(app, floorPage, "Height", Properties.StringResources.RecordTypeTrait_Unhide));
            await app.WaitUntil(() => !floor.Storage.GetRecordTypeTraits(floorType).Result.Single(t => t.Trait.Name == "Height").Hidden, "Height shown again");
            // The delete's prompt is answered with Delete all; the finally puts AnswerPrompt back
            // to null for later tests.
            app.Hosted.Services.AnswerPrompt = () => Properties.StringResources.RecordTypeTrait_DeleteAll;
            try
            {
                await app.Tap(await MenuButton(app, floorPage, "Height", Properties.StringResources.Delete));
                // "is { } shown" needs a non-null list, so the wait cannot pass on the null that
                // Labels gives while the rows change.
                await app.WaitUntil(() => Labels(floorPage) is { } shown && !shown.Contains("Height"), "Height deleted from 53 Floor");
            }
            finally
            {
                app.Hosted.Services.AnswerPrompt = () => null;
            }
            // Looked up by wallType, Height is still there: deleting it from 53 Floor leaves 53
            // Wall's field in place.
            Assert.Contains(await floor.Storage.GetRecordTypeTraits(wallType), t => t.Trait.Name == "Height");
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            // Saved before the finally navigates home, so the template is stored when
            // SavedTemplate reads it.
            await DesignerFieldEditTests.SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }

        var saved = await DesignerFieldEditTests.SavedTemplate(app, "53 fields");
        var material = saved.Traits!.Single(t => t.Name == "Material used");
        // Stone must be among the choices saved under Material used's Id; Order sorts them so the
        // check does not rely on stored order.
        Assert.Equal(["Concrete", "Steel", "Stone", "Wood"], saved.TemplateData!.Where(d => d.TraitId == material.Id).Select(d => d.ToSelectListData().Value.Text).Order());

        // A project made from the template, a 53 Wall record in it (stored, as a licensed user adds one): its form
        // lists Material used with its choices.
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("53 from fields", saved);
        var wallRecords = (await host.Storage.GetRecordTypes()).Single(r => r.Name == "53 Wall");
        // The record is inserted with no field values, straight through storage rather than
        // through a page.
        await host.Storage.Insert(new Galsanex.Storage.Model.Record("53 wall", wallRecords, new Dictionary<RecordTypeTrait, TraitDataBase>()));
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        // The list feed fills in later, so the items are polled until one's Result names 53 wall.
        await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "53 wall"), "the record listed");
        await app.OnMainThread(() => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "53 wall").SelectCommand.ExecuteAsync(null));
        WorkspaceHostViewModel? details = null;
        // The record's workspace is the last page on GalsanexNavigator's stack whose
        // BindingContext is a WorkspaceHostViewModel showing 53 wall; details is kept for the Edit
        // step.
        await app.WaitUntil(() => (details = app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last().BindingContext as WorkspaceHostViewModel)?.RecordDetails.Record?.Name == "53 wall", "the record's workspace");
        await app.OnMainThread(() => details!.RecordDetails.EditCommand.ExecuteAsync(null));
        var form = await app.WaitForScreen<EditRecordViewModel>();
        // Material used's editor must be a SelectableListArrayEditor whose items, sorted, are the
        // four saved choices.
        await app.WaitUntil(() => form.RecordTraits?.FirstOrDefault(e => e.Text == "Material used")?.TraitData is SelectableListArrayEditor choices
            && choices.SelectableItems.Select(i => i.DisplayText).Order().SequenceEqual(["Concrete", "Steel", "Stone", "Wood"]), "Material used with its choices in the form");
        await app.BackToHome();
    }

    [Fact]
    public async Task Deleting_a_field_of_a_record_type_with_a_child_form_drops_the_condition_filters_that_test_it()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // "85 Site" with a child form "85 Visit"; + field "Notes"; a condition on 85 Site that tests Notes.
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "85 fields");
            var site = await TemplateDesignerTests.AddRecordType(app, designer, "85 Site");
            var sitePage = await app.TopPage();
            // The child form is added before the Notes field, so the delete of Notes later runs on
            // a record type that has a child form.
            await TypeWizardAndPickerTests.AddChildForm(app, sitePage, "85 Visit");
            await TemplateDesignerTests.AddField(app, site, TraitValueTypes.StringValueTypes.Default, "Notes");
            var siteType = site.RecordType!;
            var notes = (await site.Storage.GetRecordTypeTraits(siteType)).Single(t => t.Trait.Name == "Notes");
            // A Logic field and its RecordTypeTrait go straight into storage with a
            // ConditionFilter on Notes' TraitId, which is the filter the delete must drop.
            var logic = new Trait("85 When noted", DataType.Logic);
            await site.Storage.Insert(logic);
            await site.Storage.Insert(new RecordTypeTrait(siteType, logic) { MetaData = new RecordTypeTraitMetaData { ConditionalLogic = new ConditionalActionMetaData
            {
                ConditionFilters = [new TraitFilter(notes.TraitId, "done") { Comparison = Comparison.Equal }],
            } } });

            // Notes' row: its ⋯, Delete; its data prompt Delete all.
            await app.WaitUntil(() => Labels(sitePage)?.Contains("Notes") == true, "Notes in the tab");
            await app.Tap(await MenuButton(app, sitePage, "Notes", "⋯"));
            app.Hosted.Services.AnswerPrompt = () => Properties.StringResources.RecordTypeTrait_DeleteAll;
            await app.Tap(await MenuButton(app, sitePage, "Notes", Properties.StringResources.Delete));
            await app.WaitUntil(() => Labels(sitePage) is { } shown && !shown.Contains("Notes"), "Notes deleted from 85 Site");
            // condition is read right after the row disappears, and its filters are checked only
            // after the designer is saved.
            var condition = (await site.Storage.GetRecordTypeTraits(siteType)).Single(t => t.TraitId == logic.Id);
            // The delete goes on to the child form; once done, back and Save.
            await app.WaitUntil(() => site.HasFormRemovals, "the delete done");
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await DesignerFieldEditTests.SaveDesigner(app);
            Assert.DoesNotContain(condition.MetaData!.ConditionalLogic!.ConditionFilters, f => f.TraitId == notes.TraitId);
        }
        finally
        {
            // AnswerPrompt is set inside the try, so it is reset here even when a step fails.
            app.Hosted.Services.AnswerPrompt = () => null;
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }
    }

    /// <summary>
    /// The texts the page's field rows show (read on the main thread, in a wait); null while the list changes, as the
    /// tab's rows are updated from the storage's thread.
    /// </summary>
    private static string[]? Labels(Page page)
    {
        // Only labels under an EditFormListView count, so texts elsewhere on the page do not.
        try
        {
            return MenuSheetsAndScreensTests.Descendants(page).OfType<EditFormListView>().SelectMany(MenuSheetsAndScreensTests.Descendants).OfType<Label>().Select(l => l.Text).ToArray();
        }
        catch (System.InvalidOperationException)
        {
            // A tree changed on another thread during the walk throws; null tells callers to wait
            // and read again.
            return null;
        }
    }

    /// <summary>The tappable part of a field's row in the page's Fields tab.</summary>
    private static Task<StackLayout> Row(HostedAppFixture app, Page page, string name) => app.OnMainThread(() => Task.FromResult(
        MenuSheetsAndScreensTests.Descendants(page).OfType<EditFormListView>().SelectMany(MenuSheetsAndScreensTests.Descendants).OfType<StackLayout>()
            .First(s => s.GestureRecognizers.Count > 0 && s.Children.OfType<Label>().FirstOrDefault()?.Text == name)));

    /// <summary>A field row's button: its ⋯, or one of the menu's that the ⋯ shows.</summary>
    private static async Task<Button> MenuButton(HostedAppFixture app, Page page, string name, string text) =>
        (await TemplateDesignerTests.Views<Button>(app, (Element)(await Row(app, page, name)).Parent.Parent)).Single(b => b.Text == text);
}
