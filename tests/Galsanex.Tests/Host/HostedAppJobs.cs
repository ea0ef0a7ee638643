using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The steps that several host jobs begin with, each done as a user does it on the screens.</summary>
public sealed partial class HostedAppFixture
{
    private HomeScreenViewModel HomeViewModel => (HomeScreenViewModel)Home.BindingContext;

    /// <summary>The start screen's Add button; on the form: the Name field, Save, then back.</summary>
    public async Task AddRecord(StartScreenViewModel start, string name)
    {
        await OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
        var edit = await WaitForScreen<EditRecordViewModel>();
        await WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        await OnMainThread(() =>
        {
            // What the Name entry's binding sets.
            ((Galsanex.ViewModel.TraitDataValues.Editors.StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        await Back();
        await WaitForScreen<StartScreenViewModel>();
    }

    /// <summary>
    /// The map's record sheet, shown again after an edit, closed with Back. The sheet hides itself at the next screen
    /// request another part sends (the progress of the search that follows the edit), so Back is sent only while the
    /// sheet is still the shown page, checked and sent in one step on the main thread; the workspace is then on top.
    /// </summary>
    public async Task BackFromRecordSheet()
    {
        await WaitForScreen<Galsanex.RecordDetailsSheetViewModel>();
        var navigator = Hosted.Services.Ioc.Get<GalsanexNavigator>();
        await OnMainThread(() => navigator.GetNavigationStack().LastOrDefault()?.BindingContext is Galsanex.RecordDetailsSheetViewModel { Message.IsShowing: true }
            ? ((AsyncAwaitBestPractices.MVVM.IAsyncCommand)navigator.NavigateBackCommand).ExecuteAsync()
            : Task.CompletedTask);
        await WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();
    }

    /// <summary>Home: a tap on the project in the list.</summary>
    public async Task<StartScreenViewModel> OpenProject(string name)
    {
        var item = HomeViewModel.Databases!.Single(d => d.Text == name);
        await OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        return await WaitForScreen<StartScreenViewModel>();
    }

    /// <summary>
    /// Home: New project, Create a new project; on the setup screen: the name, a template (Basic unless given), OK;
    /// the screen closes back home, where the refreshed list shows the project.
    /// </summary>
    public async Task CreateProject(string name, Galsanex.Storage.Template.ProjectTemplate? template = null)
    {
        await BackToHome();
        await OnMainThread(() => HomeViewModel.NewDatabaseCommand.ExecuteAsync(null));
        var add = await WaitForScreen<AddDatabaseViewModel>();
        await OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await WaitForScreen<NewDatabaseSetupViewModel>();
        await OnMainThread(() =>
        {
            // What the template picker's and the name entry's bindings set: a template the loader lists (Basic first).
            setup.SelectedTemplate = new PredefinedTemplate(template ?? ReservedTemplates.GetBasicTemplate());
            setup.DatabaseName = name;
            return setup.SelectOkCommand.ExecuteAsync(null);
        });
        // The app log in the message, as the waits give it: the setup screen may have refused or shown a prompt.
        var active = HomeViewModel.ProjectManager.ActiveStorage?.ActiveDatabaseName;
        if (name != active)
        {
            Assert.Fail($"{name} was not made the active project, {active} is; {Log()}");
        }
        await WaitForScreen<HomeScreenViewModel>();
        await OnMainThread(() => HomeViewModel.RefreshProjectsCommand.ExecuteAsync(null));
        await WaitUntil(() => HomeViewModel.Databases?.Any(d => d.Text == name) == true, $"{name} in the project list");
    }

    /// <summary>The page on top of the navigator's stack (pages, then modals, then popups).</summary>
    public Task<Xamarin.Forms.Page> TopPage() =>
        OnMainThread(() => Task.FromResult(Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));

    /// <summary>
    /// A user's tap on a control, as the renderer sends it: a button's click (its Clicked and its Command), else the
    /// control's first tap gesture (its Tapped and its Command). Async commands run on; wait for what they show.
    /// </summary>
    public Task Tap(Xamarin.Forms.View view) => OnMainThread(() =>
    {
        switch (view)
        {
            case Xamarin.Forms.Button button:
                ((Xamarin.Forms.IButtonController)button).SendClicked();
                break;
            case Xamarin.Forms.ImageButton image:
                ((Xamarin.Forms.IButtonController)image).SendClicked();
                break;
            default:
                view.GestureRecognizers.OfType<Xamarin.Forms.TapGestureRecognizer>().First().SendTapped(view);
                break;
        }
        return Task.CompletedTask;
    });
}
