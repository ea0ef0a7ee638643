using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;
using MenuItem = Galsanex.ViewModel.MenuItem;

namespace Galsanex.Tests.Host;

/// <summary>The designer's type wizard, a child form's delete, a type hidden in the + picker.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class TypeWizardAndPickerTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_type_wizard_s_OK_comes_on_with_a_name_and_a_Based_On_pick_and_the_type_it_adds_is_saved()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        try
        {
            // +; on the wizard: Line picked, no name: no OK; "57 Fence": OK; OK, Save.
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "57 wizard");
            var wizard = await OpenWizard(app, designer);
            await Fill(app, wizard, "", "Line");
            Assert.False(Ok(wizard).CanExecute(null));
            await Fill(app, wizard, "57 Fence", "Line");
            Assert.True(Ok(wizard).CanExecute(null));
            await app.OnMainThread(() => ((IAsyncRelayCommand)Ok(wizard)).ExecuteAsync(null));
            await app.WaitUntil(() => designer.AllRecordTypes?.Any(r => r.Text == "57 Fence") == true, "57 Fence in the designer");
            await DesignerFieldEditTests.SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }
        Assert.Contains((await DesignerFieldEditTests.SavedTemplate(app, "57 wizard")).Forms!, f => f.Name == "57 Fence");
    }

    [Fact]
    public async Task A_child_form_s_delete_answered_Cancel_Keep_or_Delete_all_at_its_fields_prompts_leaves_a_template_a_project_is_made_from()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        (string Child, string Answer)[] deletes =
        [
            ("57 Cancel", Properties.StringResources.Cancel),
            ("57 Keep", string.Format(Properties.StringResources.RecordTypeTrait_KeepDataInFormFormat, "57 Keep")),
            ("57 Delete all", Properties.StringResources.RecordTypeTrait_DeleteAll),
        ];
        try
        {
            // A type "57 Site"; on its page: New child form, a name, OK; three times.
            var designer = await DesignerFieldEditTests.NewBasicTemplate(app, manager, "57 child forms");
            var site = await TemplateDesignerTests.AddRecordType(app, designer, "57 Site");
            var page = await app.TopPage();
            foreach (var (child, _) in deletes)
            {
                await app.Tap(await TemplateDesignerTests.PageButton(app, page, "New child form"));
                await app.WaitForScreen<RecordTypeCreationWizardViewModel>();
                var wizard = await app.TopPage();
                await Fill(app, wizard, child);
                await app.OnMainThread(() => ((IAsyncRelayCommand)Ok(wizard)).ExecuteAsync(null));
                await app.WaitUntil(() => site.ChildForms?.Any(c => c.Text == child) == true, child + " among the child forms");
            }
            await app.Back();
            await app.WaitForScreen<TemplateDesignerViewModel>();

            // Each child form's ✕; the designer's confirmation answered Delete, its field's "has existing data" prompt
            // answered Cancel, Keep, Delete all; the delete done (two prompts shown, the designer no longer busy). Save.
            var designerPage = await app.TopPage();
            foreach (var (child, answer) in deletes)
            {
                var shown = app.Hosted.Services.Shown.Count;
                app.Hosted.Services.AnswerPrompt = () =>
                    app.Hosted.Services.Shown[^1].Contains(Properties.StringResources.RecordTypeTrait_DeleteAll) ? answer : Properties.StringResources.Delete;
                try
                {
                    var item = designer.AllRecordTypes!.Single(r => r.Text == child);
                    await app.Tap((await TemplateDesignerTests.Views<IconButton>(app, designerPage)).Single(b => b.BindingContext == item && b.Command == item.DeleteCommand));
                    await app.WaitUntil(() => app.Hosted.Services.Shown.Count > shown + 1 && !designer.IsBusy, child + "'s delete answered");
                }
                finally
                {
                    app.Hosted.Services.AnswerPrompt = () => null;
                }
            }
            await DesignerFieldEditTests.SaveDesigner(app);
        }
        finally
        {
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }

        // The saved template: no field of a missing type; Cancel kept the child form and its fields, Delete all removed it;
        // a project made from it.
        var saved = await DesignerFieldEditTests.SavedTemplate(app, "57 child forms");
        var forms = saved.Forms!.ToDictionary(f => f.Id);
        Assert.All(saved.FormTraits!, t => Assert.Contains(t.RecordTypeId, forms.Keys));
        Assert.Contains(saved.FormTraits!, t => forms[t.RecordTypeId].Name == "57 Cancel");
        Assert.DoesNotContain(forms.Values, f => f.Name == "57 Delete all");
        await app.CreateProject("57 from child forms", saved);
    }

    [Fact]
    public async Task A_type_hidden_in_the_plus_picker_is_not_offered_at_the_next_plus_and_Show_brings_it_back()
    {
        // A job's workspace, +: the pencil, Line's Hide, Save; back, + again: no Line.
        var start = await app.OpenProjectWithJobs("57 hide", "Job 1");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var job = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => job.CurrentWorkspace != null, "the job's workspace");
        try
        {
            var picker = await OpenPicker(job);
            Assert.Contains("Line", Offered(picker));
            await HideOrShow(picker, "Line");
            await app.WaitUntil(() => !Offered(picker).Contains("Line"), "Line hidden");
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
            picker = await OpenPicker(job);
            Assert.DoesNotContain("Line", Offered(picker));

            // The pencil, Line's Show, Save; back, + again: Line.
            await HideOrShow(picker, "Line");
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
            picker = await OpenPicker(job);
            Assert.Contains("Line", Offered(picker));
        }
        finally
        {
            await app.BackToHome();
        }
    }

    /// <summary>The designer's + (its record types tab's add button): the type wizard.</summary>
    internal static async Task<Page> OpenWizard(HostedAppFixture app, TemplateDesignerViewModel designer)
    {
        var page = await app.TopPage();
        await app.Tap((await TemplateDesignerTests.Views<IconButton>(app, page)).Single(b => b.Command == designer.AddCommand));
        await app.WaitForScreen<RecordTypeCreationWizardViewModel>();
        return await app.TopPage();
    }

    /// <summary>
    /// On the type wizard, once it shows its choices and its icon (a child form's wizard reads its parent's first): the name
    /// typed; <paramref name="basedOn"/> picked in its Based On list, else its first choice (a blank type) when none is
    /// picked yet (what a tap on the list's row sets on the list control).
    /// </summary>
    internal static async Task Fill(HostedAppFixture app, Page wizard, string name, string? basedOn = null)
    {
        var lists = await TemplateDesignerTests.Views<PickListSelector>(app, wizard);
        var list = lists.Single(p => p.Header == "Based On");
        await app.WaitUntil(() => list.ItemsSource != null && lists.Single(p => p.Header == "Icon").SelectedItem != null, "the Based On choices and the icon");
        await app.OnMainThread(() =>
        {
            MenuSheetsAndScreensTests.Descendants(wizard).OfType<EntryView>().Single(e => e.AutomationId == "RecordTypeNameEntry").Text = name;
            var choices = ((IEnumerable)list.ItemsSource).Cast<MenuItem>();
            list.SelectedItem = basedOn == null ? list.SelectedItem ?? choices.First() : choices.First(m => m.Text == basedOn);
            return Task.CompletedTask;
        });
    }

    /// <summary>The wizard's OK: its popup's OK command, whose button shows only while it can run.</summary>
    internal static System.Windows.Input.ICommand Ok(Page wizard) =>
        MenuSheetsAndScreensTests.Descendants(wizard).OfType<PopupView>().Single().OkCommand;

    /// <summary>On a record type's page: New child form, the wizard filled with <paramref name="name"/>, OK; back on the type's page.</summary>
    internal static async Task AddChildForm(HostedAppFixture app, Page page, string name)
    {
        await app.Tap(await TemplateDesignerTests.PageButton(app, page, "New child form"));
        await app.WaitForScreen<RecordTypeCreationWizardViewModel>();
        var wizard = await app.TopPage();
        await Fill(app, wizard, name);
        await app.OnMainThread(() => ((IAsyncRelayCommand)Ok(wizard)).ExecuteAsync(null));
        await app.WaitForScreen<EditRecordTypeViewModel>();
    }

    /// <summary>The workspace's +: the type picker, its types listed.</summary>
    private async Task<Page> OpenPicker(WorkspaceHostViewModel workspace)
    {
        await app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Count > 0, "the picker's types");
        return await app.TopPage();
    }

    /// <summary>
    /// The picker's pencil, the type's Hide (Show once hidden), Save (the pencil's and Save's commands: the popup's footer is
    /// outside the picker's element tree).
    /// </summary>
    private async Task HideOrShow(Page picker, string type)
    {
        var selector = (RecordTypeSelectorViewModel)picker.BindingContext;
        await app.OnMainThread(() => { selector.ToggleFormEditCommand.Execute(null); return Task.CompletedTask; });
        Button? button = null;
        await app.WaitUntil(() => (button = MenuSheetsAndScreensTests.Descendants(picker).OfType<Button>().SingleOrDefault(b => b.BindingContext is RecordTypeItem { Text: var t } && t == type && b.IsVisible)) != null, type + "'s Hide");
        await app.Tap(button!);
        await app.OnMainThread(() => { selector.ToggleFormEditCommand.Execute(null); return Task.CompletedTask; });
    }

    /// <summary>The types the picker's grid shows.</summary>
    private static string[] Offered(Page picker) =>
        MenuSheetsAndScreensTests.Descendants(picker).OfType<StackLayout>().Where(s => s.BindingContext is RecordTypeItem && s.GestureRecognizers.Count > 0 && s.IsVisible)
            .Select(s => ((RecordTypeItem)s.BindingContext).Text).ToArray();
}
