using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.Tests.Host;

/// <summary>The steps the map capture jobs share.</summary>
internal static class MapCaptureJobs
{
    /// <summary>
    /// Home: a tap on a project without levels opens its workspace; its map tab asks to connect a
    /// receiver when none is listening and none gave a position, which is dismissed with back.
    /// </summary>
    public static async Task<WorkspaceHostViewModel> OpenWorkspace(this HostedAppFixture app, string name)
    {
        var item = ((HomeScreenViewModel)app.Home.BindingContext).Databases!.Single(d => d.Text == name);
        var gnss = app.Hosted.Services.Ioc.Get<IGeolocationManager>();
        var asks = !gnss.IsListening && gnss.LastReceivedPosition == null;
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)item.SelectCommand).ExecuteAsync(null));
        if (asks)
        {
            await app.WaitForScreen<GnssConfigurationViewModel>();
            await app.Back();
        }
        return await app.WaitForScreen<WorkspaceHostViewModel>();
    }

    /// <summary>
    /// On the map: the record type chosen to map (the map's start of mapping, as a record type
    /// selection on the map runs it); the map asks to connect a receiver (the first time for the
    /// project's map), where <paramref name="onGnssScreen"/> runs before back; then the new
    /// feature with its capture buttons.
    /// </summary>
    public static async Task<MapFeatureViewModel> StartMapping(this HostedAppFixture app, WorkspaceHostViewModel host, string recordType, Func<Task>? onGnssScreen = null)
    {
        var map = host.MapViewModel!.Map;
        var type = (await host.Storage.GetRecordTypes()).Single(t => t.Name == recordType);
        var mapping = app.OnMainThread(() => map.TryStartMapping(new RecordTypeSelectionCompletedEventArgs(type, false)));
        await app.WaitForScreen<GnssConfigurationViewModel>();
        if (onGnssScreen != null)
        {
            await onGnssScreen();
        }
        await app.Back();
        await mapping;
        await app.WaitForScreen<WorkspaceHostViewModel>();
        await app.WaitUntil(() => map.ActiveMapFeature?.MappingButtons != null, "the capture buttons");
        return map.ActiveMapFeature!;
    }
}
