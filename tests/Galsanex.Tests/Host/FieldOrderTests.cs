using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xunit;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Tests.Host;

/// <summary>Ticked fields moved up and down in the template's and in a project's designer.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class FieldOrderTests(HostedAppFixture app)
{
    [Fact]
    public async Task Ticked_fields_moved_up_and_down_show_their_new_order_at_once_and_keep_it_in_the_saved_template_and_the_reopened_project()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        string[] head, shown;
        try
        {
            // A new template's type "66 Tank": + field A1, B2, C3 (after the fields the type starts with).
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "66 order");
            var tank = await TemplateDesignerTests.AddRecordType(app, designer, "66 Tank");
            foreach (var name in new[] { "A1", "B2", "C3" })
            {
                await TemplateDesignerTests.AddField(app, tank, TraitValueTypes.StringValueTypes.Default, name);
            }
            var page = await app.TopPage();
            await app.WaitUntil(() => Rows(page).Contains("C3"), "C3 among the rows"); // the rows follow the fields a moment later
            shown = await Shown(page);
            head = shown[..^3];
            Assert.Equal(["A1", "B2", "C3"], shown[^3..]);

            // C3 ticked, Move Up twice; A1 ticked, Move Down; the first row ticked, Move Up.
            await Move(page, "C3", Properties.StringResources.MultiSelect_MoveUp, [.. head, "A1", "C3", "B2"], [.. head, "C3", "A1", "B2"]);
            await Move(page, "A1", Properties.StringResources.MultiSelect_MoveDown, [.. head, "C3", "B2", "A1"]);
            shown = await Shown(page);
            await Move(page, shown[0], Properties.StringResources.MultiSelect_MoveUp, shown);
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();
            await DesignerFieldEditTests.SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }

        // The saved template's 66 Tank fields in their sort order.
        var saved = await DesignerFieldEditTests.SavedTemplate(app, "66 order");
        var tankId = saved.Forms!.Single(f => f.Name == "66 Tank").Id;
        var traits = saved.Traits!.ToDictionary(t => t.Id, t => t.Name);
        Assert.Equal([.. head, "C3", "B2", "A1"], saved.FormTraits!.Where(t => t.RecordTypeId == tankId).OrderBy(t => t.SortOrder).Select(t => traits[t.TraitId]));

        // A project made from it, its designer's 66 Tank: A1 ticked, Move Up twice; C3 ticked, Move Down.
        var (host, _) = await new RecordFormTests(app).OpenNewBasicProject("66 order project", saved);
        var fields = await OpenFields(host);
        shown = await Shown(fields);
        Assert.Equal([.. head, "C3", "B2", "A1"], shown);
        await Move(fields, "A1", Properties.StringResources.MultiSelect_MoveUp, [.. head, "C3", "A1", "B2"], [.. head, "A1", "C3", "B2"]);
        await Move(fields, "C3", Properties.StringResources.MultiSelect_MoveDown, [.. head, "A1", "B2", "C3"]);

        // Another project made, this one opened again: its designer's 66 Tank keeps the order.
        await app.CreateProject("66 other");
        var reopened = await DataImportTests.OpenWorkspace(app, "66 order project");
        try
        {
            shown = await Shown(await OpenFields(reopened));
            Assert.Equal([.. head, "A1", "B2", "C3"], shown);
        }
        finally
        {
            await app.BackToHome();
        }
    }

    /// <summary>The workspace's designer (through its + picker's pencil), 66 Tank selected, its fields' page.</summary>
    private async Task<Page> OpenFields(Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel host)
    {
        var designer = await TemplateDesignerTests.OpenDesigner(app, host, "66 Tank");
        await app.OnMainThread(() =>
        {
            designer.Selected = designer.AllRecordTypes!.Single(r => r.Text == "66 Tank");
            return designer.EditFieldsCommand.ExecuteAsync(null);
        });
        var fields = await app.WaitForScreen<EditRecordTypeViewModel>();
        await app.WaitUntil(() => fields.AllRecordTypeTraits?.Any(t => t.Trait?.Name == "A1") == true, "66 Tank's fields");
        return await app.TopPage();
    }

    /// <summary>
    /// The field's check box ticked; the shown action <paramref name="button"/> tapped once per expected order, each
    /// tap's order shown as soon as its action is done; the box unticked.
    /// </summary>
    private async Task Move(Page page, string field, string button, params string[][] orders)
    {
        await Check(page, field, true);
        foreach (var order in orders)
        {
            var action = (await TemplateDesignerTests.Views<Button>(app, FieldsTab(page))).Single(b => b.Text == button && b.IsVisible);
            await app.Tap(action);
            await app.WaitUntil(() => !((IAsyncRelayCommand)action.Command).IsRunning, button + " done");
            Assert.Equal(order, await Shown(page));
        }
        await Check(page, field, false);
    }

    /// <summary>A tap on the field row's check box.</summary>
    private Task Check(Page page, string field, bool isChecked) => app.OnMainThread(() =>
    {
        var box = MenuSheetsAndScreensTests.Descendants(FieldsTab(page)).OfType<CheckBox>().Single(c => ((RecordTypeTraitItemViewModel)c.BindingContext).Name == field);
        box.IsChecked = isChecked;
        return Task.CompletedTask;
    });

    /// <summary>The names the Fields tab's rows show, top to bottom.</summary>
    private Task<string[]> Shown(Page page) => app.OnMainThread(() => Task.FromResult(Rows(page)));

    private static string[] Rows(Page page) =>
        MenuSheetsAndScreensTests.Descendants(FieldsTab(page)).OfType<StackLayout>().Where(s => s.GestureRecognizers.Count > 0 && s.BindingContext is RecordTypeTraitItemViewModel)
            .Select(s => s.Children.OfType<Label>().First().Text).ToArray();

    /// <summary>The page's Fields tab.</summary>
    private static EditFormListView FieldsTab(Page page) =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<EditFormListView>().Single(v => v.BindingContext is EditRecordTypeTab { Key: EditRecordTypeViewModel.Tabs.Fields });
}
