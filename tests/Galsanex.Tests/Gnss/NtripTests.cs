/*
 * Exercises NtripController, NtripStream and NtripSourceTable against NtripCasterStandIn on a
 * local port, with an enabled NmeaGnssDevice behind the controller. The controller is given both
 * the device and the receiver: GGA built from the device's data shows up in the caster's
 * GgaSentences, and correction bytes from the caster reach the receiver's SendCommand, which the
 * tests watch through receiver.Received. Automatic reconnects after a drop, explicit reconnects,
 * disposal, wrong credentials, a mount point that requires NMEA and a decimal-comma culture are
 * each covered. Waits go through WaitUntil, which polls a condition until a 15 second deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Ntrip;
using GARRINIX.Windows.Services;
using Xunit;

namespace Galsanex.Tests.Gnss;

public class NtripTests
{
    [Fact]
    public async Task Reads_the_source_table_connects_with_credentials_sends_GGA_forwards_RTCM_and_reconnects()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        var receiver = new NmeaReceiverStandIn();
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        await device.Enable();
        var sockets = new NtripSocketProvider();

        // skipCache makes Fetch read this caster's table rather than any table kept from an
        // earlier fetch.
        var table = await NtripSourceTable.Fetch(sockets.GetHostAddress("127.0.0.1"), caster.Port, sockets, new TestLogger(), skipCache: true);
        var mount = Assert.Single(table.Streams);
        Assert.Equal("LOCAL01", mount.MountPoint);
        Assert.True(mount.NmeaRequired);

        var log = new TestLogger();
        var controller = new NtripController(device, receiver, sockets, log);
        await controller.Connect(caster.Address, caster.Port, "LOCAL01", NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "secret"), sendGga: true, hostName: "127.0.0.1");
        await caster.WaitForStreamConnections(1);
        Assert.True(controller.Connected);
        Assert.Equal("127.0.0.1", controller.ConnectedStream?.HostName);
        Assert.StartsWith("$GPGGA,", caster.GgaSentences.First());

        await caster.Send(new byte[] { 0xD3, 0x00, 0x01 });
        // Only SendCommand fills receiver.Received, so the three bytes appearing there unchanged
        // show the controller forwarded them to the receiver.
        await WaitUntil(() => receiver.Received.Any(b => b.SequenceEqual(new byte[] { 0xD3, 0x00, 0x01 })));

        // The caster drops the connection: the controller connects again and corrections flow on.
        caster.DropClients();
        // A second counted connection shows the controller reconnected by itself after the drop.
        await caster.WaitForStreamConnections(2);
        // The caster counts the connection once it has written "ICY 200 OK", and the app takes its first
        // read as that reply: send only once the app has it, or the bytes can come in the same read.
        await WaitUntil(() => log.Entries.Any(e => e.Contains("NTRIP connection restored")));
        await caster.Send(new byte[] { 0xD3, 0x00, 0x02 });
        await WaitUntil(() => receiver.Received.Any(b => b.SequenceEqual(new byte[] { 0xD3, 0x00, 0x02 })));
        // Two sends of three bytes each total 6, and 6 / 3 is 2 in integer division; 7 or 8 bytes
        // would also pass, 9 would not.
        Assert.Equal(2, controller.TotalBytesReceived / 3);

        controller.Disconnect();
        // The check follows Disconnect with no wait, so ConnectedStream must already be cleared
        // when Disconnect returns.
        Assert.Null(controller.ConnectedStream);
        await device.Disable();
    }

    [Fact]
    public async Task After_the_caster_drops_the_connection_the_GGA_sent_to_it_follows_the_receivers_position()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        var receiver = new NmeaReceiverStandIn();
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        await device.Enable();
        var log = new TestLogger();
        var controller = new NtripController(device, receiver, new NtripSocketProvider(), log);
        await controller.Connect(caster.Address, caster.Port, "LOCAL01", NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "secret"), sendGga: true, hostName: "127.0.0.1");
        await caster.WaitForStreamConnections(1);

        caster.DropClients();
        await caster.WaitForStreamConnections(2);
        await WaitUntil(() => log.Entries.Any(e => e.Contains("NTRIP connection restored")));
        // The user moves on: GGA goes to the caster every 10 s, and it must carry the new latitude.
        receiver.Latitude = 45.75;
        // At 45.75 degrees the minutes are 0.75 × 60 = 45, so the latitude field reads
        // 4545.0000000 where it read 4530.0000000 before; the 15 second deadline leaves room for
        // one 10 second GGA period.
        await WaitUntil(() => caster.GgaSentences.Any(g => g.Contains(",4545.")));

        controller.Disconnect();
        await device.Disable();
    }

    [Fact]
    public async Task Disposing_a_streaming_connection_returns_once_its_reading_has_ended()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        // The stream is used alone, without a controller or device, so only its own connection and
        // events are involved.
        var stream = new NtripStream(caster.Address, caster.Port, "LOCAL01", new NtripSocketProvider(), NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "secret"), new TestLogger());
        var ended = new ConcurrentQueue<bool>();
        stream.Disconnected += (_, e) => ended.Enqueue(e.Unexpected);
        await stream.ConnectAsync();
        await caster.WaitForStreamConnections(1);

        // The check follows Dispose with no wait, so Disconnected must already have been raised,
        // exactly once and with Unexpected false, when Dispose returns.
        stream.Dispose();

        Assert.Equal(new[] { false }, ended);
    }

    [Fact]
    public async Task A_reconnect_while_streaming_leaves_the_new_connection_streaming()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        var stream = new NtripStream(caster.Address, caster.Port, "LOCAL01", new NtripSocketProvider(), NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "secret"), new TestLogger());
        var ended = new ConcurrentQueue<bool>();
        var received = new ConcurrentQueue<byte[]>();
        stream.Disconnected += (_, e) => ended.Enqueue(e.Unexpected);
        stream.RtcmDataAvailable += (_, e) => received.Enqueue(e.Data);
        await stream.ConnectAsync();
        await caster.WaitForStreamConnections(1);

        // TryReconnect must report success, and the caster's count must then reach 2 for the new
        // connection.
        Assert.True(await stream.TryReconnect());
        await caster.WaitForStreamConnections(2);
        await caster.Send(new byte[] { 0xD3, 0x00, 0x01 });
        // Bytes arriving through RtcmDataAvailable after the reconnect show the new connection is
        // reading.
        await WaitUntil(() => !received.IsEmpty);

        // Only the old connection ended, and as asked.
        Assert.Equal(new[] { false }, ended);
        Assert.True(stream.IsConnected);
        stream.Dispose();
    }

    [Fact]
    public async Task Wrong_credentials_are_refused_and_leave_the_controller_disconnected()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        var receiver = new NmeaReceiverStandIn();
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        await device.Enable();
        var controller = new NtripController(device, receiver, new NtripSocketProvider(), new TestLogger());

        // ThrowsAnyAsync accepts any exception type, so only the message text ties the failure to
        // the refused credentials.
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            controller.Connect(caster.Address, caster.Port, "LOCAL01", NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "wrong"), sendGga: false));

        Assert.Contains("NtripUnauthorized", error.Message);
        Assert.False(controller.Connected);
        // The caster counts only the connections it accepted, so 0 shows the refused request never
        // became a stream.
        Assert.Equal(0, caster.StreamConnections);
        await device.Disable();
    }

    [Fact]
    public async Task A_mount_point_that_requires_NMEA_gets_GGA_again_when_the_user_left_GGA_off()
    {
        await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
        var receiver = new NmeaReceiverStandIn();
        await using var device = new NmeaGnssDevice(receiver, new TestLogger());
        await device.Enable();
        var controller = new NtripController(device, receiver, new NtripSocketProvider(), new TestLogger());

        // The source table marks LOCAL01 as needing NMEA: GGA goes with the request and then again from the loop.
        await controller.Connect(caster.Address, caster.Port, "LOCAL01", NTripAuthenticationType.Basic, new NetworkCredential("surveyor", "secret"), sendGga: false, hostName: "127.0.0.1");
        await caster.WaitForStreamConnections(1);
        // One GGA could be the request's alone; two need a GGA from the sending loop as well.
        await WaitUntil(() => caster.GgaSentences.Count >= 2);

        controller.Disconnect();
        await device.Disable();
    }

    [Fact]
    public async Task The_source_table_is_read_alike_where_the_culture_has_a_decimal_comma()
    {
        var culture = CultureInfo.CurrentCulture;
        // fr-FR formats and parses decimals with a comma, so a culture-dependent parse of the
        // table's coordinates would differ here.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            await using var caster = new NtripCasterStandIn("LOCAL01", "surveyor", "secret");
            var sockets = new NtripSocketProvider();

            var table = await NtripSourceTable.Fetch(sockets.GetHostAddress("127.0.0.1"), caster.Port, sockets, new TestLogger(), skipCache: true);

            var mount = Assert.Single(table.Streams);
            Assert.Equal("45.50", mount.Latitude);
            Assert.Equal("-122.25", mount.Longitude);
            Assert.True(mount.NmeaRequired);
        }
        finally
        {
            // Restored in finally so a failing assertion does not leave later tests on fr-FR.
            CultureInfo.CurrentCulture = culture;
        }
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            // The condition is tested before the deadline, so a condition met on the last poll
            // still passes; otherwise the assert fails with Timed out.
            Assert.True(DateTime.UtcNow < deadline, "Timed out");
            await Task.Delay(20);
        }
    }
}
