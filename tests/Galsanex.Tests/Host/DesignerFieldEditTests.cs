using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views.Pages;
using Xunit;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Tests.Host;

/// <summary>A designer field's row menu > Edit.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class DesignerFieldEditTests(HostedAppFixture app)
{
    /// <summary>On Templates: +; Create new; Basic; the details: a name, OK. The designer of the new template.</summary>
    internal static async Task<TemplateDesignerViewModel> NewBasicTemplate(HostedAppFixture app, TemplateManagerViewModel manager, string name)
    {
        _ = app.OnMainThread(() => manager.NewTemplateCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddTemplateViewModel>();
        await app.OnMainThread(() =>
        {
            add.CreateNewCommand.Execute(null);
            return ((IAsyncRelayCommand)add.SelectableTemplateOptions!.Single(t => t.Text == "Basic").SelectCommand).ExecuteAsync(null);
        });
        var details = await app.WaitForScreen<EditTemplateDetailsViewModel>();
        await app.WaitUntil(() => details.Template != null, "the details loaded");
        await app.OnMainThread(() =>
        {
            details.Name = name;
            return details.SelectOkCommand.ExecuteAsync(null);
        });
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
        await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == "Point") == true && designer.OverflowMenuItems.Count > 0, "the designer loaded");
        return designer;
    }

    [Fact]
    public async Task A_select_list_field_opened_from_its_row_menu_is_renamed_and_given_a_choice_that_the_saved_template_keeps()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        // Menu: Templates; +; Create new; Basic; the details: a name, OK.
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // +: a type "48 Wall"; its fields: + Select List "Material" (Wood, Steel, Concrete); its row menu: Edit. The
            // screen shows its name, kind and choices.
            var (fields, _, edit) = await EditNewField(manager, "48 fields", "48 Wall", TraitValueTypes.StringValueTypes.SelectList, "Material", "Wood", "Steel", "Concrete");
            await app.WaitUntil(() => edit.HasEditControls, "the field's options");
            Assert.Equal("Material", edit.Name);
            var screen = await app.OnMainThread(() => Task.FromResult((Xamarin.Forms.ContentPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
            Assert.Equal("Edit Select List Field", ((Xamarin.Forms.Label)((Xamarin.Forms.StackLayout)screen.Content).Children[0]).Text);
            await app.WaitUntil(() => edit.EditControls!.OfType<SelectableListConfigurationControl>().Single().ListItems?.Count == 3, "the three choices");

            // Stone added; the name emptied keeps Save off; "Material used", Save.
            await TemplateDesignerTests.AddChoices(app, screen, "Stone");
            await app.OnMainThread(() =>
            {
                edit.Name = "";
                Assert.False(edit.SaveCommand.CanExecute(null));
                edit.Name = "Material used";
                return edit.SaveCommand.ExecuteAsync(null);
            });
            await app.WaitForScreen<EditRecordTypeViewModel>();
            await app.WaitUntil(() => fields.AllRecordTypeTraits?.Any(t => t.Trait?.Name == "Material used") == true, "Material used among the fields");
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            await SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }

        // The template read back from its file.
        var saved = await SavedTemplate(app, "48 fields");
        var material = saved.Traits!.Single(t => t.Name == "Material used");
        Assert.DoesNotContain(saved.Traits!, t => t.Name == "Material");
        Assert.Equal(["Concrete", "Steel", "Stone", "Wood"], saved.TemplateData!.Where(d => d.TraitId == material.Id).Select(d => d.ToSelectListData().Value.Text).Order());
    }

    [Fact]
    public async Task Back_on_a_field_whose_name_was_emptied_saves_nothing_and_keeps_the_field_s_screen()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // +: a type "49 Wall"; its fields: + Text "Notes"; its row menu: Edit; the name emptied; the device's back.
            var (fields, row, edit) = await EditNewField(manager, "49 back", "49 Wall", TraitValueTypes.StringValueTypes.Default, "Notes");
            await app.WaitUntil(() => edit.Name == "Notes", "the field's name");
            await app.OnMainThread(() => Task.FromResult(edit.Name = ""));
            await app.OnMainThread(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().HandleBackButton());

            // The stored field keeps its name, and its screen stays for the name to be typed again or the edit cancelled.
            Assert.Equal("Notes", (await fields.Storage.GetRecordTypeTraits(fields.RecordType!)).Single(t => t.TraitId == row.Trait!.Id).Trait.Name);
            Assert.True(ReferenceEquals(edit, (await app.TopPage()).BindingContext), "the field's screen on top");
            await app.OnMainThread(() => edit.CancelCommand.ExecuteAsync(null));
            await app.WaitForScreen<EditRecordTypeViewModel>();
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            await SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }
    }

    /// <summary>A new Basic template with a type and one field (its choices typed), the field's row menu: Edit.</summary>
    private async Task<(EditRecordTypeViewModel Fields, RecordTypeTraitItemViewModel Row, EditTraitScreenViewModel Edit)> EditNewField(
        TemplateManagerViewModel manager, string template, string type, System.Enum kind, string name, params string[] choices)
    {
        var designer = await NewBasicTemplate(app, manager, template);
        var fields = await TemplateDesignerTests.AddRecordType(app, designer, type);
        await TemplateDesignerTests.AddField(app, fields, kind, name, choices);
        var row = fields.AllRecordTypeTraits!.Single(t => t.Trait?.Name == name);
        _ = app.OnMainThread(() => ((IAsyncRelayCommand)row.MenuItems.First(m => m.Text == Properties.StringResources.Edit).SelectCommand).ExecuteAsync(null));
        return (fields, row, await app.WaitForScreen<EditTraitScreenViewModel>());
    }

    /// <summary>The designer's toolbar Save, back on the template list.</summary>
    internal static async Task SaveDesigner(HostedAppFixture app)
    {
        var page = (TemplateDesignerPage)await app.TopPage();
        await app.OnMainThread(() => ((IAsyncRelayCommand)page.ToolbarItems.Single(t => t.Text == Properties.StringResources.Save).Command).ExecuteAsync(null));
        await app.WaitForScreen<TemplateManagerViewModel>();
    }

    /// <summary>The template <paramref name="name"/> read back from its file.</summary>
    internal static async Task<ProjectTemplate> SavedTemplate(HostedAppFixture app, string name) =>
        ProjectTemplate.Deserialize(await File.ReadAllTextAsync(Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, name + ProjectTemplate.Extension)))!;
}
