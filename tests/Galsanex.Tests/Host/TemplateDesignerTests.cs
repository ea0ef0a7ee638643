using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model;
using TraitValueTypes = Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The mobile template designer, from the Templates screen.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class TemplateDesignerTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_template_s_designer_shows_its_tabs_adds_a_record_type_and_saves_a_template_a_project_is_created_from()
    {
        await app.BackToHome();
        var templates = app.Hosted.Services.Locations.TemplatesDirectory;
        Directory.CreateDirectory(templates);
        // A template file the user has.
        var template = ReservedTemplates.GetBasicRelationshipTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = "20 design" };
        await template.SaveFile(Path.Combine(templates, "20 design.json"));

        // Menu: Templates; the template tapped.
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        try
        {
            await DesignTemplate();
        }
        finally
        {
            await app.OnMainThread(() => new HomeScreenMessage().Show());
            await app.WaitForScreen<HomeScreenViewModel>();
        }

        var saved = ProjectTemplate.Deserialize(await File.ReadAllTextAsync(Path.Combine(templates, "20 design.json")))!;
        await app.CreateProject("20 designed", saved);
        var start = await app.OpenProject("20 designed");
        var tree = (await start.Storage.GetRecordTypes()).Single(r => r.Name == "20 Tree");
        var traits = await start.Storage.GetRecordTypeTraits(tree.Id);
        Assert.Contains(traits, t => t.Trait.Name == "Notes");
        Assert.Contains(traits, t => t.Trait.Name == "Species" && t.Trait.ValueType == (int)TraitValueTypes.StringValueTypes.SelectList);
    }

    [Fact]
    public async Task Save_as_template_in_a_project_s_designer_writes_a_template_a_project_is_created_from()
    {
        var designer = await OpenProjectDesigner("20 save as");

        // The toolbar's Save as template; the details: a name, OK.
        await app.WaitUntil(() => designer.OverflowMenuItems.Count > 0, "the designer's actions");
        var page = await app.OnMainThread(() => Task.FromResult((TemplateDesignerPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        var saveAs = page.ToolbarItems.Single(t => t.Text == Properties.StringResources.RecordTypeSelector_SaveAsTemplate);
        _ = app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)saveAs.Command).ExecuteAsync(null));
        var details = await app.WaitForScreen<EditTemplateDetailsViewModel>();
        await app.OnMainThread(() =>
        {
            details.Name = "20 saved";
            return details.SelectOkCommand.ExecuteAsync(null);
        });
        var file = Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, "20 saved" + ProjectTemplate.Extension);
        await app.WaitUntil(() => File.Exists(file), "the template file");

        var saved = ProjectTemplate.Deserialize(await File.ReadAllTextAsync(file))!;
        Assert.Equal("20 saved", saved.TemplateInfo.Name);
        await app.CreateProject("20 from saved", saved);
        var created = await app.OpenProject("20 from saved");
        Assert.Contains(await created.Storage.GetRecordTypes(), r => r.Name == "Job");
    }

    [Fact]
    public async Task Back_with_unsaved_changes_answered_Save_keeps_the_designer_when_the_template_file_cannot_be_written()
    {
        await app.BackToHome();
        var templates = app.Hosted.Services.Locations.TemplatesDirectory;
        Directory.CreateDirectory(templates);
        var file = Path.Combine(templates, "81 unsaved.json");
        var template = ReservedTemplates.GetBasicRelationshipTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = "81 unsaved" };
        await template.SaveFile(file);
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        try
        {
            var manager = await app.WaitForScreen<TemplateManagerViewModel>();
            await app.OnMainThread(() => manager.Refresh(false));
            await app.WaitUntil(() => manager.Templates?.Any(t => t.Text == "81 unsaved") == true, "81 unsaved listed");
            await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)manager.Templates!.Single(t => t.Text == "81 unsaved").SelectCommand).ExecuteAsync(null));
            var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
            await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == "Job") == true, "the designer loaded");
            await AddRecordType(app, designer, "81 Tree");
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            // The file cannot be written (a folder stands in its place); the device's back, the prompt answered Save.
            File.Delete(file);
            Directory.CreateDirectory(file);
            var shown = app.Hosted.Services.Shown.Count;
            app.Hosted.Services.AnswerPrompt = () => Properties.StringResources.Save;
            await app.OnMainThread(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().HandleBackButton());
            await app.WaitUntil(() => app.Hosted.Services.Shown.Skip(shown).Any(s => s.Contains(Properties.StringResources.TemplateDesigner_SaveFailed)), "the failed save shown");
            await Task.Delay(1000);

            // The designer stays with its edits; once the file can be written, back and Save write them.
            Assert.True(ReferenceEquals(designer, (await app.TopPage()).BindingContext), "the designer on top");
            Directory.Delete(file);
            await app.OnMainThread(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().HandleBackButton());
            await app.WaitForScreen<TemplateManagerViewModel>();
            Assert.Contains(ProjectTemplate.Deserialize(await File.ReadAllTextAsync(file))!.Forms!, f => f.Name == "81 Tree");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
            await app.OnMainThread(() => new HomeScreenMessage().Show());
            await app.WaitForScreen<HomeScreenViewModel>();
            if (Directory.Exists(file)) Directory.Delete(file);
        }
    }

    /// <summary>
    /// A Basic relationship project with a job; the job's workspace, its + button; in the record type selector:
    /// the edit (pencil) button, then the template editor button.
    /// </summary>
    private async Task<TemplateDesignerViewModel> OpenProjectDesigner(string project)
    {
        var start = await app.OpenProjectWithJobs(project, "Job 1");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var workspace = await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
        await app.WaitUntil(() => workspace.CurrentWorkspace != null, "the job's workspace");
        return await OpenDesigner(app, workspace, "Job");
    }

    /// <summary>The workspace's + button; in the record type selector: the edit (pencil) button, then the template editor button.</summary>
    internal static async Task<TemplateDesignerViewModel> OpenDesigner(HostedAppFixture app, Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel workspace, string recordType)
    {
        await app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.OnMainThread(() => { selector.ToggleFormEditCommand.Execute(null); return Task.CompletedTask; });
        await app.WaitUntil(() => selector.IsTemplateEditEnabled, "the selector's edit mode");
        await app.OnMainThread(() => selector.ViewTemplateEditorCommand.ExecuteAsync(null));
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
        await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == recordType) == true, "the designer loaded");
        return designer;
    }

    [Fact]
    public async Task Deleting_a_record_type_that_holds_records_confirms_once_and_deletes_it()
    {
        var designer = await OpenProjectDesigner("20 delete");
        var shown = app.Hosted.Services.Shown.Count;

        // The record type's delete button; the prompt answered Delete, its fields' data prompts Delete all.
        app.Hosted.Services.AnswerPrompt = () => app.Hosted.Services.Shown[^1].Contains(Properties.StringResources.RecordTypeTrait_DeleteAll)
            ? Properties.StringResources.RecordTypeTrait_DeleteAll : Properties.StringResources.Delete;
        try
        {
            await app.OnMainThread(() => designer.AllRecordTypes!.Single(r => r.Text == "Job").DeleteCommand.ExecuteAsync(null));
            await app.WaitUntil(() => designer.AllRecordTypes!.All(r => r.Text != "Job"), "Job deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }

        // The designer's own confirmation once (its fields' data prompts follow it), not a second one for the records.
        var prompts = app.Hosted.Services.Shown.Skip(shown).ToArray();
        Assert.Single(prompts, p => p.StartsWith($"prompt: {Properties.StringResources.ConfirmDelete}:"));
        Assert.DoesNotContain(prompts, p => p.Contains(string.Format(Properties.StringResources.TemplateDesigner_HasAssociatedRecords, "Job")));
    }

    private async Task DesignTemplate()
    {
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        // What the screen runs on appearing: the navigator runs a screen's OnAppeared only on its page's
        // first appearance, so Templates shown again through the menu keeps its list.
        await app.OnMainThread(() => manager.Refresh(false));
        await app.WaitUntil(() => manager.Templates?.Any(t => t.Text == "20 design") == true, "20 design listed");
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)manager.Templates!.Single(t => t.Text == "20 design").SelectCommand).ExecuteAsync(null));
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();
        await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == "Job") == true && designer.OverflowMenuItems.Count > 0, "the designer loaded");

        // The page: a tab per view model with its view, the designer's actions in the toolbar.
        var page = await app.OnMainThread(() => Task.FromResult((TemplateDesignerPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        var tabs = page.FindByName<TabView>("Tabs").TabItems;
        Assert.Equal(designer.TabViewModels, tabs.Select(t => t.BindingContext));
        Assert.IsType<TemplateDesignerRecordTypesTab>(tabs[0].Content);
        Assert.IsType<ProjectHierarchyViewModel>(tabs[1].Content.BindingContext);
        Assert.Equal(designer.OverflowMenuItems.Select(m => m.Text), page.ToolbarItems.Select(t => t.Text));

        // A record type "20 Tree" added, its fields edited: a text field and a choice field added.
        var fields = await AddRecordType(app, designer, "20 Tree");
        await AddField(app, fields, TraitValueTypes.StringValueTypes.Default, "Notes");
        await AddField(app, fields, TraitValueTypes.StringValueTypes.SelectList, "Species", "Oak", "Pine");
        await app.Back();
        await app.WaitForScreen<TemplateDesignerViewModel>();

        // The toolbar's Save.
        var save = page.ToolbarItems.Single(t => t.Text == Properties.StringResources.Save);
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)save.Command).ExecuteAsync(null));
    }

    /// <summary>The designer's add button; in the wizard: the name, Based On a blank type, OK; the new type selected, its fields edited.</summary>
    internal static async Task<EditRecordTypeViewModel> AddRecordType(HostedAppFixture app, TemplateDesignerViewModel designer, string name)
    {
        var wizard = await TypeWizardAndPickerTests.OpenWizard(app, designer);
        await TypeWizardAndPickerTests.Fill(app, wizard, name);
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)TypeWizardAndPickerTests.Ok(wizard)).ExecuteAsync(null));
        await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == name) == true, $"{name} in the designer");
        await app.OnMainThread(() =>
        {
            designer.Selected = designer.AllRecordTypes!.Single(r => r.Text == name);
            return designer.EditFieldsCommand.ExecuteAsync(null);
        });
        return await app.WaitForScreen<EditRecordTypeViewModel>();
    }

    /// <summary>
    /// The add button; on the new field page: the kind (of <paramref name="type"/>'s data type) tapped, the name typed,
    /// Next, the choices (if any) typed into its list control, OK.
    /// </summary>
    internal static Task AddField(HostedAppFixture app, EditRecordTypeViewModel fields, System.Enum type, string name, params string[] choices) =>
        AddField(app, fields, type, name, page => AddChoices(app, page, choices));

    /// <summary>The add button; on the new field page: the kind tapped, the name typed, Next, <paramref name="options"/> on its options, OK.</summary>
    internal static async Task AddField(HostedAppFixture app, EditRecordTypeViewModel fields, System.Enum type, string name, System.Func<Page, Task> options)
    {
        await app.OnMainThread(() => fields.AddTraitCommand.ExecuteAsync(null));
        var field = await app.WaitForScreen<NewTraitViewModel>();
        var page = await app.TopPage();
        var dataType = System.Enum.Parse<DataType>(type.GetType().Name.Replace("ValueTypes", ""));
        await app.Tap((await Views<StackLayout>(app, page)).Single(k =>
            k.GestureRecognizers.Count > 0 && k.BindingContext is NewTraitSetupViewModel { TraitTemplate: null } t && t.DataType == dataType && t.ValueType == System.Convert.ToInt32(type)));
        await app.WaitUntil(() => field.IsNamingStepVisible, "the naming step");
        var entry = await PageEntry(app, page, "Name");
        await app.OnMainThread(() => Task.FromResult(entry.Text = name));
        await app.Tap(await PageButton(app, page, "Next"));
        await app.WaitUntil(() => field.IsFinalConfigurationStepVisible, "the options step");
        await options(page);
        await app.Tap(await PageButton(app, page, "OK"));
        await app.WaitForScreen<EditRecordTypeViewModel>();
        await app.WaitUntil(() => fields.AllRecordTypeTraits?.Any(t => t.Trait?.Name == name) == true, $"{name} among the fields");
    }

    /// <summary>A choice field's options, on its page's list control: each choice typed and added.</summary>
    internal static async Task AddChoices(HostedAppFixture app, Page page, params string[] choices)
    {
        foreach (var choice in choices)
        {
            var entry = (await Views<EntryView>(app, page)).Single(e => e.BindingContext is SelectableListConfigurationControl);
            await app.OnMainThread(() => Task.FromResult(entry.Text = choice));
            Assert.NotNull(entry.Entry); // the add tap focuses the template's entry
            await app.Tap(((StackLayout)entry.Parent).Children.OfType<IconButton>().Single());
            var list = (SelectableListConfigurationControl)entry.BindingContext;
            await app.WaitUntil(() => list.ListItems?.Any(i => i.Text == choice) == true, choice + " listed");
        }
    }

    /// <summary>The views of type <typeparamref name="T"/> under <paramref name="root"/>, read on the main thread.</summary>
    internal static Task<T[]> Views<T>(HostedAppFixture app, Element root) =>
        app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(root).OfType<T>().ToArray()));

    /// <summary>The page's entry with this placeholder.</summary>
    internal static async Task<Entry> PageEntry(HostedAppFixture app, Page page, string placeholder) =>
        (await Views<Entry>(app, page)).Single(e => e.Placeholder == placeholder);

    /// <summary>The page's button with this text.</summary>
    internal static async Task<Button> PageButton(HostedAppFixture app, Page page, string text) =>
        (await Views<Button>(app, page)).Single(b => b.Text == text);
}
