/*
 * Exercises the data bundled with the app through the hosted app's screens and view models. This
 * covers the sample project deployed on first start and the sample templates on the new-project
 * and add-template screens. It also covers online templates joining the add-template list, and the
 * coordinate system search feeding the new-project and edit-project screens. The tests share one
 * hosted app through their xUnit collection, so each one starts from home and steers back there,
 * often in finally. One test swaps the static OnlineTemplateOption.TemplateGallery and puts it
 * back afterwards.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The jobs that read the app's bundled data: sample projects, sample templates, the spatial-reference cache.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class SampleDataTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task The_first_start_deploys_the_sample_project_into_its_folder_with_its_records()
    {
        await app.BackToHome();
        // The first start's lines, while NLog keeps them (past its size it goes on in a numbered file and deletes the oldest).
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(app.Hosted.Services.Locations.ErrorLogFilepath)!, "Log*.txt"))
        {
            try
            {
                // Opened with ReadWrite and Delete sharing so the file can be read while NLog
                // still writes to it or rolls it away.
                using var log = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                // The start must not have logged a failure to create the project directory root.
                Assert.DoesNotContain("Project directory root could not be created", await log.ReadToEndAsync());
            }
            catch (FileNotFoundException)
            {
                // Deleted by NLog since it was listed.
            }
        }
        // The samples folder is polled for rather than checked once.
        await app.WaitUntil(() => Home.CurrentFolder?.Folders.Any(f => f.Text == StringResources.Home_SampleProjects) == true, "the samples folder");

        try
        {
            // A tap on the folder, then on the project in it.
            await app.OnMainThread(() => ((IAsyncRelayCommand)Home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
            await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "Riverside Park Tree Survey") == true, "the sample project in its folder");
            var start = await app.OpenProject("Riverside Park Tree Survey");

            // The sample opens on its site form.
            Assert.Equal("site", start.FormName);
            // Sorted names must be exactly these three, no more and no fewer.
            await app.WaitUntil(() => start.Items.Select(i => i.RecordName).Order().SequenceEqual(["North Lawn", "Old Orchard", "River Walk"]), "the sample's three sites");
        }
        finally
        {
            // The breadcrumb back to the home folder, where the other jobs create their projects.
            await app.BackToHome();
            // Home is returned to the home folder by its id, since selecting the samples folder
            // left it inside that folder.
            await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
        }
    }

    [Fact]
    public async Task The_new_project_screen_lists_the_sample_templates_and_a_project_made_from_a_sample_opens_with_its_record_types()
    {
        await app.BackToHome();
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        // Assert.Equal checks both the names and their order, so an added or reordered predefined
        // template fails here.
        Assert.Equal(["Basic", "Utilities Standard", "Irrigation Standard", "Water Utilities Example", "Tree Survey Example", "Sub-projects sample"],
            setup.SelectableTemplates!.OfType<PredefinedTemplate>().Select(t => t.Text));

        // A name with "/" fails the name rule with its message, and OK shows the invalid-character prompt; the user then corrects it.
        await app.OnMainThread(() => Task.FromResult(setup.DatabaseName = "17 Trees/2"));
        // The name rule's error is present on the property as soon as the name is set, before OK
        // is pressed; note "project name" here against "Project Name" in the prompt below.
        Assert.Equal(["Please remove the following invalid characters from the project name: /"],
            setup.GetErrors(nameof(setup.DatabaseName)).OfType<string>());
        // OK with the invalid name raises the invalid-character prompt, which the fixture records
        // in Shown.
        await app.OnMainThread(() => setup.SelectOkCommand.ExecuteAsync(null));
        Assert.Contains(app.Hosted.Services.Shown, s => s.Contains("Please remove the following invalid characters from the Project Name: /"));
        // The template, the corrected name and OK are all done in a single main-thread call.
        await app.OnMainThread(() =>
        {
            setup.SelectedTemplate = setup.SelectableTemplates!.Single(t => t.Text == "Tree Survey Example");
            setup.DatabaseName = "17 Trees";
            return setup.SelectOkCommand.ExecuteAsync(null);
        });
        await app.WaitForScreen<HomeScreenViewModel>();
        // The project list is refreshed by its command before polling for the new project.
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "17 Trees") == true, "17 Trees in the project list");
        var trees = await app.OpenProject("17 Trees");
        Assert.Equal("site", trees.FormName);
        // Superset, so the project may hold further record types beyond the four named.
        Assert.Superset(new[] { "Site", "Tree", "Hedgerow", "Stand" }.ToHashSet(), (await trees.Storage.GetRecordTypes()).Select(r => r.Name).ToHashSet());

        // The second project is created through the fixture straight from the template, without
        // the setup screen.
        await app.CreateProject("17 Water", TemplateLoader.GetWaterUtilitiesSample());
        var water = await app.OpenProject("17 Water");
        Assert.Equal("service area", water.FormName);
        Assert.Superset(new[] { "Service Area", "Hydrant", "Water Main", "Pressure Zone" }.ToHashSet(), (await water.Storage.GetRecordTypes()).Select(r => r.Name).ToHashSet());
    }

    [Fact]
    public async Task The_add_template_screen_offers_the_sample_templates()
    {
        await app.BackToHome();
        var navigation = app.Hosted.Services.Ioc.Get<global::Mvvm.Core.IViewNavigation>();
        // Opens the template manager directly through the view navigation service.
        await app.OnMainThread(() => navigation.GoToTemplatesRoot());
        var templates = await app.WaitForScreen<TemplateManagerViewModel>();
        AddTemplateViewModel? addTemplate = null;
        try
        {
            await app.OnMainThread(() => templates.NewTemplateCommand.ExecuteAsync(null));
            addTemplate = await app.WaitForScreen<AddTemplateViewModel>();
            await app.OnMainThread(() =>
            {
                // CreateNewCommand is run synchronously, so the call is wrapped to hand
                // OnMainThread a task.
                addTemplate.CreateNewCommand.Execute(null);
                return Task.CompletedTask;
            });

            // Superset, so options beyond these five don't fail the check.
            Assert.Superset(new[] { "Basic", "Utilities Standard", "Irrigation Standard", "Water Utilities Example", "Tree Survey Example" }.ToHashSet(),
                addTemplate.SelectableTemplateOptions!.Select(t => t.Text).ToHashSet());
        }
        finally
        {
            // The add-template screen's close, then the templates screen, a root: the menu's Home leaves it.
            if (addTemplate != null)
            {
                // Closed only if the add screen was reached; otherwise there is nothing to close.
                await app.OnMainThread(() => addTemplate.CloseCommand.ExecuteAsync(null));
                await app.WaitForScreen<TemplateManagerViewModel>();
            }
            await app.OnMainThread(() => navigation.NavigateHome());
            await app.BackToHome();
        }
    }

    [Fact]
    public async Task Online_templates_fetched_while_the_samples_are_listed_are_listed_too()
    {
        var ioc = app.Hosted.Services.Ioc;
        // Built directly from the container's services, with a null logger, and never navigated
        // to.
        var addTemplate = new AddTemplateViewModel(ioc.Get<IFilePickerService>(), ioc.Get<Galsanex.Model.ILocations>(), ioc.Get<global::System.IApplication>(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, ioc.Get<ITemplateLoader>(), ioc.Get<Galsanex.Model.IAppSettings>());
        // The current static gallery is kept so finally can restore it for the other tests.
        var gallery = OnlineTemplateOption.TemplateGallery;
        // The backend's gallery, as a fetch that ends once the samples are listed reads it.
        OnlineTemplateOption.TemplateGallery = new TemplateGallery { Templates = [new OnlineTemplate { Name = "Orchard Survey", Url = "http://127.0.0.1:1/orchard.json" }] };
        try
        {
            await app.OnMainThread(() =>
            {
                addTemplate.CreateNewCommand.Execute(null);
                // OnAppearing's task is returned so OnMainThread awaits the listing it starts.
                return addTemplate.OnAppearing(new AddTemplateMessage());
            });
            // Orchard Survey comes only from the replaced gallery, so finding it shows online
            // entries join the visible options.
            await app.WaitUntil(() => addTemplate.VisibleTemplateOptions.Any(t => t.Text == "Orchard Survey"), "the online template listed");
        }
        finally
        {
            // Restored even on failure, since the gallery is static and shared.
            OnlineTemplateOption.TemplateGallery = gallery;
        }
    }

    [Fact]
    public async Task The_coordinate_system_search_finds_systems_and_one_found_becomes_a_project_s_and_is_shown_when_editing()
    {
        await app.BackToHome();
        var request = new SpatialReferenceSearchMessage();
        // Show's task is kept unawaited while the search screen is driven, and awaited only after
        // OK.
        Task shown = Task.CompletedTask;
        await app.OnMainThread(() =>
        {
            shown = request.Show();
            return Task.CompletedTask;
        });
        var search = await app.WaitForScreen<SpatialReferenceSearchViewModel>();
        await app.OnMainThread(() => Task.FromResult(search.SearchText = "UTM"));
        // At least one result, and every result for "UTM" must mention "UTM zone".
        await app.WaitUntil(() => search.SearchResults.Count > 0 && search.SearchResults.All(r => r.Text.Contains("UTM zone")), "UTM zones found");
        await app.OnMainThread(() => Task.FromResult(search.SearchText = "WGS 84"));
        // Searching "WGS 84" must find srid 4326, and "NAD83" must find 4269.
        await app.WaitUntil(() => search.SearchResults.Any(r => r.Srid == 4326), "WGS 84 found");
        await app.OnMainThread(() => Task.FromResult(search.SearchText = "NAD83"));
        await app.WaitUntil(() => search.SearchResults.Any(r => r.Srid == 4269), "NAD83 found");
        await app.OnMainThread(() =>
        {
            // Selecting the 4269 result and pressing OK ends the shown task, after which the
            // request's SelectedSrid holds 4269.
            search.Selected = search.SearchResults.Single(r => r.Srid == 4269);
            return search.OkCommand.ExecuteAsync(null);
        });
        await shown;
        Assert.Equal<long?>(4269, request.SelectedSrid);

        // On the new-project screen the picker offers the system just chosen (a recent geographic one).
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        await app.OnMainThread(() =>
        {
            // The new-project picker must now offer 4269; Single throws if it is missing or listed
            // twice.
            setup.CoordinateSystemSelector.SelectedCoordinateSystemOption = setup.CoordinateSystemSelector.CoordinateSystemOptions!.Single(o => o.Srid == 4269);
            setup.SelectedTemplate = setup.SelectableTemplates!.Single(t => t.Text == "Basic");
            setup.DatabaseName = "17 NAD83";
            return setup.SelectOkCommand.ExecuteAsync(null);
        });
        await app.WaitForScreen<HomeScreenViewModel>();
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "17 NAD83") == true, "17 NAD83 in the project list");

        // The project's menu: Edit project.
        var item = Home.Databases!.Single(d => d.Text == "17 NAD83");
        // Edit project from the project's context menu opens a NewDatabaseSetupViewModel in edit
        // mode.
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.ContextMenuItems!.Single(m => m.Text == StringResources.Project_EditProject).SelectCommand).ExecuteAsync(null));
        var edit = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        try
        {
            // The edit screen fills in the project's system after it opens, so it is polled.
            await app.WaitUntil(() => edit.IsEdit && edit.CoordinateSystemSelector.SelectedCoordinateSystemOption?.Srid == 4269, "the project's system on the edit screen");
            // A project made this way shows Local as its project type.
            Assert.Equal("Local", edit.SelectedProjectType?.Text);
        }
        finally
        {
            // Closed in finally so that a failed check doesn't leave the edit screen open for the
            // next test.
            await app.OnMainThread(() => edit.CloseCommand.ExecuteAsync(null));
        }
    }
}
