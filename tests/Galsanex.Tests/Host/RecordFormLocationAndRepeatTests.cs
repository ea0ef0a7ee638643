/*
 * Drives the record form's Location field and a date's repeat settings through the page's own
 * controls. It sets control properties as their bindings would and taps buttons. The first test
 * moves a captured point through the map's Manual mode and checks the stored coordinates with
 * SQLite. The second saves a point whose location comes from a connected receiver. The third marks
 * the Point type as a task, sets a weekly repeat of four times, and checks the stored recurrence
 * and the occurrences listed on the To-do tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages;
using GARRINIX.Geometry;
using Ical.Net;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>The record form's Location and a date's repeat, through the form's controls.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordFormLocationAndRepeatTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_point_s_form_shows_its_location_and_its_Move_moves_it()
    {
        await using var user = await app.SignedInWithoutLicence();
        var forms = new RecordFormTests(app);
        var (host, database) = await forms.OpenNewBasicProject("56 location");
        await forms.CaptureOnMap(host, "Point", new Point2D(151.20, -33.85));
        var page = (EditRecordPage)await app.TopPage();
        // The check for 151.2 also matches 151.20, so it holds whether or not the trailing zero is
        // shown.
        await app.WaitUntil(() => Location(page).Contains("-33.85") && Location(page).Contains("151.2"), "the captured location on the form");

        // The name typed, Move: the map, its Manual button, panned to the new place, the feature buttons' Move, then
        // Finish; back on the form.
        await app.OnMainThread(() => Set(() => Field(page, "Name").OfType<Editor>().Single().Text = "Moved 56"));
        // The Move button inside the Location field; the wait below expects it to put another
        // workspace host on top.
        await app.Tap(Field(page, "Location").OfType<IconButton>().Single(b => b.LabelText == "Move"));
        WorkspaceHostViewModel? moving = null;
        // A workspace host other than the project's own is needed, and its map must already have
        // an active feature with mapping buttons.
        await app.WaitUntil(() => (moving = Top() as WorkspaceHostViewModel) != null && moving != host
            && moving.MapViewModel?.Map.ActiveMapFeature?.MappingButtons != null, "the map's move buttons");
        var map = moving!.MapViewModel!.Map;
        var tab = (await app.TopPage()).FindByName<DataTemplateView>("TabContent");
        Button? manual = null;
        // The Manual button exists only once the tab's content has been built, so it is searched
        // for again on each poll.
        await app.WaitUntil(() => (manual = tab.Content == null ? null : MenuSheetsAndScreensTests.Descendants(tab.Content).OfType<Button>().FirstOrDefault(b => b.Text == "Manual")) != null, "the map's Manual button");
        await app.Tap(manual!);
        var buttons = map.ActiveMapFeature!.MappingButtons!;
        await app.OnMainThread(() =>
        {
            // The new center is where MovePointButton places the point; CompleteCaptureButton then
            // ends the capture and returns to the form.
            map.CenterPoint = new Point2D(151.23, -33.87);
            return ((IAsyncRelayCommand)buttons.OfType<MovePointButton>().Single().SelectCommand).ExecuteAsync(null);
        });
        await app.OnMainThread(() => ((IAsyncRelayCommand)buttons.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null));
        await app.WaitForScreen<EditRecordViewModel>();
        await app.WaitUntil(() => Location(page).Contains("-33.87") && Location(page).Contains("151.23"), "the moved location on the form");

        // Saves through the page's SaveBtn, as a tap would.
        await app.Tap(page.FindByName<IconButton>("SaveBtn"));
        // Stored rounds minX and minY to two places and joins them x first, so the moved point
        // reads as longitude then latitude.
        await app.WaitUntil(() => Stored(database, "Moved 56") == "151.23 -33.87", "Moved 56 saved at the moved place");
        await app.Back();
    }

    [Fact]
    public async Task With_the_receiver_connected_the_map_s_plus_Point_saves_the_receiver_s_position()
    {
        await using var user = await app.SignedInWithoutLicence();
        // Disposed through await using when the test ends.
        await using var receiver = app.ReceiverDisconnectedAtEnd();
        await app.ConnectReceiver();
        await app.BackToHome();
        await app.CreateProject("56 GPS point");
        var host = await app.OpenWorkspace("56 GPS point");

        // The map's +, Point: the form opens at once (no capture on the map) and shows the receiver's position.
        await app.OnMainThread(() => host.MapViewModel!.Map.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        await app.WaitForScreen<EditRecordViewModel>();
        var page = (EditRecordPage)await app.TopPage();
        await app.WaitUntil(() => Location(page).Contains("45.5") && Location(page).Contains("-122.25"), "the receiver's position on the form");

        await app.OnMainThread(() => Set(() => Field(page, "Name").OfType<Editor>().Single().Text = "GPS P1"));
        await app.Tap(page.FindByName<IconButton>("SaveBtn"));
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "56 GPS point").DbFilePath;
        // SQLite's round returns a real, and concatenating it gives 45.5 rather than 45.50, which
        // is why the expected text has one decimal.
        await app.WaitUntil(() => Stored(database, "GPS P1") == "-122.25 45.5", "GPS P1 saved at the receiver's position");
        await app.Back();
    }

    [Fact]
    public async Task A_to_do_set_on_its_form_to_repeat_weekly_four_times_is_stored_and_listed_with_its_occurrences()
    {
        await using var user = await app.SignedInWithoutLicence();
        // A Basic template whose Point type is a task.
        var template = ReservedTemplates.GetBasicTemplate();
        var point = template.Forms!.Single(f => f.Name == "Point");
        // The with expression copies Point with metadata marking it as a task; the copy replaces
        // the original at the same index in Forms.
        template.Forms[template.Forms.IndexOf(point)] = point with { MetaData = new RecordTypeMetaData { IsTask = true } };
        await app.CreateProject("56 chores", template);
        var host = await app.OpenWorkspace("56 chores");
        await app.WaitUntil(() => host.SelectableWorkspaces?.Any(w => w is WorkspaceTodoViewModel) == true, "the To-do tab");
        var todo = host.SelectableWorkspaces!.OfType<WorkspaceTodoViewModel>().Single();
        var hostPage = await app.TopPage();
        // Taps the tab strip cell whose binding context is the To-do view model, instead of
        // calling a command.
        await app.TapTouch(MenuSheetsAndScreensTests.Descendants(hostPage.FindByName<Frame>("TabStrip")).OfType<Grid>().Single(g => g.BindingContext == todo));
        WorkspaceListView? list = null;
        // SingleOrDefault stays null until the tab content holds the list view; more than one list
        // view would throw.
        await app.WaitUntil(() => (list = MenuSheetsAndScreensTests.Descendants(hostPage.FindByName<DataTemplateView>("TabContent")).OfType<WorkspaceListView>().SingleOrDefault()) != null, "the To-do tab's list");

        // Add, Point; on the form: the name, the date and time, Repeat: Weekly, − down to 1 time, + up to 4, Save.
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        await app.WaitForScreen<EditRecordViewModel>();
        var page = (EditRecordPage)await app.TopPage();
        // Waiting for the repeat Picker inside Date/Time ensures that the controls set below
        // exist.
        await app.WaitUntil(() => Field(page, "Date/Time").OfType<Picker>().Any(), "the date's repeat");
        // Tomorrow at nine in the morning; the date picker and the time picker take its two parts
        // separately.
        var start = DateTime.Today.AddDays(1).AddHours(9);
        await app.OnMainThread(() => Set(() =>
        {
            Field(page, "Name").OfType<Editor>().Single().Text = "Water the beds";
            Field(page, "Date/Time").OfType<NullableDatePicker>().Single().Date = start.Date;
            Field(page, "Date/Time").OfType<TimePicker>().Single().Time = start.TimeOfDay;
            var repeat = Field(page, "Date/Time").OfType<Picker>().Single();
            repeat.SelectedItem = repeat.ItemsSource.Cast<RecurranceFrequencyOption>().Single(o => o.DisplayText == Properties.StringResources.Recurrence_Weekly);
        }));
        // The minus and plus buttons share a StackLayout with the count label, which is found as
        // their parent's only Label.
        var fewer = Field(page, "Date/Time").OfType<IconButton>().Single(b => b.Icon == AppIcon.Minus);
        var count = ((StackLayout)fewer.Parent).Children.OfType<Label>().Single();
        await app.WaitUntil(() => fewer.IsVisible && count.Text != null, "the repeat's count");
        // The count is read on the main thread each round, and minus is tapped until it shows 1,
        // whatever count the Weekly choice started from.
        while (await app.OnMainThread(() => Task.FromResult(count.Text != "1")))
        {
            await app.Tap(fewer);
        }
        var more = Field(page, "Date/Time").OfType<IconButton>().Single(b => b.Icon == AppIcon.Plus);
        // Three taps from 1 bring the count to 4.
        for (var i = 0; i < 3; i++)
        {
            await app.Tap(more);
        }
        await app.WaitUntil(() => count.Text == "4", "4 times");
        await app.Tap(page.FindByName<IconButton>("SaveBtn"));
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();

        // The task on the To-do tab with its weekly repeat until its fourth time, and its three weekly occurrences.
        var rows = list!.FindByName<CollectionView>("ListView");
        // Four rows with this name: the task itself plus three occurrences.
        await app.WaitUntil(() => ((IEnumerable<RecordListItemViewModel>)rows.ItemsSource).Count(r => r.Result.RecordName == "Water the beds") == 4, "the task and its three weekly occurrences listed");
        var task = todo.SearchViewModel.SearchResults.Single(r => r.Record.GetRecurrancePattern() != null).Record;
        Assert.Equal(FrequencyType.Weekly, task.GetRecurrancePattern()!.Frequency);
        Assert.Equal(1, task.GetRecurrancePattern()!.Interval);
        // Four weekly times from start fall at 0, 7, 14 and 21 days, so the recurrence ends 21
        // days after start.
        Assert.Equal(start.AddDays(21), task.GetRecurranceEnd());
        // Occurrences are the results without a recurrence pattern; their days, sorted, must be
        // start plus 7, 14 and 21 days.
        Assert.Equal(new[] { 7, 14, 21 }.Select(d => start.AddDays(d).Date),
            todo.SearchViewModel.SearchResults.Where(r => r.Record.GetRecurrancePattern() == null).Select(r => r.RecordDate.Date).Order());
    }

    /// <summary>The controls of the field shown under this name.</summary>
    private static IEnumerable<Element> Field(Page page, string name) =>
        MenuSheetsAndScreensTests.Descendants(page).OfType<TraitDataInputContentControl>().Where(c => c.ViewModel?.Text == name).SelectMany(MenuSheetsAndScreensTests.Descendants);

    /// <summary>The Location field's texts (its name, its value, its elevation).</summary>
    private static string Location(Page page) =>
        string.Join(" / ", Field(page, "Location").OfType<Label>().Select(l => l.Text));

    /// <summary>
    /// Wraps a synchronous change in a completed task, so OnMainThread, which is given
    /// task-returning functions throughout, can run it.
    /// </summary>
    private static Task Set(Action set)
    {
        set();
        return Task.CompletedTask;
    }

    /// <summary>The stored point (x y, rounded to 2 places) of the record with this name.</summary>
    private static string? Stored(string database, string name)
    {
        using var db = new SQLite.SQLiteConnection(database);
        // The name is a query parameter; SingleOrDefault gives null when no record has that name
        // and throws if several do.
        return db.QueryScalars<string>("SELECT round(minX, 2) || ' ' || round(minY, 2) FROM galsanex_record WHERE name = ?", name).SingleOrDefault();
    }

    /// <summary>The view model of the topmost page (read on the main thread).</summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;
}
