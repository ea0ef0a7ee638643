using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// The start screen's + on a level with a single record type holds the record-type selector's
/// access rule; a child form opened from a job stores nothing until it is saved.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class StartScreenPlusAndChildFormTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_start_screen_plus_on_a_single_type_refuses_a_signed_out_user_and_opens_the_form_for_one_without_a_licence()
    {
        await app.CreateProject("36 points", HostedAppFixture.PointLevelTemplate());
        var start = await app.OpenProject("36 points");

        // Signed out: the account message, no form, nothing stored.
        var before = app.Hosted.Services.Shown.Count;
        await app.OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
        Assert.Contains(StringResources.UserAccess_AccountRequiredMessage, string.Join(" / ", app.Hosted.Services.Shown.Skip(before)));
        Assert.Same(start, await app.WaitForScreen<StartScreenViewModel>());
        Assert.Equal(0, Count("36 points", "SELECT COUNT(*) FROM galsanex_record"));

        // Signed in without a licence (a project of the account's own): Point, the form.
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("36 points lite", HostedAppFixture.PointLevelTemplate());
        start = await app.OpenProject("36 points lite");
        await app.OnMainThread(() => start.AddButtonCommand.ExecuteAsync(null));
        Assert.Equal("Point", (await app.WaitForScreen<EditRecordViewModel>()).FinalRecordType?.Name);
    }

    [Fact]
    public async Task A_child_form_opened_from_a_job_and_left_with_Back_stores_no_record()
    {
        await using var user = await app.SignedInWithoutLicence();
        var job = await OpenJob("36 back");
        var edit = await ChildForm(job);
        // A while on the form, as a user reads it: a pick's advance, which stored a draft, ran by then.
        await Task.Delay(2000);

        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
        Assert.Equal(1, Count("36 back", "SELECT COUNT(*) FROM galsanex_record"));
        Assert.False(edit.IsSoftSaved);
    }

    [Fact]
    public async Task A_child_saved_as_Post_S1_is_listed_under_that_name_in_the_job_s_List_at_once_and_linked_to_its_job()
    {
        await using var user = await app.SignedInWithoutLicence();
        var job = await OpenJob("36 list");
        var list = job.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => job.SetCurrentWorkspace(list));
        var edit = await ChildForm(job);
        // A while on the form, as above: a draft stored by then made the save a rename.
        await Task.Delay(2000);
        await SaveAs(edit, "Post S1");

        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).SequenceEqual(["Post S1"]), "Post S1 in the job's list");
        Assert.Equal(1, Count("36 list", "SELECT COUNT(*) FROM galsanex_link l JOIN galsanex_record r ON r.id = l.targetRecordId WHERE r.name = 'Job South'"));
    }

    [Fact]
    public async Task A_child_whose_draft_is_listed_is_listed_under_the_name_it_is_then_saved_as()
    {
        await using var user = await app.SignedInWithoutLicence();
        var job = await OpenJob("36 rename");
        var list = job.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => job.SetCurrentWorkspace(list));
        var edit = await ChildForm(job);

        // Customize fields stores the draft as the form leaves for the field editor; the List shows it.
        await app.OnMainThread(() => edit.CustomizeFieldsCommand.ExecuteAsync(null));
        await app.WaitForScreen<EditRecordTypeViewModel>();
        await app.WaitUntil(() => list.FeedItemsSource.Items.Count == 1, "the draft in the job's list");
        await app.Back();
        await app.WaitUntil(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext == edit && edit.Loaded, "the form again");
        await SaveAs(edit, "Post S1");

        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).SequenceEqual(["Post S1"]), "Post S1 in the job's list");
    }

    [Fact]
    public async Task A_job_s_new_Feature_offers_the_feature_types_that_link_to_a_job()
    {
        await using var user = await app.SignedInWithoutLicence();
        var job = await OpenJob("77 feature types");
        var features = (await job.ContextualRecordTypes!.FetchRelatedFormViewModels()).Single(r => r.RecordType.Name == "Feature");
        await features.LoadAsync();

        // The Features' add: the selector is handed the Feature types that link to a job, not Feature.
        var adding = app.OnMainThread(() => features.AddRelationshipCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        Assert.Equal(["Area", "Line", "Point"], selector.Message.StartForms!.Select(t => t.Name).Order());
        await app.Back();
        await adding;
    }

    /// <summary>A sub-projects project holding Job South; on its start screen, a tap on the job.</summary>
    internal async Task<WorkspaceHostViewModel> OpenJob(string project)
    {
        var start = await app.OpenProjectWithJobs(project, "Job South");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job South")));
        var job = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => job.SelectableWorkspaces?.OfType<WorkspaceListViewModel>().Any() == true, "the job's List tab");
        return job;
    }

    /// <summary>The job's +, then Point; the form once loaded, its Job field holding the job.</summary>
    internal async Task<EditRecordViewModel> ChildForm(WorkspaceHostViewModel job)
    {
        await app.OnMainThread(() => job.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        Assert.Equal("Job South", ((LinkTraitDataEditor)edit.RecordTraits!.Single(e => e.Text == "Job").TraitData).SelectedRecord?.RecordName);
        return edit;
    }

    /// <summary>The Name entry's binding, Save, then back to the job.</summary>
    private async Task SaveAs(EditRecordViewModel edit, string name)
    {
        await new RecordFormTests(app).SaveAs(edit, name);
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }

    private int Count(string project, string sql)
    {
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == project).DbFilePath;
        using var db = new SQLite.SQLiteConnection(database);
        return db.ExecuteScalar<int>(sql);
    }
}

/// <summary>Projects whose start screen's + a user without a licence may use, and projects holding jobs.</summary>
public sealed partial class HostedAppFixture
{
    /// <summary>Basic with one level, its Point: the one record type a user without a licence may save.</summary>
    public static ProjectTemplate PointLevelTemplate()
    {
        var template = ReservedTemplates.GetBasicTemplate(out var traits);
        template.TemplateData = [TemplateData.CreateProjectHierarchyLevel(traits.Forms.Point, 0)];
        return template;
    }

    /// <summary>
    /// A sub-projects project holding jobs, opened from home. A job needs Premium, which no account has here
    /// (the licensing stand-in refuses every call), so the jobs are stored as a project received from a
    /// licensed user holds them, as the sample projects hold theirs.
    /// </summary>
    public async Task<StartScreenViewModel> OpenProjectWithJobs(string project, params string[] jobs)
    {
        await CreateProject(project, ReservedTemplates.GetBasicRelationshipTemplate());
        var storage = HomeViewModel.ProjectManager.ActiveStorage!;
        var job = (await storage.GetRecordTypes()).Single(t => t.Name == "Job");
        foreach (var name in jobs)
        {
            await storage.Insert(new Galsanex.Storage.Model.Record(name, job, new Dictionary<RecordTypeTrait, TraitDataBase>()));
        }
        var start = await OpenProject(project);
        await WaitUntil(() => jobs.All(j => start.Items.Any(i => i.RecordName == j)), "the jobs listed");
        return start;
    }
}
