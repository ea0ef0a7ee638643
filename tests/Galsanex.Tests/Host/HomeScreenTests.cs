/*
 * Drives the home screen in the hosted app through its own views: folder rows, breadcrumbs, the ⋮
 * menus of folders and projects, search, edit mode, and the add-project dialog of a shared-file
 * import. Each test finds controls by label text and BindingContext type and taps them, then polls
 * the view model or the shown rows until the page catches up. IsShown counts a view as shown only
 * if it and every ancestor up to its Page are visible, so hidden templates and closed menus are
 * skipped. ChooseFromMenu and Shown are internal and also used by other host tests. Tests that set
 * AnswerPrompt reset it to null in a finally block.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The home screen's folders, breadcrumbs, folder and project menus, edit mode and search, on its own controls.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class HomeScreenTests(HostedAppFixture app)
{
    /// <summary>
    /// Read from app.Home's BindingContext on each use, not cached.
    /// </summary>
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task The_samples_folder_opens_from_its_row_its_sample_opens_and_the_home_breadcrumb_returns_to_the_root()
    {
        var page = await HomePage();
        await app.WaitUntil(() => Row(page, StringResources.Home_SampleProjects) != null, "the samples folder's row");

        // The label's parent is tapped, as the row rather than the label takes the tap.
        await app.Tap((View)Row(page, StringResources.Home_SampleProjects)!.Parent);
        // The sample appearing while the folder's own row disappears shows that the folder opened,
        // not that the list grew.
        await app.WaitUntil(() => ProjectsShown(page).Contains("Riverside Park Tree Survey") && Row(page, StringResources.Home_SampleProjects) == null, "the sample in its folder");

        // The sample's row opens it; back home, the open project's name opens its start screen again.
        await app.Tap((View)Row(page, "Riverside Park Tree Survey")!.Parent);
        await app.WaitForScreen<StartScreenViewModel>();
        // page is fetched again, since HomePage first goes back home and then takes the page on
        // top.
        page = await HomePage();
        await app.WaitUntil(() => Shown<HomeScreenViewModel>(page, "Riverside Park Tree Survey") != null, "the open project's name");
        await app.Tap(Shown<HomeScreenViewModel>(page, "Riverside Park Tree Survey")!);
        await app.WaitForScreen<StartScreenViewModel>();
        page = await HomePage();

        // The home breadcrumb is the label bound to a FolderDescriptor that reads HomeFolderName.
        await app.Tap(Shown<FolderDescriptor>(page, DatabaseMenuFolder.HomeFolderName)!);
        await app.WaitUntil(() => !ProjectsShown(page).Contains("Riverside Park Tree Survey") && Row(page, StringResources.Home_SampleProjects) != null, "the root again");
    }

    [Fact]
    public async Task A_folder_is_renamed_and_deleted_from_its_menu()
    {
        // A project in a folder of its own, stored as the folder picker's OK stores a move (the app has no picker page).
        await app.CreateProject("52 in folder");
        var info = Home.Databases!.Single(d => d.Text == "52 in folder").StorageInfo;
        // The stored info is replaced by a copy with FolderPath /52 folder/, which files the
        // project in that folder; the refresh then makes the home list show it.
        await app.Hosted.Services.Ioc.Get<IProjectRegistry>().AddOrReplaceStorageInfo(info with { FolderPath = "/52 folder/" }, true);
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        var page = await HomePage();
        await app.WaitUntil(() => Row(page, "52 folder") != null, "the folder's row");

        // The folder's menu: Rename; the name typed, OK.
        await ChooseFromMenu(page, "52 folder", StringResources.Rename);
        await app.WaitForScreen<TextInputViewModel>();
        var input = await app.TopPage();
        // The rename page has a single Entry and a single OK button, so Single finds each.
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(input).OfType<Entry>().Single().Text = "52 renamed"));
        await app.Tap(MenuSheetsAndScreensTests.Descendants(input).OfType<Button>().Single(b => b.Text == "OK"));
        await app.WaitForScreen<HomeScreenViewModel>();
        // Both conditions are needed: the new name shown and the old one gone.
        await app.WaitUntil(() => Row(page, "52 renamed") != null && Row(page, "52 folder") == null, "the folder renamed");
        await app.Tap((View)Row(page, "52 renamed")!.Parent);
        await app.WaitUntil(() => ProjectsShown(page).SequenceEqual(["52 in folder"]), "its project in the renamed folder");
        await app.Tap(Shown<FolderDescriptor>(page, DatabaseMenuFolder.HomeFolderName)!);

        // The folder's menu: Delete, Delete all: the folder and its project go.
        app.Hosted.Services.AnswerPrompt = () => StringResources.DeleteAll;
        try
        {
            // The breadcrumb tap just before leads back to the root, so the folder row is waited
            // for before its menu is used.
            await app.WaitUntil(() => Row(page, "52 renamed") != null, "the root");
            await ChooseFromMenu(page, "52 renamed", StringResources.Delete);
            // Both the row and the project's Databases entry must be gone, showing that Delete all
            // removed the project too.
            await app.WaitUntil(() => Row(page, "52 renamed") == null && Home.Databases?.Any(d => d.Text == "52 in folder") == false, "the folder deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
            // Left at the root folder, where the other jobs create their projects.
            await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        }
    }

    [Fact]
    public async Task A_project_s_menu_edits_its_name_exports_it_and_deletes_it()
    {
        await app.CreateProject("52 menu");
        var page = await HomePage();

        // Edit project: the name typed on the setup screen, OK.
        await ChooseFromMenu(page, "52 menu", StringResources.Project_EditProject);
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        await app.WaitUntil(() => setup.IsEdit && setup.DatabaseName == "52 menu", "the project on the edit screen");
        var setupPage = await app.TopPage();
        // The name entry is found by its AutomationId, since the setup page has other EntryViews.
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(setupPage).OfType<EntryView>().Single(e => e.AutomationId == "NewDatabaseSetupDatabaseName").Text = "52 menu renamed"));
        await app.OnMainThread(() => setup.SelectOkCommand.ExecuteAsync(null));
        await app.WaitForScreen<HomeScreenViewModel>();
        // Names are compared whole, so 52 menu renamed does not count as the old 52 menu.
        await app.WaitUntil(() => ProjectsShown(page).Contains("52 menu renamed") && !ProjectsShown(page).Contains("52 menu"), "the project renamed");

        // Export: the backup (the button named after the project).
        var backup = Path.Combine(app.Hosted.Services.Locations.ReportsDirectory, "52_menu_renamed.db");
        // The test expects the backup under ReportsDirectory, with the name's spaces as
        // underscores plus .db: 52 menu renamed gives 52_menu_renamed.db.
        await ChooseFromMenu(page, "52 menu renamed", StringResources.Export);
        await app.WaitForScreen<ExportOptionsViewModel>();
        var options = await app.TopPage();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(options).OfType<Button>().Single(b => b.Text == "52 menu renamed"));
        await app.WaitForScreen<HomeScreenViewModel>();
        await app.WaitUntil(() => File.Exists(backup), "the backup written");

        // Delete, confirmed.
        app.Hosted.Services.AnswerPrompt = () => StringResources.Delete;
        try
        {
            await ChooseFromMenu(page, "52 menu renamed", StringResources.Delete);
            await app.WaitUntil(() => !ProjectsShown(page).Contains("52 menu renamed") && Home.Databases?.Any(d => d.Text == "52 menu renamed") == false, "the project deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }
    }

    [Fact]
    public async Task A_shared_data_file_s_add_project_dialog_closed_without_a_choice_ends_the_import()
    {
        // The import is started on the main thread and its task is kept, not awaited, because it
        // stays pending while the add-project dialog is open.
        var file = DataImportTests.Write("17-trees.csv", DataImportTests.TreesCsv);
        Task<Galsanex.Storage.LocalStorageInfo> import = null!;
        await app.OnMainThread(() =>
        {
            import = app.Hosted.Services.Ioc.Get<IProjectImportService>().ImportProjectFromFile(new DorneBex.Core.IO.FilePath(file));
            return Task.CompletedTask;
        });
        var add = await app.WaitForScreen<AddDatabaseViewModel>();

        await app.OnMainThread(() => add.CloseCommand.ExecuteAsync(null));

        // WhenAny returns import only if it completes within 10 seconds of the close; otherwise
        // the delay wins and Assert.Same fails.
        Assert.Same(import, await Task.WhenAny(import, Task.Delay(System.TimeSpan.FromSeconds(10))));
        // A null LocalStorageInfo shows that the import ended without a project.
        Assert.Null(await import);
        await app.WaitForScreen<HomeScreenViewModel>();
    }

    [Fact]
    public async Task The_search_shows_only_matching_projects_and_two_projects_selected_in_edit_mode_are_deleted_together()
    {
        // Two of the three names contain gam and one does not, so the filter has to both keep and
        // drop rows.
        await app.CreateProject("52 Gamma");
        await app.CreateProject("52 Game");
        await app.CreateProject("52 Other");
        var page = await HomePage();

        // Search, "gam"; then Search again closes and clears it.
        await app.Tap(ButtonShown(page, "Search"));
        await app.OnMainThread(() => Task.FromResult(MenuSheetsAndScreensTests.Descendants(page).OfType<SearchBar>().Single().Text = "gam"));
        // "is var shown" reads the rows once; every shown name must contain gam ignoring case, and
        // both matches must be there.
        await app.WaitUntil(() => ProjectsShown(page) is var shown && shown.All(p => p.ToLowerInvariant().Contains("gam")) && shown.Contains("52 Gamma") && shown.Contains("52 Game"), "only the matching projects");
        await app.Tap(ButtonShown(page, "Search"));
        // The second Search tap must hide the bar and bring back the non-matching project.
        await app.WaitUntil(() => ProjectsShown(page).Contains("52 Other") && !MenuSheetsAndScreensTests.Descendants(page).OfType<SearchBar>().Single().IsVisible, "every project again");

        // Edit: the two check boxes, then the selection's Delete, confirmed; Edit again leaves the mode.
        await app.Tap(ButtonShown(page, "Edit"));
        await app.OnMainThread(() =>
        {
            // Only the boxes bound to the two matching DatabaseMenuItems are ticked, leaving 52
            // Other unselected.
            foreach (var box in MenuSheetsAndScreensTests.Descendants(page).OfType<CheckBox>().Where(b => b.BindingContext is DatabaseMenuItem { Text: "52 Gamma" or "52 Game" }))
            {
                box.IsChecked = true;
            }
            return Task.CompletedTask;
        });
        app.Hosted.Services.AnswerPrompt = () => StringResources.Delete;
        try
        {
            await app.Tap(ButtonShown(page, StringResources.MultiSelect_Delete));
            await app.WaitUntil(() => ProjectsShown(page) is var shown && !shown.Contains("52 Gamma") && !shown.Contains("52 Game") && shown.Contains("52 Other"), "the two deleted");
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
            // Edit is tapped again in the finally so edit mode is left even if the delete fails.
            await app.Tap(ButtonShown(page, "Edit"));
        }
        // After edit mode ends, no CheckBox may still be shown.
        Assert.DoesNotContain(MenuSheetsAndScreensTests.Descendants(page).OfType<CheckBox>(), b => IsShown(b));
    }

    private async Task<Page> HomePage()
    {
        await app.BackToHome();
        return await app.TopPage();
    }

    /// <summary>A row's ⋮, then the item of the menu it opens.</summary>
    internal async Task ChooseFromMenu(Page page, string row, string item)
    {
        // Row's label sits two levels below the row's Grid, whose single Button is the ⋮.
        var line = (Grid)Row(page, row)!.Parent.Parent;
        await app.Tap(line.Children.OfType<Button>().Single());
        // The menu item is looked up across the page among shown buttons, and Single fails if two
        // visible buttons share its text.
        await app.Tap(ButtonShown(page, item));
    }

    private static Button ButtonShown(Page page, string text) =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == text && IsShown(b));

    /// <summary>The label shown with the text, on a row (a folder's or a project's), a breadcrumb or the open project's name.</summary>
    internal static Label? Shown<TContext>(Page page, string text) =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<Label>().FirstOrDefault(l => l.Text == text && l.BindingContext is TContext && IsShown(l));

    /// <summary>
    /// Folder and project rows both bind to a MenuItem, so this finds either kind.
    /// </summary>
    private static Label? Row(Page page, string text) => Shown<Galsanex.ViewModel.MenuItem>(page, text);

    /// <summary>The names of the project rows the page shows.</summary>
    private static string[] ProjectsShown(Page page) =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<Label>().Where(l => l.BindingContext is DatabaseMenuItem d && l.Text == d.Text && IsShown(l)).Select(l => l.Text).ToArray();

    /// <summary>
    /// Walks up Parent: true at a Page, false at an invisible VisualElement, and false at a view
    /// with no parent, so detached views count as hidden.
    /// </summary>
    private static bool IsShown(Element element) =>
        element is Page || (element is not VisualElement { IsVisible: false } && element.Parent != null && IsShown(element.Parent));
}
