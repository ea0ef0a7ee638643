/*
 * Drives a HemisphereReceiver against a GnssReceiverStandIn over a SerialPortGnssDataProvider and
 * checks what reaches the device. Each test first runs Detect, which must succeed before any
 * configuration or command is used. Configurations are then read with Refresh, changed through
 * their parameters and written with Save, and the device's Settings or Commands show the result.
 * One test feeds serial bytes by hand to show that a command acknowledgement arriving in the same
 * read as NMEA does not stop the receiver reporting data.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Positioning;
using LorroMex.IO.Ports;
using Xunit;

namespace Galsanex.Tests.Devices;

public class HemisphereConfigurationTests
{
    [Fact]
    public async Task Configurations_read_the_receiver_and_write_changes_as_commands()
    {
        // The logger keeps every line in memory, so a failure can be traced through what the
        // receiver logged.
        var logger = new TestLogger();
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(logger, null);
        // Detection has to succeed first, because the configurations below talk to the receiver
        // found on this provider.
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        // Every configuration is refreshed once, so a read that breaks on a real-shaped reply
        // fails the test here rather than going unnoticed.
        var configurations = ((IConfigurationManager)receiver).Container.AllConfigurations.ToList();
        foreach (var configuration in configurations)
            await configuration.Refresh(receiver);

        // The mask is the first parameter of the Mask configuration, and 5 is the value the device
        // reports before any change.
        var mask = (NumericConfigurationParameter)receiver.GetConfiguration(HemisphereConfigurations.Mask).Parameters[0];
        Assert.Equal(5, mask.Value);
        mask.Value = 15;
        await receiver.GetConfiguration(HemisphereConfigurations.Mask).Save(receiver);
        // The device stores the last JMASK value it received, so a saved 15 arrives as the text
        // "15".
        Assert.Equal("15", device.Settings["JMASK"]);

        var updateRate = (UpdateRateConfiguration)receiver.GetConfiguration(HemisphereConfigurations.UpdateRate);
        var rate = (PickListConfigurationParameter)updateRate.Parameters[0];
        Assert.Equal(ReceiverUpdateRates.One, rate.SelectedItem.Item);
        // The rate is chosen by matching the enum value in AvailableItems, because SelectedItem
        // has to be one of those items.
        rate.SelectedItem = rate.AvailableItems.First(i => (ReceiverUpdateRates)i.Item == ReceiverUpdateRates.Five);
        await updateRate.Save(receiver);
        // The chosen rate of five goes out as the GGA output rate, which the device files under
        // "JASC,GPGGA".
        Assert.Equal("GPGGA,5", device.Settings["JASC,GPGGA"]);

        var sbas = receiver.GetConfiguration(HemisphereConfigurations.SBAS);
        var sbasChoice = (PickListConfigurationParameter)sbas.Parameters[0];
        sbasChoice.SelectedItem = sbasChoice.AvailableItems.First(i => (SBAS)i.Item == SBAS.None);
        await sbas.Save(receiver);
        // Only the command's prefix is checked, since the rest of the JWAASPRN line depends on
        // what the receiver sends for SBAS None.
        Assert.Contains(device.Commands, c => c.StartsWith("$JWAASPRN,"));
    }

    /// <summary>
    /// A command's "$>" read in one piece with the NMEA after it: only the NMEA is parsed, so the receiver does not
    /// report NoData (no data from the device, on which a connected NTRIP stream is dropped and a starting one is set inactive).
    /// </summary>
    [Fact]
    public async Task A_command_s_acknowledgement_read_with_NMEA_leaves_the_receiver_reporting_data()
    {
        // With EmitNmea off the device sends no sentences by itself, so every byte the receiver
        // parses comes from the ReceiveData calls below, in a known order.
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere) { EmitNmea = false };
        var provider = new SerialPortGnssDataProvider(device, false);
        await using var receiver = new HemisphereReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(provider));
        var statuses = new ConcurrentQueue<GnssPositionStatus>();
        receiver.GnssPositionStatusChanged += (_, e) => statuses.Enqueue(e.Status);
        // The source completes when the third GGA is counted, which is the one sent together with
        // the acknowledgement.
        var lastGga = new TaskCompletionSource();
        var ggas = 0;
        // Interlocked keeps the count right if the event is raised on a thread other than the
        // test's.
        receiver.GgaReceived += (_, _) => { if (System.Threading.Interlocked.Increment(ref ggas) == 3) lastGga.TrySetResult(); };
        var received = (ISerialDataReceiver)provider;
        // Two GGAs bring the receiver to Ready, and the loop below waits for that before the
        // command is sent.
        received.ReceiveData(Encoding.ASCII.GetBytes(Gga("120000.00") + Gga("120001.00")));
        while (receiver.Status != GnssPositionStatus.Ready) await Task.Delay(10);

        // A command the stand-in leaves unanswered; its acknowledgement then arrives with the next GGA.
        var sent = receiver.SendCommand(new Acknowledged());
        while (!device.Commands.Contains("$PTEST,1")) await Task.Delay(10);
        // The acknowledgement and the next GGA come in a single read, which is the case this test
        // covers.
        received.ReceiveData(Encoding.ASCII.GetBytes("$>\r\n" + Gga("120002.00")));

        // A null Exception means the command saw its "$>" inside the combined read.
        Assert.Null((await sent).Exception);
        await lastGga.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The ten-second wait only bounds the time; the real check is that NoData never showed up
        // among the status changes.
        Assert.DoesNotContain(GnssPositionStatus.NoData, statuses);
    }

    /// <summary>The Geode's configuration page hides Auto among the correction sources, then reads the receiver.</summary>
    [Fact]
    public async Task Excluding_Auto_takes_it_from_the_correction_choices()
    {
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        // Single() also checks that the receiver exposes exactly one correction configuration.
        var correction = ((IConfigurationManager)receiver).Container.AllConfigurations.OfType<CorrectionConfiguration>().Single();
        var choice = (PickListConfigurationParameter)correction.Parameters[0];
        Assert.Contains(choice.AvailableItems, i => (CorrectionOption)i.Item == CorrectionOption.Auto);

        // ExcludeAuto comes before Refresh, in the same order the configuration page uses, so the
        // refresh builds the list without Auto.
        correction.ExcludeAuto();
        await correction.Refresh(receiver);

        // The same parameter object is checked again, so its AvailableItems must have been
        // replaced in place by the refresh.
        Assert.DoesNotContain(choice.AvailableItems, i => (CorrectionOption)i.Item == CorrectionOption.Auto);
        // With Auto gone the refreshed selection lands on SBAS.
        Assert.Equal(CorrectionOption.SBAS, (CorrectionOption)choice.SelectedItem.Item);
    }

    /// <summary>With no rate chosen, saving the battery report sends zero (the report off).</summary>
    [Fact]
    public async Task Saving_the_battery_report_with_no_rate_chosen_switches_the_report_off()
    {
        var device = new GnssReceiverStandIn(StandInKind.Hemisphere);
        await using var receiver = new HemisphereReceiver(new TestLogger(), null);
        Assert.Equal(DetectionResult.Success, await receiver.Detect(new SerialPortGnssDataProvider(device, false)));
        var battery = receiver.GetConfiguration(HemisphereConfigurations.BatteryReport);
        // No refresh has run, so the battery pick list has no selection yet.
        Assert.Null(((PickListConfigurationParameter)battery.Parameters[0]).SelectedItem);

        await battery.Save(receiver);

        // With no rate chosen, the relayed PJSI battery command carries 0.
        Assert.Contains("$JRELAY,A,$PJSI,CFG,BAT,0", device.Commands);
    }

    /// <summary>
    /// Only the time changes between sentences, and WithChecksum adds the checksum so the receiver
    /// accepts the line as valid NMEA.
    /// </summary>
    private static string Gga(string time) =>
        GnssReceiverStandIn.WithChecksum($"GPGGA,{time},4530.000000,N,12215.000000,W,2,09,0.9,50.00,M,-20.0,M,1.0,0000");

    /// <summary>
    /// Sends "$PTEST,1" and expects the bare "$&gt;" reply, which the device does not answer by
    /// itself, so the test delivers it by hand.
    /// </summary>
    private sealed class Acknowledged() : ReceiverCommand("PTEST", "$PTEST,1\r\n", "$>\r\n");
}
