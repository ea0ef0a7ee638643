using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Data.Import;
using Galsanex.Host;
using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Workspaces;
using Galsanex.Views;
using Xunit;

namespace Galsanex.Tests.Host;

public sealed partial class HostedAppFixture
{
    /// <summary>The workspace's + button, then the record type selector's Import button; the import flow it opens.</summary>
    public async Task<ImportFlowViewModel> OpenImportFlow(WorkspaceHostViewModel workspace)
    {
        await OnMainThread(() => workspace.AddNewDataCommand.ExecuteAsync(null));
        var selector = await WaitForScreen<RecordTypeSelectorViewModel>();
        // It returns once the import screen it opens is shown.
        _ = OnMainThread(() => selector.ImportCommand.ExecuteAsync(null));
        return await WaitForScreen<ImportFlowViewModel>();
    }

    /// <summary>The import flow (<see cref="OpenImportFlow"/>): Create, <paramref name="file"/> picked, the quick import.</summary>
    public async Task QuickImport(WorkspaceHostViewModel workspace, string file)
    {
        var flow = await OpenImportFlow(workspace);
        var picker = (HostPlatformServices.HostFilePicker)Hosted.Services.FilePicker;
        picker.PickPath = file;
        try
        {
            await OnMainThread(() => flow.SelectModeCommand.ExecuteAsync(ImportMode.Create));
            await OnMainThread(() => ((IAsyncRelayCommand)flow.QuickImportCommand).ExecuteAsync(null));
        }
        finally
        {
            picker.PickPath = null;
        }
    }

    /// <summary>The app log written since <paramref name="from"/> (its length then).</summary>
    public string LogSince(long from)
    {
        using var log = new FileStream(LogPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Position = from;
        return new StreamReader(log).ReadToEnd();
    }

    public long LogLength => new FileInfo(LogPath!).Length;

    /// <summary>On the GNSS screen, its settings, then Coordinate systems: the settings screen and its coordinate system page.</summary>
    public async Task<(LocationSourceSettingsViewModel Location, SpatialReferenceConfigurationViewModel Spatial)> OpenCoordinateSystems()
    {
        var gnss = await WaitForScreen<GnssConfigurationViewModel>();
        await OnMainThread(() => gnss.NavigateToAdditionalSettingsCommand.ExecuteAsync(null));
        var location = await WaitForScreen<LocationSourceSettingsViewModel>();
        await WaitUntil(() => location.CurrentConfigurationsPage?.Configurations.OfType<SpatialReferencePageItem>().Any() == true, "the coordinate systems entry");
        await OnMainThread(() => location.CurrentConfigurationsPage.Configurations.OfType<SpatialReferencePageItem>().Single().ShowCommand.ExecuteAsync(null));
        await WaitUntil(() => location.CurrentConfigurationsPage.Configurations.SingleOrDefault() is SpatialReferenceConfigurationViewModel, "the coordinate system page");
        return (location, (SpatialReferenceConfigurationViewModel)location.CurrentConfigurationsPage.Configurations.Single());
    }
}

/// <summary>
/// The mobile app reports Android, so the branches that test for the mobile app run on it; the
/// coordinate display system it stores is the one the measurements read.
/// </summary>
[Collection(HostedAppCollection.Name)]
public sealed class MobilePlatformTests(HostedAppFixture app)
{
    [Fact]
    public async Task The_mobile_workspace_of_a_record_shows_the_mobile_toolbar_without_the_project_editor()
    {
        // A job's workspace: its tab's toolbar on the workspace page.
        var start = await app.OpenProjectWithJobs("29 toolbar", "Job 1");
        await app.OnMainThread(() => start.SelectItemCommand!.ExecuteAsync(start.Items.Single(i => i.RecordName == "Job 1")));
        var workspace = await app.WaitForScreen<WorkspaceHostViewModel>();
        var page = await app.OnMainThread(() => Task.FromResult(app.Hosted.Services.Ioc.Get<GalsanexNavigator>().GetNavigationStack().Last()));
        await app.WaitUntil(() => workspace.CurrentWorkspace != null && page.ToolbarItems.Count > 0, "the tab's toolbar");

        var items = await app.OnMainThread(() => Task.FromResult(page.ToolbarItems.OfType<WorkspaceToolbarItem>().Select(i => i.Item).ToList()));
        Assert.Equal([WorkspaceToolbarItems.Export, WorkspaceToolbarItems.Filter, WorkspaceToolbarItems.Sort], items.Where(i => i != WorkspaceToolbarItems.Sync));
        await app.BackToHome();
    }

    [Fact]
    public async Task Importing_more_than_a_thousand_records_on_the_mobile_app_first_recommends_a_reference_layer()
    {
        var file = DataImportTests.Write("29-names.csv", "name\n" + string.Join("\n", Enumerable.Range(1, 1001).Select(i => $"Tree {i}")) + "\n");
        await app.CreateProject("29 import");
        var workspace = await app.OpenWorkspace("29 import");
        var shown = app.Hosted.Services.Shown.Count;

        // The import flow: create, the file, the quick import; Import on its quick select screen.
        await app.QuickImport(workspace, file);
        var import = await app.WaitForScreen<ImportViewModel>();
        await app.WaitUntil(() => import.Display == ImportDisplay.QuickSelect, "the quick select screen");
        // The recommendation's choice: import them as editable records all the same.
        app.Hosted.Services.AnswerPrompt = () => StringResources.ProjectImport_ImportAsEditableRecords;
        try
        {
            _ = app.OnMainThread(() => ((IAsyncRelayCommand)import.QuickImportCommand).ExecuteAsync(null));
            await app.WaitUntil(() => import.Message?.HasBeenHidden != false || import.Display == ImportDisplay.Issues, "the import done", System.TimeSpan.FromSeconds(90));
        }
        finally
        {
            app.Hosted.Services.AnswerPrompt = () => null;
        }

        Assert.Contains(app.Hosted.Services.Shown.Skip(shown), s => s.Contains(StringResources.ProjectImport_PerformanceRecommendation));
        var storage = app.Hosted.Services.Ioc.Get<IProjectManager>().ActiveStorage!;
        var type = (await storage.GetRootRecordTypes()).Single(t => t.Name.StartsWith("29-names"));
        Assert.Equal(1001, (await new RecordQuery { RecordTypeFilters = [type.Id], Limit = 2000 }.ExecuteAsync(storage)).Count);
        await app.BackToHome();
    }

    [Fact]
    public async Task A_wgs84_project_opens_without_a_coordinate_system_error_and_the_position_shown_follows_utm_and_back_to_latitude_longitude()
    {
        var settings = app.Hosted.Services.AppSettings;
        var stored = settings.CoordinateSystemSettings;
        var opened = app.LogLength;
        await app.CreateProject("29 wgs84");
        await app.OpenWorkspace("29 wgs84");
        await Task.Delay(1000);
        Assert.DoesNotContain("Unexpected coordinate system type", app.LogSince(opened));

        var gnss = await app.ConnectReceiver();
        try
        {
            var latitudeLongitude = Position(gnss);

            // The display system WGS84 UTM: the position is shown in its UTM zone.
            await SaveDisplaySystem(CoordinateSystemPickListItem.Wgs84Utm);
            await app.WaitUntil(() => Position(gnss) != latitudeLongitude, "the position in UTM");
            Assert.DoesNotContain("45.5", Position(gnss));

            // Back to the project's latitude/longitude (Auto).
            await SaveDisplaySystem(CoordinateSystemPickListItem.Auto);
            await app.WaitUntil(() => Position(gnss) == latitudeLongitude, "the position in latitude/longitude");
        }
        finally
        {
            settings.CoordinateSystemSettings = stored;
            await settings.Save();
            await app.DisconnectReceiver();
        }
    }

    /// <summary>The GNSS screen's "Position" status line.</summary>
    private static string Position(GnssConfigurationViewModel gnss) => gnss.Status.StatusItems.Single(i => i.Label == "Position").Value;

    /// <summary>The GNSS screen's settings, Coordinate systems: the item picked, Save, close.</summary>
    private async Task SaveDisplaySystem(CoordinateSystemPickListItem item)
    {
        var (location, spatial) = await app.OpenCoordinateSystems();
        await app.OnMainThread(() =>
        {
            spatial.CoordinateSystemParameter.SelectedItem = spatial.CoordinateSystemParameter.AvailableItems.OfType<CoordinateSystemPickListItem>().Single(i => i.Equals(item));
            return location.SaveCommand.ExecuteAsync(null);
        });
        await app.OnMainThread(() => location.CloseCommand.ExecuteAsync(null));
        await app.WaitForScreen<GnssConfigurationViewModel>();
    }
}
