/*
 * Checks that a template's SRID is carried into the projects made from it. A UTM 33N template is
 * imported through the templates screen, with the host's file picker handed the path. A NAD83
 * template is written into the templates directory, a project is made from it, and that project's
 * designer saves a new template. CreateFrom then picks each template on the setup screen, waits
 * for it to preselect the SRID, creates the project and checks the active storage's SRID. The
 * fixture's file picker is shared state, so its path is cleared in a finally block.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Host;
using Galsanex.Model;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views.Pages;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>A template's coordinate system comes into the projects made from it.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class TemplateCoordinateSystemTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task A_template_file_of_utm_33n_added_on_the_templates_screen_makes_a_utm_33n_project()
    {
        await app.BackToHome();
        // A fresh temporary directory, so repeated runs never find an older file at this path.
        var file = Path.Combine(Directory.CreateTempSubdirectory("galsanex-i37-").FullName, "37 utm.json");
        await Template("37 utm", 32633).SaveFile(file);

        // Menu: Templates; its add button; Import (the picker handed the file); the designer's details: OK; Save.
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        await app.OnMainThread(() => manager.NewTemplateCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddTemplateViewModel>();
        // The host's picker returns PickPath instead of asking the user, so the import reads this
        // file.
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;
        picker.PickPath = file;
        try
        {
            // The import command is not awaited; the job goes on to answer the details screen it
            // opens while the command is still running.
            _ = app.OnMainThread(() => add.ImportFileCommand.ExecuteAsync(null));
            var details = await app.WaitForScreen<EditTemplateDetailsViewModel>();
            await app.OnMainThread(() => details.SelectOkCommand.ExecuteAsync(null));
        }
        finally
        {
            // Clearing PickPath keeps later picks on the shared fixture from receiving this file.
            picker.PickPath = null;
        }
        await app.WaitForScreen<TemplateDesignerViewModel>();
        // Save is pressed on the designer page's toolbar, as the user would press it.
        await ToolbarItem(Properties.StringResources.Save);
        await app.WaitForScreen<TemplateManagerViewModel>();

        await CreateFrom("37 utm", "37 utm project", 32633);
    }

    [Fact]
    public async Task A_template_saved_from_a_nad83_project_makes_a_nad83_project()
    {
        await app.BackToHome();
        // The directory may not exist before the first template is saved.
        Directory.CreateDirectory(app.Hosted.Services.Locations.TemplatesDirectory);
        // A file saved straight into the templates directory is listed on the setup screen without
        // any import.
        await Template("37 nad83", 4269).SaveFile(Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, "37 nad83.json"));
        await CreateFrom("37 nad83", "37 nad83 project", 4269);

        // The project; its List tab's add button; in the record type selector: edit, the template editor.
        var item = Home.Databases!.Single(d => d.Text == "37 nad83 project");
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        // Opening this project shows the receiver configuration first; Back leaves it for the
        // workspace.
        await app.WaitForScreen<GnssConfigurationViewModel>();
        await app.Back();
        var host = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.OnMainThread(() => host.SetCurrentWorkspace(host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single()));
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // Edit mode must be on before the template editor can be opened from the selector.
        await app.OnMainThread(() => { selector.ToggleFormEditCommand.Execute(null); return Task.CompletedTask; });
        await app.WaitUntil(() => selector.IsTemplateEditEnabled, "the selector's edit mode");
        await app.OnMainThread(() => selector.ViewTemplateEditorCommand.ExecuteAsync(null));
        var designer = await app.WaitForScreen<TemplateDesignerViewModel>();

        // The toolbar's Save as template; the details: a name, OK.
        await app.WaitUntil(() => designer.OverflowMenuItems.Count > 0, "the designer's actions");
        // Save as template opens the details screen; the task is dropped so the job can fill in
        // that screen while the command runs.
        _ = ToolbarItem(Properties.StringResources.RecordTypeSelector_SaveAsTemplate);
        var details = await app.WaitForScreen<EditTemplateDetailsViewModel>();
        await app.OnMainThread(() =>
        {
            details.Name = "37 from nad83";
            return details.SelectOkCommand.ExecuteAsync(null);
        });
        // The saved file's name is the template name plus ProjectTemplate.Extension.
        await app.WaitUntil(() => File.Exists(Path.Combine(app.Hosted.Services.Locations.TemplatesDirectory, "37 from nad83" + ProjectTemplate.Extension)), "the template file");

        await CreateFrom("37 from nad83", "37 nad83 copy", 4269);
    }

    /// <summary>
    /// Starts from the basic template, with TemplateInfo copied through "with" to change only its
    /// name, and sets the SRID that CreateFrom later expects.
    /// </summary>
    private static ProjectTemplate Template(string name, int srid)
    {
        var template = ReservedTemplates.GetBasicTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = name };
        template.Srid = srid;
        return template;
    }

    /// <summary>A button of the designer page's toolbar, by its text.</summary>
    private async Task ToolbarItem(string text)
    {
        // Takes the last page of the navigator's stack; the cast throws if the designer is not on
        // top.
        var page = await app.OnMainThread(() => Task.FromResult((TemplateDesignerPage)app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        await app.OnMainThread(() => ((IAsyncRelayCommand)page.ToolbarItems.Single(t => t.Text == text).Command).ExecuteAsync(null));
    }

    /// <summary>
    /// Home: New project, Create a new project; on the setup screen: the template picked in its list, which
    /// preselects the template's system; the name, OK. The project is made in that system.
    /// </summary>
    private async Task CreateFrom(string template, string name, int srid)
    {
        await app.BackToHome();
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        // Both lists load asynchronously; picking before they are filled would fail Single.
        await app.WaitUntil(() => setup.CoordinateSystemSelector.CoordinateSystemOptions?.Any() == true && setup.SelectableTemplates?.Any(t => t.Text == template) == true, $"{template} listed");
        await app.OnMainThread(() =>
        {
            setup.SelectedTemplate = setup.SelectableTemplates!.Single(t => t.Text == template);
            setup.DatabaseName = name;
            return Task.CompletedTask;
        });
        // Picking a template selects its system in the picker, which is checked before OK.
        await app.WaitUntil(() => setup.CoordinateSystemSelector.SelectedCoordinateSystemOption?.Srid == srid, $"{srid} shown");
        await app.OnMainThread(() => setup.SelectOkCommand.ExecuteAsync(null));
        await app.WaitForScreen<HomeScreenViewModel>();
        // Checked on the active storage straight after creation, before the list refresh.
        Assert.Equal(srid, Home.ProjectManager.ActiveStorage?.ProjectSrid);
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == name) == true, $"{name} in the project list");
    }
}
