using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using Ical.Net;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>To-dos and the calendar on a project whose record type is a task.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class TodoCalendarTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_weekly_task_saved_with_an_end_date_keeps_its_repeat_and_shows_on_the_To_do_and_Calendar_tabs()
    {
        // Point, the one record type a user without a licence may save.
        await using var user = await app.SignedInWithoutLicence();
        // A Basic template whose Point type the user made a task in the designer (the record type's "task" flag).
        var template = ReservedTemplates.GetBasicTemplate();
        var point = template.Forms!.Single(f => f.Name == "Point");
        template.Forms[template.Forms.IndexOf(point)] = point with { MetaData = new RecordTypeMetaData { IsTask = true } };
        await app.CreateProject("25 chores", template);

        // The tab bar's binding picks To-do.
        var host = await app.OpenWorkspace("25 chores");
        await app.WaitUntil(() => host.SelectableWorkspaces?.Any(w => w is WorkspaceTodoViewModel) == true, "the To-do tab");
        var todo = host.SelectableWorkspaces!.OfType<WorkspaceTodoViewModel>().Single();
        await app.OnMainThread(() => { host.CurrentWorkspace = todo; return Task.CompletedTask; });
        await app.WaitUntil(() => host.CurrentWorkspace == todo, "the To-do tab shown");

        // Add, Point; on the form: the name, the date, Weekly until three weeks later, Save.
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Date/Time")?.TraitData != null, "the Date/Time field");
        var start = DateTime.Today.AddDays(1).AddHours(9);
        await app.OnMainThread(() =>
        {
            ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = "Water the beds";
            var date = (DateTimeTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Date/Time").TraitData;
            date.SetValue(start);
            var weekly = date.RecurranceViewModel.FrequencyOptions.Single(f => f.FrequencyOption == FrequencyType.Weekly);
            weekly.SelectCommand.Execute(null);
            date.RecurranceViewModel.EndDate = start.AddDays(21);
            return ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();

        // The task on the To-do tab with its weekly repeat and end stored, and on the calendar.
        await app.WaitUntil(() => todo.SearchViewModel.SearchResults.Any(r => r.Record.GetRecurrancePattern() != null), "the task on the To-do tab");
        var task = todo.SearchViewModel.SearchResults.Single(r => r.Record.GetRecurrancePattern() != null).Record;
        Assert.Equal(FrequencyType.Weekly, task.GetRecurrancePattern()!.Frequency);
        Assert.Equal(start.AddDays(21), task.GetRecurranceEnd());
        var calendar = host.CalendarViewModel!;
        await app.OnMainThread(calendar.OnShow);
        await app.WaitUntil(() => calendar.SearchViewModel.SearchResults.Any(r => r.Record.Id == task.Id), "the task on the calendar");

        // Its weekly occurrences up to the end date, on both tabs.
        await app.WaitUntil(() => todo.SearchViewModel.SearchResults.Count(r => r.RecordName == "Water the beds") == 4, "the task and its three weekly occurrences");
        Assert.Equal(new[] { 7, 14, 21 }.Select(d => start.AddDays(d).Date), todo.SearchViewModel.SearchResults.Where(r => r.Record.GetRecurrancePattern() == null).Select(r => r.RecordDate.Date).Order());
        await app.WaitUntil(() => calendar.SearchViewModel.SearchResults.Count(r => r.RecordName == "Water the beds") == 4, "four calendar entries");
    }
}
