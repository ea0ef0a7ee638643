using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.TraitData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>A job's details after its points are linked; a closed details screen's record changed.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordDetailsReloadTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_job_s_details_show_its_points_in_the_session_where_they_were_linked()
    {
        await using var user = await app.SignedInWithoutLicence();
        var start = await JobWestSelected("58 links");
        await app.AddRecord(start, "Post C");
        await app.AddRecord(start, "Post D");

        // The job's info: Points' +, both points picked in the search, OK.
        await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
        await app.WaitForScreen<RecordDetailsScreenViewModel>();
        var page = await app.TopPage();
        View? row = null;
        await app.WaitUntil(() => (row = RecordDetailsPageTests.Row(page, "Points")) is Grid, "the Points link card");
        await app.Tap(MenuSheetsAndScreensTests.Descendants(row!).OfType<Button>().Single(b => b.Text == "+"));
        var search = await app.WaitForScreen<SearchDialogViewModel>();
        await app.WaitUntil(() => search.Search?.SearchResults?.Count == 2, "the two points to pick");
        foreach (var point in search.Search!.SearchResults.ToArray())
        {
            await app.OnMainThread(() => Task.FromResult(search.Search.Selected = point));
        }
        await app.WaitUntil(() => search.SelectOkCommand.CanExecute(null), "OK");
        await app.OnMainThread(() => ((IAsyncRelayCommand)search.SelectOkCommand).ExecuteAsync(null));
        await app.WaitForScreen<RecordDetailsScreenViewModel>();

        // The project opened again, Job West, its info: its Points row (showing the first point); a tap lists both.
        await app.BackToHome();
        start = await SelectJobWest(await app.OpenProject("58 links"));
        await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
        var job = await app.WaitForScreen<RecordDetailsScreenViewModel>();
        page = await app.TopPage();
        await app.WaitUntil(() => RecordDetailsPageTests.Fields(page).GetValueOrDefault("Points") == "Post C" && (row = RecordDetailsPageTests.Row(page, "Points")) != null, "the job's Points row");
        await app.Tap(row!);
        await app.WaitUntil(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last().BindingContext is RecordDetailsScreenViewModel { HasRelatedData: true } listed && listed != job, "the job's points");
        page = await app.TopPage();
        await app.WaitUntil(() => RecordDetailsPageTests.Row(page, "Post C") is Grid && RecordDetailsPageTests.Row(page, "Post D") is Grid, "Post C and Post D listed");
        await app.BackToHome();
    }

    [Fact]
    public async Task A_closed_job_details_screen_is_left_alone_when_the_job_is_edited_while_an_open_one_reloads()
    {
        await using var user = await app.SignedInWithoutLicence();
        await JobWestSelected("58 closed");

        // The job's info; its Edit: the name, Save, back: the open screen shows the new name; ✕.
        var closed = await EditFromDetails("Job West 2");
        var message = closed.Message!;
        await app.Tap(MenuSheetsAndScreensTests.Descendants(await app.TopPage()).OfType<Button>().Single(b => b.Text == "✕"));
        await app.WaitUntil(() => closed.IsCleaned, "the closed screen cleaned");
        // What the navigator runs on the thread pool when the form closes (the uncovered screen reshown), here landing
        // after the ✕, as on a loaded machine.
        await Task.Run(async () => { await closed.OnAppearing(message); await closed.OnAppeared(message); });

        // Edited again from a new details screen, saved: nothing thrown in the closed screen (the open one reloads).
        var thrown = new System.Collections.Concurrent.ConcurrentQueue<Exception>();
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> watch = (_, e) =>
        {
            if (Environment.StackTrace.Contains(nameof(RecordDetailsScreenViewModel))) thrown.Enqueue(e.Exception);
        };
        AppDomain.CurrentDomain.FirstChanceException += watch;
        try
        {
            await EditFromDetails("Job West 3");
            await Task.Delay(500);
        }
        finally
        {
            AppDomain.CurrentDomain.FirstChanceException -= watch;
        }
        Assert.Empty(thrown);
        await app.BackToHome();
    }

    /// <summary>The selected record's info, its Edit: the Name typed, Save, back: the details screen shows the new name.</summary>
    private async Task<RecordDetailsScreenViewModel> EditFromDetails(string name)
    {
        var start = await app.WaitForScreen<StartScreenViewModel>();
        await app.OnMainThread(() => start.ShowMoreInfoCommand!.ExecuteAsync(null));
        var details = await app.WaitForScreen<RecordDetailsScreenViewModel>();
        await app.WaitUntil(() => details.Loaded, "the details");
        var page = await app.TopPage();
        await app.Tap(MenuSheetsAndScreensTests.Descendants(page).OfType<Button>().Single(b => b.Text == "Edit"));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the form");
        await app.OnMainThread(() =>
        {
            ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
            return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        await app.Back();
        Assert.Same(details, await app.WaitForScreen<RecordDetailsScreenViewModel>());
        await app.WaitUntil(() => RecordDetailsPageTests.Fields(page).GetValueOrDefault("Name") == name, "the open screen reloaded");
        return details;
    }

    /// <summary>
    /// A sub-projects project of jobs and points (RecordDetailsPageTests' template), Job West
    /// stored as a licensed user's project holds it, selected on the start screen.
    /// </summary>
    private async Task<StartScreenViewModel> JobWestSelected(string project)
    {
        await app.CreateProject(project, RecordDetailsPageTests.Template());
        var start = await app.OpenProject(project);
        var jobType = (await start.Storage.GetRecordTypes()).Single(t => t.Name == "Job");
        await start.Storage.Insert(new Galsanex.Storage.Model.Record("Job West", jobType, new Dictionary<Galsanex.Storage.Model.RecordTypeTrait, TraitDataBase>()));
        return await SelectJobWest(start);
    }

    private async Task<StartScreenViewModel> SelectJobWest(StartScreenViewModel start)
    {
        await app.WaitUntil(() => start.Items.Any(i => i.RecordName == "Job West"), "Job West listed");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job West")));
        await app.WaitUntil(() => start.SelectedItem != null, "Job West selected");
        return start;
    }
}
