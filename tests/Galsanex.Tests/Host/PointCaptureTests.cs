/*
 * Drives the hosted app's point capture through its view models. One test feeds alternating
 * receiver positions into the geolocation manager and checks that the Average button's mean
 * becomes the captured point. The other types coordinates on the manual coordinate screen and adds
 * a point at the resulting map center. Each test creates and opens its own project first, and the
 * first disables its provider in a finally block so later tests in the shared collection start
 * without a listening receiver.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using Galsanex.Tests.Gnss;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using Xunit;

namespace Galsanex.Tests.Host;

/// <summary>Point capture on the map: averaging, typed coordinates.</summary>
[Collection(HostedAppCollection.Name)]
public sealed class PointCaptureTests(HostedAppFixture app)
{
    [Fact]
    public async Task Averaging_stops_from_its_button_with_the_mean_position()
    {
        await app.CreateProject("25 averaged");
        var host = await app.OpenWorkspace("25 averaged");
        // Fixes alternate between two positions 0.0002 degree apart.
        var receiver = new NmeaReceiverStandIn { EpochPosition = e => e % 2 == 0 ? (45.0, -122.0, 4) : (45.0002, -122.0002, 4) };
        // Resolved outside the try so that the finally block can reach the same manager.
        var manager = app.Hosted.Services.Ioc.Get<IGeolocationManager>();
        try
        {
            // On the GNSS screen the user connects the receiver.
            var feature = await app.StartMapping(host, "Point", async () =>
            {
                await manager.EnableProvider(new DataProviderGeoLocator(new SerialPortInfo { PortName = "stand-in" }, new TestLogger(), _ => Task.FromResult<IGnssDataProvider>(receiver)));
                Assert.True(await manager.StartListeningAsync(TimeSpan.Zero, 0));
            });
            // Single throws unless the feature offers exactly one AverageCaptureButton, so a
            // missing or doubled button fails here rather than later.
            var average = feature.MappingButtons!.OfType<AverageCaptureButton>().Single();

            // Average, then (a tap on the same button, now Stop) once ten fixes are in.
            await app.OnMainThread(() => { average.SelectCommand.Execute(null); return Task.CompletedTask; });
            // An even count gives exactly 45.0001, -122.0001. An odd count such as 11 (six at
            // 45.0, five at 45.0002) gives 45.0000909, which is still 45.0001 at the four places
            // asserted below.
            await app.WaitUntil(() => average.Positions.Count >= 10, "ten averaged fixes");
            // The same command both starts and stops averaging, so it must still be executable
            // while positions are being collected.
            Assert.True(average.SelectCommand.CanExecute(null));
            await app.OnMainThread(() => { average.SelectCommand.Execute(null); return Task.CompletedTask; });

            await app.WaitUntil(() => feature.LastCapturedPoint != null, "the averaged point captured");
            Assert.False(average.IsSelected);
            // Y carries the latitude and X the longitude; precision 4 rounds both sides before
            // comparing, which absorbs the odd-count offset.
            Assert.Equal(45.0001, feature.LastCapturedPoint!.Y, 4);
            Assert.Equal(-122.0001, feature.LastCapturedPoint.X, 4);
        }
        finally
        {
            // Listening stops before the provider is cleared; the null! only silences the
            // nullability warning for that call.
            await manager.StopListeningAsync();
            await manager.EnableProvider(null!);
        }
    }

    [Fact]
    public async Task A_typed_latitude_longitude_adds_a_point_and_a_wrong_entry_keeps_OK_disabled()
    {
        await app.CreateProject("25 typed");
        var host = await app.OpenWorkspace("25 typed");
        var feature = await app.StartMapping(host, "Line");
        var map = host.MapViewModel!.Map;

        // The map's manual coordinate button; the entries' bindings set the typed text.
        await app.OnMainThread(() => map.ManualCoordinateCommand.ExecuteAsync(null));
        var entry = await app.WaitForScreen<ManualCoordinateViewModel>();
        // Both entries are invalid: 95 lies outside the ±90 latitude range and abc is not a
        // number, so the assertion holds whichever check rejects.
        await app.OnMainThread(() => { entry.Ordinate1StringValue = "95"; entry.Ordinate2StringValue = "abc"; return Task.CompletedTask; });
        Assert.False(entry.SelectOkCommand.CanExecute(null));
        await app.OnMainThread(() => { entry.Ordinate1StringValue = "-33.8568"; entry.Ordinate2StringValue = "151.2153"; return Task.CompletedTask; });
        await app.WaitUntil(() => entry.SelectOkCommand.CanExecute(null), "OK enabled");
        await app.OnMainThread(() => entry.SelectOkCommand.ExecuteAsync(null));
        // The workspace host on top again shows that OK closed the entry screen.
        await app.WaitForScreen<Galsanex.ViewModel.Workspaces.WorkspaceHostViewModel>();

        // Add point at the entered center.
        await app.OnMainThread(() => ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)feature.MappingButtons!.OfType<AddPointButton>().Single().SelectCommand).ExecuteAsync(null));
        await app.WaitUntil(() => feature.LastCapturedPoint != null, "the typed point added");
        Assert.Equal(-33.8568, feature.LastCapturedPoint!.Y, 6);
        Assert.Equal(151.2153, feature.LastCapturedPoint.X, 6);
    }
}
