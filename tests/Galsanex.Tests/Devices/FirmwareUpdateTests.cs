/*
 * Drives GeodeFirmwareUpdateHost against a Hemisphere-kind GnssReceiverStandIn reached through a
 * HemisphereReceiver. Each test first detects the receiver over a SerialPortGnssDataProvider and
 * then runs an update. The first test checks that the image, its file name and the progress reach
 * the device. The second reads the updater's private buffers by reflection to show that disposal
 * stops it from gathering receiver output.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using GARRINIX;
using GARRINIX.Devices;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class FirmwareUpdateTests
{
    [Fact]
    public async Task Update_sends_the_image_to_the_bootloader_over_YModem()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(logger, null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        // 2500 bytes of i * 7, wrapping at 256, so a dropped or reordered byte shows up as a
        // mismatch.
        var image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
        var progress = 0L;

        using var updater = new GeodeFirmwareUpdateHost(receiver);
        updater.ProgressChanged += (_, e) => progress = e.CurrentWork;
        await updater.Update(new MemoryStream(image), "/firmware/geode.bin");

        // Only the file name of "/firmware/geode.bin" reaches the device, without its folder.
        Assert.Equal("geode.bin", device.FirmwareName);
        Assert.Equal(image, device.Firmware);
        // The last progress report equals the full image length, 2500.
        Assert.Equal(image.Length, progress);
        Assert.Contains("$JCONN,X", device.Commands);
    }

    [Fact]
    public async Task Once_disposed_the_updater_gathers_no_more_of_the_receivers_output()
    {
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        var updater = new GeodeFirmwareUpdateHost(receiver);
        await updater.Update(new MemoryStream(new byte[100]), "geode.bin");
        updater.Dispose();
        // The snapshot is taken after Dispose; any growth afterwards would mean the updater still
        // listens.
        var gathered = Gathered(updater);

        // The receiver talks on: its next output reaches the provider's handlers, but not the updater's.
        var received = new TaskCompletionSource();
        receiver.DataProvider.DataReceived += (_, _) => received.TrySetResult();
        device.EmitNmea = true;
        // If no output arrives within 10 seconds, WaitAsync throws and the test fails.
        await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(gathered, Gathered(updater));
    }

    /// <summary>The text the updater gathered and the bytes its YModem client queued, by length.</summary>
    private static (int Text, int Queued) Gathered(GeodeFirmwareUpdateHost updater)
    {
        // This reads a private instance field by name; a renamed field gives null and the cast or
        // call fails.
        object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
        var text = (StringBuilder)Field(updater, "_receivedData");
        // Holding the builder's lock reads both lengths together, as far as other code locks the
        // same builder.
        lock (text)
        {
            return (text.Length, ((ConcurrentQueue<byte>)Field(Field(updater, "_client"), "_inData")).Count);
        }
    }
}
