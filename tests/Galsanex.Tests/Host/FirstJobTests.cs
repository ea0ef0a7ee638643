using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The first jobs on the hosted app's path, each done as a user would: through the view models of the
/// screens the app shows, their commands run on the app's main thread.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class FirstJobTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task Creating_a_project_from_a_template_lists_it_on_the_home_screen()
    {
        await CreateProject("Job one");

        var item = Home.Databases!.Single(d => d.Text == "Job one");
        Assert.True(File.Exists(item.DbFilePath));
    }

    [Fact]
    public async Task Opening_a_project_with_levels_from_the_home_list_shows_its_start_screen()
    {
        await CreateProject("Job two", ReservedTemplates.GetBasicRelationshipTemplate());

        var start = await OpenProject("Job two");

        Assert.Equal("Job two", start.Storage.ActiveDatabaseName);
        Assert.Equal("job", start.FormName);
    }

    [Fact]
    public async Task Adding_a_record_with_its_form_and_saving_it_lists_it_on_the_start_screen()
    {
        await CreateProject("Job three", ReservedTemplates.GetBasicRelationshipTemplate());
        var start = await OpenProject("Job three");

        await AddRecord(start, "Site A");

        await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "Site A"), "Site A on the start screen");
    }

    [Fact]
    public async Task Searching_a_project_s_records_by_name_finds_the_saved_record()
    {
        await CreateProject("Job four", ReservedTemplates.GetBasicRelationshipTemplate());
        var start = await OpenProject("Job four");
        await AddRecord(start, "North field");
        await AddRecord(start, "South field");
        var search = start.SearchViewModel;
        await app.WaitUntil(() => search.SearchResults.Count == 2, "both records found");

        await app.OnMainThread(() =>
        {
            // The search icon, then the search bar's text binding.
            search.ToggleSearchBoxCommand.Execute(null);
            search.SearchBoxText = "South";
            return Task.CompletedTask;
        });

        await app.WaitUntil(() => search.SearchResults.Select(r => r.RecordName).SequenceEqual(["South field"]), "only South field found");
    }

    /// <summary>The start screen's Add button; on the form: the Name field, Save, then back.</summary>
    private async Task AddRecord(StartScreenViewModel start, string name)
    {
        await app.OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        await app.OnMainThread(() =>
        {
            // What the Name entry's binding sets.
            ((Galsanex.ViewModel.TraitDataValues.Editors.StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        await app.Back();
        await app.WaitForScreen<StartScreenViewModel>();
    }

    /// <summary>Home: a tap on the project in the list.</summary>
    private async Task<StartScreenViewModel> OpenProject(string name)
    {
        var item = Home.Databases!.Single(d => d.Text == name);
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        return await app.WaitForScreen<StartScreenViewModel>();
    }

    /// <summary>
    /// Home: New project, Create a new project; on the setup screen: the name, a template (Basic unless given), OK;
    /// then ✕ back home, where the refreshed list shows the project.
    /// </summary>
    private async Task CreateProject(string name, Galsanex.Storage.Template.ProjectTemplate? template = null)
    {
        await app.BackToHome();
        await app.OnMainThread(() => Home.NewDatabaseCommand.ExecuteAsync(null));
        var add = await app.WaitForScreen<AddDatabaseViewModel>();
        await WithoutSampleTemplates(() => app.OnMainThread(() => add.CreateProjectCommand.ExecuteAsync(null)));
        var setup = await app.WaitForScreen<NewDatabaseSetupViewModel>();
        await WithoutSampleTemplates(() => app.OnMainThread(() =>
        {
            // What the template picker's and the name entry's bindings set: a template the loader lists (Basic first).
            setup.SelectedTemplate = new PredefinedTemplate(template ?? ReservedTemplates.GetBasicTemplate());
            setup.DatabaseName = name;
            return setup.SelectOkCommand.ExecuteAsync(null);
        }));
        Assert.Equal(name, Home.ProjectManager.ActiveStorage?.ActiveDatabaseName);
        if (await app.OnMainThread(() => Task.FromResult(setup.Message?.HasBeenHidden == false)))
        {
            await app.OnMainThread(() => setup.CloseCommand.ExecuteAsync(null));
        }
        await app.WaitForScreen<HomeScreenViewModel>();
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));
        await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == name) == true, $"{name} in the project list");
    }

    /// <summary>
    /// Each time the setup screen appears it loads its template list, which throws here: the sample
    /// templates are resources this tree lacks (Properties.Resources returns null), so the screen neither
    /// lists templates nor closes itself after OK. That failure (and only that) is let through.
    /// </summary>
    private static async Task WithoutSampleTemplates(Func<Task> action)
    {
        var e = await Record.ExceptionAsync(action);
        if (e != null && !(e is ArgumentNullException && e.StackTrace!.Contains("TemplateLoader.GetTemplates")))
        {
            throw e;
        }
    }
}
