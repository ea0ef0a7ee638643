using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Ublox;
using GARRINIX.Ntrip;
using GARRINIX.Positioning;
using Xunit;

namespace Galsanex.Tests.Devices;

public class UbloxConfigurationTests
{
    [Fact]
    public async Task Configurations_read_and_write_the_receiver_settings_as_UBX_messages()
    {
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Ublox);
        await using var receiver = new UbloxReceiver(logger, null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));

        // CFG-RATE
        var rate = (UpdateRateConfiguration)receiver.GetConfiguration(UbloxConfigurationKeys.UpdateRate);
        await rate.Refresh(receiver);
        Assert.Equal(ReceiverUpdateRates.One, rate.Parameter.SelectedItem.Item);
        ((UpdateRateConfiguration.ReceiverUpdateRateParameter)rate.Parameter).Select(ReceiverUpdateRates.Five);
        await rate.Save(receiver);
        // The first U2 of CFG-RATE (06 08) is the measurement period in milliseconds, so five per
        // second gives 1000 / 5 = 200.
        Assert.Equal(200, BitConverter.ToUInt16(device.Ubx[(0x06, 0x08)], 0));

        // CFG-NAV5: only the masked field changes
        var mask = (ElevationMaskAngleConfiguration)receiver.GetConfiguration(UbloxConfigurationKeys.MaskAngle);
        await mask.Refresh(receiver);
        Assert.Equal(5, mask.MaskAngleParameter.Value);
        mask.MaskAngleParameter.Value = 15;
        await mask.Save(receiver);
        // Byte 12 of CFG-NAV5 (06 24) is the minimum elevation; byte 2, the dynamic model, keeps
        // Portable, so the payload read by Refresh went back with just one field changed.
        Assert.Equal(15, device.Ubx[(0x06, 0x24)][12]);
        Assert.Equal((byte)UbloxPlatform.Portable, device.Ubx[(0x06, 0x24)][2]);

        // CFG-SBAS
        var sbas = receiver.GetConfiguration(UbloxConfigurationKeys.Sbas);
        var sbasChoice = (PickListConfigurationParameter)sbas.Parameters[0];
        sbasChoice.SelectedItem = sbasChoice.AvailableItems.First(i => (SBAS)i.Item == SBAS.EGNOS);
        await sbas.Save(receiver);
        // The U4 at offset 4 of CFG-SBAS (06 16) carries the EGNOS choice as the value 81.
        Assert.Equal(81u, BitConverter.ToUInt32(device.Ubx[(0x06, 0x16)], 4));

        // reset: CFG-GNSS, CFG-NAV5, CFG-MSG, CFG-PRT, then CFG-CFG save
        await ResetReceiverConfiguration.ConfigureDefaults(receiver);
        // After the reset the dynamic model is Pedestrian and GST output runs at rate 1.
        Assert.Equal((byte)UbloxPlatform.Pedestrian, device.Ubx[(0x06, 0x24)][2]);
        Assert.Equal(1, device.MessageRates[(byte)UbloxNmeaMessages.Gst]);
        // Byte 1 of the CFG-GNSS header is the hardware tracking channel count, 32 here.
        Assert.Equal(32, device.Ubx[(0x06, 0x3E)][1]);
        // At least one CFG-CFG save was counted.
        Assert.True(device.UbxSaves > 0);
    }

    [Fact]
    public async Task The_reset_sends_each_satellite_system_block_with_its_flags_in_place()
    {
        var device = new GnssReceiverStandIn(StandInKind.Ublox);
        await using var receiver = new UbloxReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));

        await ResetReceiverConfiguration.ConfigureDefaults(receiver);

        // CFG-GNSS block: gnssId, resTrkCh, maxTrkCh, reserved, then the flags (X4, little-endian): enable in
        // the first byte, sigCfgMask in the third, the top byte zero. The first block is GPS.
        var gnss = device.Ubx[(0x06, 0x3E)];
        // The CFG-GNSS header takes 4 bytes, so the first 8-byte block is bytes 4..11: GPS (0), 8
        // reserved and 16 maximum channels, then flags 1, 0, 1, 0.
        Assert.Equal(new byte[] { 0, 8, 16, 0, 1, 0, 1, 0 }, gnss[4..12]);
    }

    [Fact]
    public async Task The_reset_saves_the_satellite_system_table_it_sends()
    {
        var device = new GnssReceiverStandIn(StandInKind.Ublox);
        await using var receiver = new UbloxReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));

        await ResetReceiverConfiguration.ConfigureDefaults(receiver);

        // CFG-CFG (06-09) stores what was sent before it: it must follow CFG-GNSS (06-3E).
        var commands = device.Commands.ToList();
        // The last CFG-CFG must come after the last CFG-GNSS; FindLastIndex gives -1 when no
        // CFG-CFG was sent, which fails the check.
        Assert.True(commands.FindLastIndex(c => c.StartsWith("UBX 06-09")) > commands.FindLastIndex(c => c.StartsWith("UBX 06-3E")));
    }

    [Fact]
    public async Task A_command_the_receiver_refuses_with_ACK_NAK_fails()
    {
        var device = new GnssReceiverStandIn(StandInKind.Ublox);
        await using var receiver = new UbloxReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        device.Ubx.Remove((0x06, 0x16));

        var poll = new PollSbasCommand();
        // The refused poll throws ReceiverCommandFailedException, is not marked acknowledged and
        // leaves Enabled null.
        await Assert.ThrowsAsync<ReceiverCommandFailedException>(() => receiver.SendCommand(poll));
        Assert.False(poll.Acknowledged);
        Assert.Null(poll.Enabled);
    }

    [Fact]
    public async Task A_save_whose_command_the_receiver_refuses_fails()
    {
        var device = new GnssReceiverStandIn(StandInKind.Ublox);
        await using var receiver = new UbloxReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        device.Ubx.Remove((0x06, 0x16));

        // The TLS/SSL configuration keeps the base Save, which sends the configuration's commands.
        var configuration = new NtripUseTlsConfiguration();
        // A refused poll is added to the commands that Save sends.
        configuration.Commands.Add(new PollSbasCommand());
        // Any exception type passes here, so this checks only that the failure reaches the caller.
        await Assert.ThrowsAnyAsync<Exception>(() => configuration.Save(receiver));
    }
}
