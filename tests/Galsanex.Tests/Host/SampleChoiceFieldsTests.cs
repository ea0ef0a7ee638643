/*
 * Checks that the record form's choice fields list the same choices that the project's storage
 * holds for them. This is done for four sample templates and for the bundled sample project. For
 * each project, OpenInForms inserts a job and one record per named type, linked to that job,
 * straight through storage. It then walks the screens: the job on the start screen, its List tab,
 * each record's details, then Edit. There it compares every SelectableListArrayEditor's display
 * texts with the SelectableValue template data for its trait. The inserted records are deleted in
 * a finally block, and Top reads the navigator's topmost page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The sample templates' and the sample project's choice fields list their choices on the record form.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class SampleChoiceFieldsTests(HostedAppFixture app)
{
    private HomeScreenViewModel Home => (HomeScreenViewModel)app.Home.BindingContext;

    [Fact]
    public async Task A_record_of_each_sample_type_with_a_choice_field_opens_in_its_form_with_its_choices_listed()
    {
        // The signed-in state lasts until the await using block disposes it, so the signed-out run
        // at the end of the test starts after it.
        await using (await app.SignedInWithoutLicence())
        {
            // Each template is paired with types whose forms must show at least one choice field,
            // and each of those fields must have at least one choice.
            foreach (var (template, types) in new[]
            {
                (TemplateLoader.GetIrrigationSample(), new[] { "Sprinkler Head", "Pipe" }),
                (TemplateLoader.GetUtilitySample(), ["Pole", "Power Line"]),
                (TemplateLoader.GetWaterUtilitiesSample(), ["Hydrant", "Water Main"]),
                (TemplateLoader.GetTreeSample(), ["Tree", "Hedgerow", "Stand"]),
            })
            {
                await app.CreateProject("48 " + template.TemplateInfo.Name, template);
                await OpenInForms("48 " + template.TemplateInfo.Name, types);
            }

            // The sample project, in its folder.
            await app.BackToHome();
            try
            {
                // The sample project sits in the sample projects folder, so that folder's select
                // command runs first to list it.
                await app.OnMainThread(() => ((IAsyncRelayCommand)Home.CurrentFolder!.Folders.Single(f => f.Text == StringResources.Home_SampleProjects).SelectCommand).ExecuteAsync(null));
                await app.WaitUntil(() => Home.Databases?.Any(d => d.Text == "Riverside Park Tree Survey") == true, "the sample project");
                // Only the Tree type is opened in the sample project.
                await OpenInForms("Riverside Park Tree Survey", "Tree");
            }
            finally
            {
                await app.BackToHome();
                // Home is moved back to the home folder by its id, since selecting the samples
                // folder left it inside that folder.
                await app.OnMainThread(() => Home.NavigateToFolderCommand.ExecuteAsync(DatabaseMenuFolder.HomeFolderId));
            }
        }
        // Signed out, a project of the signed-out user open (the next job may open again the project it finds open), its
        // start screen shown: a project opened next from the sample's template (the sample itself) lists its own records.
        await app.OpenProjectWithJobs("48 choices signed out", "48 job");
    }

    /// <summary>
    /// A job holding a record of each type, stored as a licensed user's project holds them (a user without a
    /// licence is refused adding them); the project, the job, its List: each record, Details, Edit.
    /// </summary>
    private async Task OpenInForms(string project, params string[] types)
    {
        var start = await app.OpenProject(project);
        var storage = start.Storage;
        var recordTypes = await storage.GetRecordTypes();
        // The job's type is found by ReservedName rather than by display name.
        var job = new Galsanex.Storage.Model.Record("48 job", recordTypes.Single(t => t.ReservedName == "Job"), new Dictionary<RecordTypeTrait, TraitDataBase>());
        await storage.Insert(job);
        var records = new List<Galsanex.Storage.Model.Record>();
        foreach (var type in types.Select(n => recordTypes.Single(t => t.Name == n)))
        {
            // A type's link to the job is its trait whose ReservedName is JobRelationship; Single
            // throws if a type has none or several.
            var link = (await storage.GetRecordTypeTraits(type.Id)).Single(t => t.Trait.ReservedName == "JobRelationship");
            records.Add(new Galsanex.Storage.Model.Record("48 " + type.Name, type, new Dictionary<RecordTypeTrait, TraitDataBase> { [link] = new LinkTraitData(link.Trait, job) }));
            // records[^1] is the record just added.
            await storage.Insert(records[^1]);
        }
        try
        {
            // The records are inserted behind the start screen, so its list is polled until the
            // job shows up.
            await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "48 job"), "the job listed");
            await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "48 job")));
            var host = await app.WaitForScreen<WorkspaceHostViewModel>();
            await app.WaitUntil(() => host.SelectableWorkspaces?.OfType<WorkspaceListViewModel>().Any() == true, "the job's List tab");
            var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
            // The job opens on some workspace; the List is made current before its items are read.
            await app.OnMainThread(() => host.SetCurrentWorkspace(list));
            foreach (var type in types)
            {
                await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "48 " + type), type + " in the List");
                await app.OnMainThread(() => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "48 " + type).SelectCommand.ExecuteAsync(null));
                WorkspaceHostViewModel? details = null;
                // The details page is a second WorkspaceHostViewModel, so the wait needs one that
                // isn't the job's host and shows this record; details is set inside the lambda for
                // use after the wait.
                await app.WaitUntil(() => (details = Top() as WorkspaceHostViewModel) != host && details?.RecordDetails.Record?.Name == "48 " + type, "the record's details");
                await app.OnMainThread(() => details!.RecordDetails.EditCommand.ExecuteAsync(null));
                var edit = await app.WaitForScreen<EditRecordViewModel>();

                // Each choice field lists the choices the project holds for it.
                await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.Any(e => e.TraitData is SelectableListArrayEditor) == true, type + "'s form with its choice fields");
                foreach (var field in edit.RecordTraits!.Select(e => e.TraitData).OfType<SelectableListArrayEditor>())
                {
                    // The expected choices are the project's SelectableValue template data for
                    // this field's trait, sorted, as are the editor's texts, so order doesn't
                    // matter.
                    var choices = (await storage.GetTemplateData(new TemplateDataQuery { TraitId = field.Trait.Id, Type = TemplateDataType.SelectableValue }))
                        .Select(d => d.ToSelectListData().Value.Text).Order().ToArray();
                    // Without this an empty list on both sides would pass the comparison below.
                    Assert.NotEmpty(choices);
                    await app.WaitUntil(() => field.SelectableItems.Select(i => i.DisplayText).Order().SequenceEqual(choices), $"{type}'s {field.Trait.Name} choices");
                }
                // Two Backs: one closes the form and one closes the record's details, returning to
                // the job's List.
                await app.Back();
                await app.Back();
                await app.WaitUntil(() => Top() == host, "the job's List again");
            }
        }
        finally
        {
            await app.BackToHome();
            // Deleted even when a check fails, and the job last, after the records linked to it.
            foreach (var record in records.Append(job))
            {
                await storage.Delete(record);
            }
        }
    }

    /// <summary>The view model of the topmost page (read on the main thread).</summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;
}
