using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The home list's sort, the licence gate of a push to the cloud, template copies, drilling into the hierarchy.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class ProjectListTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task Sorting_the_home_list_by_Updated_reorders_it_and_the_sort_comes_back_after_a_restart()
    {
        await app.CreateProject("20 sort B");
        await app.CreateProject("20 sort A");
        // B was written to last: its file is the newer one.
        File.SetLastWriteTime(Home.Databases!.Single(d => d.Text == "20 sort A").DbFilePath, DateTime.Now.AddDays(-2));
        File.SetLastWriteTime(Home.Databases!.Single(d => d.Text == "20 sort B").DbFilePath, DateTime.Now.AddDays(-1));
        await app.OnMainThread(() => Home.RefreshProjectsCommand.ExecuteAsync(null));

        // The sort sheet's Updated item, tapped; then tapped again (newest first).
        var updated = (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)Home.SortOptions.Single(o => o.Key == SortOption.Updated).SelectCommand;
        await app.OnMainThread(() => updated.ExecuteAsync(null));

        Assert.Equal(SortOption.Updated, Home.SelectedSort);
        Assert.Equal(["20 sort A", "20 sort B"], Ours(Home));

        await app.OnMainThread(() => updated.ExecuteAsync(null));
        Assert.Equal(["20 sort B", "20 sort A"], Ours(Home));

        // A restart: the settings read back from the stored preferences, the home screen made and shown again.
        var services = app.Hosted.Services;
        var settings = new AppSettings(services.Locations);
        var constructor = typeof(HomeScreenViewModel).GetConstructors().Single();
        var home = (HomeScreenViewModel)constructor.Invoke(constructor.GetParameters()
            .Select(p => p.ParameterType == typeof(IAppSettings) ? settings : services.Ioc.Get(p.ParameterType)).ToArray());
        await app.OnMainThread(() => home.OnAppeared(new HomeScreenMessage()));
        await app.WaitUntil(() => home.Databases?.Count(d => d.Text.StartsWith("20 sort")) == 2, "the projects listed after the restart");

        Assert.Equal(SortOption.Updated, home.SelectedSort);
        Assert.Equal(["20 sort B", "20 sort A"], Ours(home));
    }

    private static string[] Ours(HomeScreenViewModel home) =>
        home.Databases!.Select(d => d.Text).Where(t => t.StartsWith("20 sort")).ToArray();

    [Fact]
    public async Task Pushing_a_local_project_to_the_cloud_signed_out_shows_the_licence_prompt_and_uploads_nothing()
    {
        await app.CreateProject("20 push");
        var item = Home.Databases!.Single(d => d.Text == "20 push");
        var shown = app.Hosted.Services.Shown.Count;

        // The project's menu: Push to cloud.
        var push = item.ContextMenuItems.Single(m => m.Text == StringResources.Project_PushToCloud);
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)push.SelectCommand).ExecuteAsync(null));

        var prompts = app.Hosted.Services.Shown.Skip(shown).ToArray();
        Assert.Contains(prompts, p => p.Contains(StringResources.License_NoAccessMessage));
        Assert.DoesNotContain(prompts, p => p.Contains(StringResources.Project_ConfirmUploadMessage));
        Assert.True(item.StorageInfo.IsLocal);
    }

    [Fact]
    public async Task Copying_a_template_adds_a_second_file()
    {
        await app.BackToHome();
        var templates = app.Hosted.Services.Locations.TemplatesDirectory;
        Directory.CreateDirectory(templates);
        // A template file the user has (as one received or saved earlier).
        var template = ReservedTemplates.GetBasicRelationshipTemplate();
        template.TemplateInfo = template.TemplateInfo with { Name = "20 copy" };
        await template.SaveFile(Path.Combine(templates, "20 copy.json"));

        // Menu: Templates; the template ticked; Copy.
        await app.OnMainThread(() => new TemplateManagerMessage().Show());
        try
        {
            await CopyTemplate(templates);
        }
        finally
        {
            // Menu: Projects.
            await app.OnMainThread(() => new HomeScreenMessage().Show());
            await app.WaitForScreen<HomeScreenViewModel>();
        }
    }

    private async Task CopyTemplate(string templates)
    {
        var manager = await app.WaitForScreen<TemplateManagerViewModel>();
        // What the screen runs on appearing: the navigator runs a screen's OnAppeared only on its page's
        // first appearance, so Templates shown again through the menu keeps its list.
        await app.OnMainThread(() => manager.Refresh(false));
        await app.WaitUntil(() => manager.Templates?.Any(t => t.Text == "20 copy") == true, "20 copy listed");
        await app.OnMainThread(() =>
        {
            manager.Templates!.Single(t => t.Text == "20 copy").IsSelected = true;
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)manager.MultiSelectMenuItems!.Single(m => m.Key == TemplateManagerViewModel.TemplateMultiSelectOption.Copy).SelectCommand).ExecuteAsync(null);
        });

        Assert.True(File.Exists(Path.Combine(templates, "20 copy (2).json")));
        Assert.Contains(manager.Templates!, t => t.Text == "20 copy (2)");
    }

    [Fact]
    public async Task Tapping_a_job_of_a_basic_relationship_project_opens_its_workspace_where_a_child_record_is_added()
    {
        // Point, the one record type a user without a licence may save.
        await using var user = await app.SignedInWithoutLicence();
        var start = await app.OpenProjectWithJobs("20 drill", "Job 1");

        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var workspace = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => workspace.SelectableWorkspaces?.Count > 0, "the job's workspace tabs");

        // Add, then a record type the job holds, then the form: Name, Save.
        await app.OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "the record types to add");
        var point = selector.SelectableForms!.First(f => f.Key.Name == "Point");
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)point.SelectCommand).ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        await app.OnMainThread(() =>
        {
            ((Galsanex.ViewModel.TraitDataValues.Editors.StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = "Child 1";
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });

        var records = await start.Storage.GetRecords(point.Key).ToListAsync();
        Assert.Contains(records, r => r.Name == "Child 1");
    }
}
