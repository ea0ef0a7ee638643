/*
 * Works records and capture on a project's workspace as a user would, mostly signed in with an
 * account the licensing refuses, so access is Lite. The map's + goes through MapPlus, which opens
 * the record-type selector and returns the selection's task; CaptureFromMapPlus waits on that task
 * while closing any receiver prompt, then finishes the capture at the map centre. FormShown and
 * SaveAs fill in and save the form that follows. Each job that signs in holds the result with
 * await using, so sign-out runs when the job ends, even on failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Subscription;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// Records and capture on the workspace as a user works them: the map's + starts capture, a
/// child record keeps its parent, the List after a point on the map, typed coordinates from the map view,
/// the filter sheet, the record types a user without a licence may save.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class WorkspaceCaptureTests(HostedAppFixture app)
{
    [Fact]
    public async Task Without_a_licence_the_map_plus_refuses_a_line_and_captures_a_point_and_the_List_shows_it_with_a_GPS_point()
    {
        // Disposing the result signs out and returns access to Free, even when an assertion fails.
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("31 capture");
        var host = await app.OpenWorkspace("31 capture");
        var map = host.MapViewModel!.Map;

        // Map + > Line: refused with the licence message, nothing captured.
        var before = app.Hosted.Services.Shown.Count;
        // The outer await waits for the selector and the pick; the inner one waits for the pick's
        // command to finish.
        await await MapPlus(host, "Line");
        // A refused pick leaves the selector open, so it is closed afterwards.
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        Assert.Contains(StringResources.UserAccess_LicenseRequiredMessage, string.Join(" / ", app.Hosted.Services.Shown.Skip(before)));
        Assert.Null(map.ActiveMapFeature);
        await app.OnMainThread(() => selector.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();

        // Map + > Point: its capture starts on the map; Finish opens the form.
        await CaptureFromMapPlus(host, "Point", new Point2D(151.20, -33.85));
        await SaveAs(await FormShown(), "Well 1");

        // With a receiver's fix: map +, the quick-capture filter, Point places a point at its position.
        var receiver = new Gnss.NmeaReceiverStandIn { Latitude = -33.8568, Longitude = 151.2153 };
        var manager = app.Hosted.Services.GeoLocationManager;
        // The factory hands the locator this receiver whatever port it is given.
        await manager.EnableProvider(new GARRINIX.Devices.DataProviderGeoLocator(new GARRINIX.Positioning.SerialPortInfo { PortName = "stand-in" },
            new Gnss.TestLogger(), _ => Task.FromResult<GARRINIX.Devices.IGnssDataProvider>(receiver)));
        try
        {
            // StartListeningAsync must report that it started before a position can arrive.
            Assert.True(await manager.StartListeningAsync(TimeSpan.Zero, 0));
            await app.WaitUntil(() => manager.LastReceivedPosition != null, "a fix");
            await app.OnMainThread(() => map.AddNewDataCommand.ExecuteAsync(null));
            var quick = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            // The quick-capture filter makes picking Point place the point at the last received
            // position, not start capture on the map.
            await app.OnMainThread(() => quick.ToggleQuickCaptureFilterCommand.ExecuteAsync(null));
            await app.WaitUntil(() => quick.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point in the selector");
            await app.OnMainThread(() => ((IAsyncRelayCommand)quick.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
            // Two geometries: Well 1 and the new GPS point.
            await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 2, "the GPS point on the map");
        }
        finally
        {
            await manager.StopListeningAsync();
            // The provider is removed after stopping, so later jobs on the shared fixture get no
            // positions.
            await manager.EnableProvider(null!);
        }

        // The List tab.
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        // The list must contain both points, one of them named Well 1.
        await app.WaitUntil(() => list.FeedItemsSource.Items.Count == 2 && list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Well 1"), "both points in the list");
    }

    [Fact]
    public async Task A_point_added_from_a_job_s_workspace_is_saved_linked_to_the_job_and_listed_under_it()
    {
        await using var user = await app.SignedInWithoutLicence();
        var start = await app.OpenProjectWithJobs("31 jobs", "Job South");
        // Selecting the job record opens its own workspace host.
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job South")));
        var job = await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => job.SelectableWorkspaces?.OfType<WorkspaceListViewModel>().Any() == true, "the job's List tab");
        var list = job.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => job.SetCurrentWorkspace(list));

        // +, Point: the form's Job field holds Job South.
        await app.OnMainThread(() => job.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point offered");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));
        var edit = await FormShown();
        // The form opened from the job's workspace already links to Job South in its Job field.
        Assert.Equal("Job South", ((LinkTraitDataEditor)edit.RecordTraits!.Single(e => e.Text == "Job").TraitData).SelectedRecord?.RecordName);
        await SaveAs(edit, "Well 2");

        // The path of the project's database file, from its entry in the home list.
        var database = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == "31 jobs").DbFilePath;
        using (var db = new SQLite.SQLiteConnection(database))
        {
            // The saved point must produce exactly one row in the link table.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM galsanex_link"));
        }
        // The job's list shows only its linked record.
        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).SequenceEqual(["Well 2"]), "Well 2 in the job's list");
    }

    [Fact]
    public async Task The_map_view_s_coordinates_button_opens_typed_coordinates_where_latitude_95_shows_its_error()
    {
        await app.CreateProject("31 typed");
        var host = await app.OpenWorkspace("31 typed");
        var page = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        // TabContent holds the current tab's view; the map view may not be there yet, so it is
        // polled for.
        var tab = page.FindByName<Galsanex.Views.Controls.DataTemplateView>("TabContent");
        await app.WaitUntil(() => tab.Content is Galsanex.Views.Map.WorkspaceMapView, "the map tab's view");
        var button = Descendants(tab.Content).OfType<Button>().Single(b => b.Text == "Coordinates");
        // Assert.Same shows that the button is bound to the map's ManualCoordinateCommand itself.
        Assert.Same(host.MapViewModel!.Map.ManualCoordinateCommand, button.Command);

        await app.OnMainThread(() => ((IAsyncRelayCommand)button.Command).ExecuteAsync(null));
        var entry = await app.WaitForScreen<ManualCoordinateViewModel>();
        // The popup is the last page on the stack once the entry view model is shown.
        var popup = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        // The latitude entry's binding.
        await app.OnMainThread(() => { entry.Ordinate1StringValue = "95"; return Task.CompletedTask; });
        // The error must reach the popup's labels, not only the view model.
        await app.WaitUntil(() => Descendants(popup).OfType<Label>().Any(l => l.Text == StringResources.LatitudeValidRangeErrorMessage), "the latitude's error shown");
        // OK stays disabled while the latitude is out of range.
        Assert.False(entry.SelectOkCommand.CanExecute(null));
        await app.OnMainThread(() => entry.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }

    [Fact]
    public async Task A_record_type_filter_stays_applied_after_its_sheet_closes()
    {
        await using var user = await app.SignedInWithoutLicence();
        await app.CreateProject("31 filter");
        var host = await app.OpenWorkspace("31 filter");
        await CaptureFromMapPlus(host, "Point", new Point2D(151.20, -33.85));
        await SaveAs(await FormShown(), "Well 1");
        // The list must then hold four records: Well 1 plus three imported ones.
        await DataImportTests.Import(app, host, DataImportTests.Write("31-trees.csv", DataImportTests.TreesCsv), Galsanex.Data.Import.ImportMode.Create);
        await app.WaitForScreen<WorkspaceHostViewModel>();

        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        await app.WaitUntil(() => list.FeedItemsSource.Items.Count == 4, "the four records in the list");

        // The toolbar's filter button; Point's check box.
        _ = app.OnMainThread(() => host.CurrentWorkspace!.OnToolbarItemClick(WorkspaceToolbarItems.Filter));
        var filter = await app.WaitForScreen<Galsanex.ViewModel.Filtering.FilterOptionsViewModel>();
        await app.WaitUntil(() => filter.RecordTypeFilterOptions?.Any(o => o.RecordType.Name == "Point") == true, "Point in the filter");
        // Selecting Point filters the list at once, before the sheet closes.
        await app.OnMainThread(() => { filter.RecordTypeFilterOptions!.Single(o => o.RecordType.Name == "Point").IsSelected = true; return Task.CompletedTask; });
        await app.WaitUntil(() => list.FeedItemsSource.Items.Select(i => i.Result.RecordName).SequenceEqual(["Well 1"]), "only Well 1 listed");

        // The sheet's close: the workspace shown again keeps the filter.
        await app.OnMainThread(() => filter.HideCommand.ExecuteAsync(null));
        await app.WaitForScreen<WorkspaceHostViewModel>();
        // Gives any search that runs again after the close time to finish before the list is
        // checked.
        await Task.Delay(1000);
        Assert.Equal(["Well 1"], list.FeedItemsSource.Items.Select(i => i.Result.RecordName));
        // The filter must still be in the search that ran last, not only in the list's items.
        Assert.Single(list.SearchViewModel.LastSearch.RecordTypeFilters!);
        Assert.True(filter.HasFilters);
    }

    /// <summary>The map's + (the map view's button), then the record type in the selector; returns the tap's run.</summary>
    private async Task<Task> MapPlus(WorkspaceHostViewModel host, string recordType)
    {
        // This is the map view's + button, not the host's, so it starts capture on the map.
        await app.OnMainThread(() => host.MapViewModel!.Map.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // SelectableForms loads after the selector appears, so the record type is polled for.
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == recordType) == true, recordType + " in the selector");
        // The pick's task is returned, not awaited, because it may wait on a receiver prompt that
        // the caller must close.
        return app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == recordType).SelectCommand).ExecuteAsync(null));
    }

    /// <summary>
    /// Map + > a record type: its capture starts on the map (the first time the map asks to connect a receiver,
    /// which is closed); Finish at <paramref name="point"/>, the map's centre, opens the form.
    /// </summary>
    private async Task CaptureFromMapPlus(WorkspaceHostViewModel host, string recordType, Point2D point)
    {
        var map = host.MapViewModel!.Map;
        var selecting = await MapPlus(host, recordType);
        // Every 100 ms, while the pick is still running, the top screen is checked and any
        // receiver configuration prompt is closed with Back, so the pick can finish.
        while (!selecting.IsCompleted)
        {
            if (await app.OnMainThread(() => Task.FromResult(Top() is GnssConfigurationViewModel)))
            {
                await app.Back();
            }
            await Task.Delay(100);
        }
        // Awaiting the finished task rethrows any failure the pick ended with.
        await selecting;
        await app.WaitUntil(() => map.ActiveMapFeature?.MappingButtons != null, "the capture buttons");
        await app.OnMainThread(() =>
        {
            // The centre is set before Finish, so the captured point lands at the given
            // coordinates.
            map.CenterPoint = point;
            return ((IAsyncRelayCommand)map.ActiveMapFeature!.MappingButtons!.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null);
        });
    }

    private async Task<EditRecordViewModel> FormShown()
    {
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        // The form loads its fields asynchronously; Name's editor must exist before SaveAs sets
        // it.
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        return edit;
    }

    /// <summary>The Name entry's binding, Save, then back to the workspace.</summary>
    private async Task SaveAs(EditRecordViewModel edit, string name)
    {
        await app.OnMainThread(() =>
        {
            ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
            return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
        });
        // After Save, Back leaves the record screen for the workspace.
        await app.Back();
        await app.WaitForScreen<WorkspaceHostViewModel>();
    }

    /// <summary>
    /// Depth first, with each child listed before its own descendants, over the logical children.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
        ((IElementController)element).LogicalChildren.SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// The binding context of the page on top of the navigator's stack, or null when the stack is
    /// empty.
    /// </summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;
}

/// <summary>The account a sign-in keeps, without a licence (the licensing stand-in refuses every one).</summary>
public sealed partial class HostedAppFixture
{
    /// <summary>Signed in without a licence until the result is disposed, which signs out.</summary>
    public async Task<IAsyncDisposable> SignedInWithoutLicence()
    {
        // Sign-in needs home and the deployed samples, which SignInWithoutLicence waits for.
        await SignInWithoutLicence();
        return new SignedIn(this);
    }

    private sealed class SignedIn(HostedAppFixture app) : IAsyncDisposable
    {
        /// <summary>
        /// Wraps SignOut's task in a ValueTask, so disposing signs the account out.
        /// </summary>
        public ValueTask DisposeAsync() => new(app.SignOut());
    }

    /// <summary>From home, once the first start has deployed its sample projects.</summary>
    public async Task SignInWithoutLicence(string id = "i24-lite")
    {
        await BackToHome();
        // Waiting for the samples keeps sign-in from running while the first start is still
        // deploying.
        await WaitUntil(() => HomeViewModel.CurrentFolder?.Folders.Any(f => f.Text == StringResources.Home_SampleProjects) == true, "the sample projects deployed");
        // Adds the account directly to the repository, with the id used again by SignOut.
        await Hosted.Services.Ioc.Get<IAccountRepository>().AddUserAccountAsync(new UserAccount(id, "Lite user", ["lite@example.com"]));
        // Refreshing makes the added account the active one, so access is evaluated again.
        await Hosted.Services.Ioc.Get<IAccountManager>().RefreshActiveUserAccount();
        var access = Hosted.Services.Ioc.Get<IUserAccessService>();
        // Access reaches Lite only after the licence check has run.
        await WaitUntil(() => access.UserAccessLevel == UserAccessLevel.Lite, "Lite access");
    }

    /// <summary>Back home, then the account removed as signing out removes it.</summary>
    public async Task SignOut(string id = "i24-lite")
    {
        await BackToHome();
        // Removing the account by its id, then refreshing, returns access to Free.
        await Hosted.Services.Ioc.Get<IAccountRepository>().RemoveUserAccountAsync(id);
        await Hosted.Services.Ioc.Get<IAccountManager>().RefreshActiveUserAccount();
        var access = Hosted.Services.Ioc.Get<IUserAccessService>();
        await WaitUntil(() => access.UserAccessLevel == UserAccessLevel.Free, "Free access");
    }
}
