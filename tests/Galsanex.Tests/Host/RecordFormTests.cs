/*
 * Drives the hosted app through record forms on new Basic projects and checks the outcome in the
 * project's SQLite file or on the map. OpenNewBasicProject gives a workspace host and its database
 * path. AddFromWorkspace or CaptureOnMap then returns the form's view model once its Name field
 * has loaded, and SaveAs sets that name and runs Save. Tests then call Back to return to the
 * workspace. Every UI action goes through app.OnMainThread, and the resulting state is polled with
 * WaitUntil; RecordDateTests and RecordFormControlsTests reuse these helpers against the same
 * fixture.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Host;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.TraitDataValues.Editors;
using Galsanex.ViewModel.Workspaces;
using GARRINIX.Geometry;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>
/// Record forms on a Basic project, as a user works them: new records from the workspace's add
/// button or from a shape captured on the map, existing records from the list's details.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class RecordFormTests(HostedAppFixture app)
{
    [Fact]
    public async Task A_record_with_two_attachments_is_saved_with_both()
    {
        await using var user = await app.SignedInWithoutLicence();
        var (host, database) = await OpenNewBasicProject("21 attachments");
        var edit = await AddFromWorkspace(host, "Point");
        // Single requires the Point form to have exactly one attachment field; it throws if there
        // are none or several.
        var attachments = (AttachmentArrayEditor)edit.RecordTraits!.Single(t => t.TraitData is AttachmentArrayEditor).TraitData;
        // The host's picker returns whatever PickPath holds instead of showing a dialog, so the
        // test chooses the file directly.
        var picker = (HostPlatformServices.HostFilePicker)app.Hosted.Services.FilePicker;

        foreach (var name in new[] { "21-photo-notes.txt", "21-site-sketch.txt" })
        {
            // Attachments > pick a file; a progress popup shows over the form while it is added.
            picker.PickPath = Path.Combine(Path.GetTempPath(), name);
            // Each file holds its own name, so the two attachments have different content.
            File.WriteAllText(picker.PickPath, name);
            await app.OnMainThread(() => ((IAsyncRelayCommand)attachments.PickFileCommand).ExecuteAsync(null));
            // Waiting for the form to be the top screen again lets the progress popup close before
            // the next pick starts.
            await app.WaitForScreen<EditRecordViewModel>();
        }
        // Cleared because the picker belongs to the shared fixture, and a later pick must not
        // return this file.
        picker.PickPath = null;
        await SaveAs(edit, "Site with files");

        // The form still has its five fields after two picks, so attachments go into the one array
        // field rather than adding fields.
        Assert.Equal(5, edit.RecordTraits!.Count);
        using var db = new SQLite.SQLiteConnection(database);
        Assert.Equal(["Site with files"], db.QueryScalars<string>("SELECT name FROM galsanex_record"));
        // Attachments are rows linked to their record through recordId; both picks must have been
        // stored against the saved record.
        Assert.Equal(2, db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM galsanex_attachment a JOIN galsanex_record r ON r.id = a.recordId WHERE r.name = ?", "Site with files"));
    }

    [Fact]
    public async Task An_existing_record_opens_with_its_values_is_changed_saved_and_deleted_from_its_form()
    {
        await using var user = await app.SignedInWithoutLicence();
        var (host, database) = await OpenNewBasicProject("21 edit");
        // Back leaves the form so that the workspace host is the current screen again.
        await SaveAs(await AddFromWorkspace(host, "Point"), "Old well");
        await app.Back();

        // List tab > the record > Details > Edit.
        var list = host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single();
        await app.OnMainThread(() => host.SetCurrentWorkspace(list));
        await app.WaitUntil(() => list.FeedItemsSource.Items.Any(i => i.Result.RecordName == "Old well"), "Old well in the list");
        await app.OnMainThread(() => list.FeedItemsSource.Items.Single(i => i.Result.RecordName == "Old well").SelectCommand.ExecuteAsync(null));
        // Selecting the item pushes a second WorkspaceHostViewModel; the wait lasts until the top
        // one shows this record's details.
        await app.WaitUntil(() => (Top() as WorkspaceHostViewModel)?.RecordDetails.Record?.Name == "Old well", "the record's workspace");
        var details = ((WorkspaceHostViewModel)await app.OnMainThread(() => Task.FromResult(Top()!))).RecordDetails;
        await app.OnMainThread(() => details.EditCommand.ExecuteAsync(null));
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        // The record loads asynchronously, so the wait ends only when the Name editor shows the
        // stored value.
        await app.WaitUntil(() => edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData?.DisplayValue == "Old well", "the form with the record's name");

        await SaveAs(edit, "New well");
        using (var db = new SQLite.SQLiteConnection(database))
        {
            // Renaming updates the same row: exactly one name remains, and "Old well" is gone.
            Assert.Equal(["New well"], db.QueryScalars<string>("SELECT name FROM galsanex_record"));
        }

        // The delete confirmation is answered with the Delete button's text. The finally block
        // restores a null answer so that prompts in later tests are left unanswered.
        app.Hosted.Services.AnswerPrompt = () => StringResources.Delete;
        try
        {
            await app.OnMainThread(() => edit.DeleteCommand.ExecuteAsync(null));
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }
        // The form only closes once the deletion has finished, so that is the cue to check the
        // database.
        await app.WaitUntil(() => Top() is not EditRecordViewModel, "the form closed");
        using (var db = new SQLite.SQLiteConnection(database))
        {
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM galsanex_record WHERE name = 'New well'"));
        }
    }

    [Fact]
    public async Task Three_points_saved_in_a_row_are_all_on_the_map()
    {
        var (host, _) = await OpenNewBasicProject("21 map");
        var map = host.MapViewModel!.Map;

        for (var i = 0; i < 3; i++)
        {
            // Each point is 0.01 further east: 151.20, 151.21, then 151.22. This keeps the three
            // features apart.
            await SaveAs(await CaptureOnMap(host, "Point", new Point2D(151.20 + i / 100.0, -33.85)), $"Tree {i}");
            await app.Back();
            await app.WaitForScreen<WorkspaceHostViewModel>();
        }

        // Map features are added asynchronously after each save, which is why this wait has a
        // longer timeout.
        await app.WaitUntil(() => map.AllCurrentSearchGeometry.Count() == 3, "three features on the map", System.TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task A_line_an_area_and_a_point_captured_on_the_map_are_saved_with_their_geometry()
    {
        var (host, database) = await OpenNewBasicProject("21 capture");
        // The line and the area both use all three vertices; the point uses only the third.
        Point2D[] shape = [new(151.20, -33.85), new(151.21, -33.85), new(151.21, -33.86)];

        await SaveAs(await CaptureOnMap(host, "Line", shape), "Fence");
        await app.Back();
        await SaveAs(await CaptureOnMap(host, "Area", shape), "Paddock");
        await app.Back();
        await SaveAs(await CaptureOnMap(host, "Point", shape[2]), "Gate");
        await app.Back();

        using var db = new SQLite.SQLiteConnection(database);
        // minX and minY are each geometry's smallest coordinates. For the fence the x values are
        // 151.20, 151.21 and 151.21, so minX is 151.2, and the y values give minY -33.86. The gate
        // at (151.21, -33.86) has its own coordinates. ORDER BY name fixes the expected order.
        Assert.Equal(["Fence 151.2 -33.86", "Gate 151.21 -33.86", "Paddock 151.2 -33.86"], db.QueryScalars<string>(
            "SELECT name || ' ' || round(minX, 2) || ' ' || round(minY, 2) FROM galsanex_record ORDER BY name"));
    }

    /// <summary>A point auto-saved when its style is opened, then left with the device's back: saved, and only its form closes.</summary>
    [Fact]
    public async Task An_auto_saved_point_left_with_the_device_s_back_is_saved_and_only_its_form_closes()
    {
        var (host, database) = await OpenNewBasicProject("86 back");
        var edit = await CaptureOnMap(host, "Point", new Point2D(151.20, -33.85));
        await app.OnMainThread(() =>
        {
            ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = "Styled well";
            return edit.ShowStyleSelectorCommand!.ExecuteAsync(null);
        });
        await app.WaitForScreen<EditStyleViewModel>();
        // Leaving the style screen returns to the same form, which has already stored the record.
        await app.Back();
        await app.WaitForScreen<EditRecordViewModel>();

        // This runs the navigator's device-back handling rather than the form's Cancel or Save.
        await app.OnMainThread(() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().HandleBackButton());

        await app.WaitUntil(() => Top() is not EditRecordViewModel, "the form closed");
        // Only one page was popped: the map's workspace host is on top, not the home screen.
        Assert.IsType<WorkspaceHostViewModel>(await app.OnMainThread(() => Task.FromResult(Top())));
        using var db = new SQLite.SQLiteConnection(database);
        Assert.Equal(["Styled well"], db.QueryScalars<string>("SELECT name FROM galsanex_record"));
    }

    [Fact]
    public async Task A_quick_capture_saves_a_point_at_the_receiver_s_position()
    {
        await using var user = await app.SignedInWithoutLicence();
        var (host, database) = await OpenNewBasicProject("21 quick capture");
        var receiver = new Gnss.NmeaReceiverStandIn { Latitude = -33.8568, Longitude = 151.2153 };
        var manager = app.Hosted.Services.GeoLocationManager;
        await manager.EnableProvider(new GARRINIX.Devices.DataProviderGeoLocator(new GARRINIX.Positioning.SerialPortInfo { PortName = "stand-in" },
            new Gnss.TestLogger(), _ => Task.FromResult<GARRINIX.Devices.IGnssDataProvider>(receiver)));
        try
        {
            Assert.True(await manager.StartListeningAsync(System.TimeSpan.Zero, 0));
            // Without a fix the quick capture would have no receiver position to use.
            await app.WaitUntil(() => manager.LastReceivedPosition != null, "a fix");

            // Add, the quick-capture filter, Point.
            await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
            var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
            // With the quick-capture filter on, picking Point is expected to store a record with
            // no form shown, so the test waits on the database instead of a screen.
            await app.OnMainThread(() => selector.ToggleQuickCaptureFilterCommand.ExecuteAsync(null));
            await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == "Point") == true, "Point in the selector");
            await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == "Point").SelectCommand).ExecuteAsync(null));

            await app.WaitUntil(() =>
            {
                using var db = new SQLite.SQLiteConnection(database);
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM galsanex_record WHERE round(minX, 4) = 151.2153 AND round(minY, 4) = -33.8568") == 1;
            }, "the point saved at the receiver's position");
        }
        finally
        {
            // Listening is stopped and the provider cleared even on failure, so later tests in the
            // shared fixture get no receiver.
            await manager.StopListeningAsync();
            await manager.EnableProvider(null!);
        }
    }

    /// <summary>Home > the new Basic project; the GNSS screen it opens on an empty map is closed.</summary>
    internal async Task<(WorkspaceHostViewModel Host, string Database)> OpenNewBasicProject(string name, Galsanex.Storage.Template.ProjectTemplate? template = null)
    {
        await app.CreateProject(name, template);
        // Single assumes each test's project name appears only once in the home list.
        var item = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == name);
        await app.OnMainThread(() => ((IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        // Opening a project on an empty map first shows the GNSS configuration screen, which Back
        // dismisses.
        await app.WaitForScreen<GnssConfigurationViewModel>();
        await app.Back();
        // DbFilePath is the SQLite file the tests open directly to check what was saved.
        return (await app.WaitForScreen<WorkspaceHostViewModel>(), item.DbFilePath);
    }

    /// <summary>The List tab (on the map a geospatial type starts its capture), the workspace's add button, then the record type in the selector.</summary>
    internal async Task<EditRecordViewModel> AddFromWorkspace(WorkspaceHostViewModel host, string recordType)
    {
        // The List tab is chosen first because on the map a geospatial type would start a capture
        // instead of opening a form.
        await app.OnMainThread(() => host.SetCurrentWorkspace(host.SelectableWorkspaces.OfType<WorkspaceListViewModel>().Single()));
        await app.OnMainThread(() => host.AddNewDataCommand.ExecuteAsync(null));
        var selector = await app.WaitForScreen<RecordTypeSelectorViewModel>();
        // The selector fills its forms asynchronously, so picking waits until the type is offered.
        await app.WaitUntil(() => selector.SelectableForms?.Any(f => f.Key.Name == recordType) == true, recordType + " in the selector");
        await app.OnMainThread(() => ((IAsyncRelayCommand)selector.SelectableForms!.First(f => f.Key.Name == recordType).SelectCommand).ExecuteAsync(null));
        return await FormShown();
    }

    /// <summary>
    /// The record type picked on the map starts its capture (without a receiver the map captures at its
    /// centre; the first time it asks to connect one, which is closed); each point is the map's centre
    /// when Add (or, for a point, Finish) is tapped; Finish opens the record's form.
    /// </summary>
    internal async Task<EditRecordViewModel> CaptureOnMap(WorkspaceHostViewModel host, string recordType, params Point2D[] points)
    {
        var map = host.MapViewModel!.Map;
        var type = (await map.Storage.GetRootRecordTypes()).Single(t => t.Name == recordType);
        // The task is not awaited at once, because TryStartMapping may wait on the
        // connect-a-receiver screen. The loop checks every 100 ms and closes that screen whenever
        // it is on top.
        var starting = app.OnMainThread(() => map.TryStartMapping(new RecordTypeSelectionCompletedEventArgs(type, false)));
        while (!starting.IsCompleted)
        {
            if (await app.OnMainThread(() => Task.FromResult(Top() is GnssConfigurationViewModel)))
            {
                await app.Back();
            }
            await Task.Delay(100);
        }
        // Awaiting the finished task rethrows any exception from starting the capture.
        await starting;
        var buttons = map.ActiveMapFeature!.MappingButtons!;
        foreach (var point in points)
        {
            await app.OnMainThread(() =>
            {
                map.CenterPoint = point;
                // Line and area captures show an Add button for each vertex; a point capture has
                // none, so its Finish button both places the point and opens the form.
                return ((IAsyncRelayCommand)((MapFeatureButton?)buttons.OfType<AddPointButton>().FirstOrDefault() ?? buttons.OfType<CompleteCaptureButton>().Single()).SelectCommand).ExecuteAsync(null);
            });
        }
        // Only multi-point shapes need a separate Finish after their vertices are added.
        if (points.Length > 1)
        {
            await app.OnMainThread(() => ((IAsyncRelayCommand)buttons.OfType<CompleteCaptureButton>().Single().SelectCommand).ExecuteAsync(null));
        }
        return await FormShown();
    }

    /// <summary>The view model of the topmost page (read on the main thread).</summary>
    private object? Top() => app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().LastOrDefault()?.BindingContext;

    private async Task<EditRecordViewModel> FormShown()
    {
        var edit = await app.WaitForScreen<EditRecordViewModel>();
        // Loaded alone is not enough; the Name editor must exist before SaveAs casts and sets it.
        await app.WaitUntil(() => edit.Loaded && edit.RecordTraits?.FirstOrDefault(e => e.Text == "Name")?.TraitData != null, "the Name field");
        return edit;
    }

    /// <summary>The Name entry's binding, then Save.</summary>
    internal Task SaveAs(EditRecordViewModel edit, string name) => app.OnMainThread(() =>
    {
        ((StringTraitDataEditor)edit.RecordTraits!.First(e => e.Text == "Name").TraitData).Value = name;
        // The returned task completes when Save has finished, so callers can check the database
        // right after awaiting it.
        return ((IAsyncRelayCommand)edit.SaveCommand).ExecuteAsync(null);
    });
}
