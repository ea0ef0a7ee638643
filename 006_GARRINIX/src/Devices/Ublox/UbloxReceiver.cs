/*
 * Finds and configures a u-blox receiver within GnssReceiver's detection flow. OnDetectionStart
 * polls the version and, on a reply, stores it and marks detection successful.
 * OnDetectionCompleted then polls the port configuration and registers the receiver's
 * configuration groups and items once. The Retrieve methods each poll one setting and return the
 * command object whether or not the poll succeeded. The Create methods are virtual, so a subclass
 * can register its own variants of those four configurations.
 */
using System;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using LorroMex.IO;
using LorroMex.Logging;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// A u-blox receiver (M8 series): found by polling its version (UBX MON-VER), configured with
    /// UBX CFG messages, positions read from its NMEA output.
    /// </summary>
    public class UbloxReceiver : GnssReceiver
    {
        public UbloxReceiver(ILogger logger, ISocketProvider socketProvider)
            : base(logger, null, socketProvider)
        {
        }

        public override string ReceiverName => "u-blox";

        /// <summary>
        /// Empty until detection has stored a version reply.
        /// </summary>
        public override string ReceiverModel => VersionInfo?.ReceiverType.ToString() ?? string.Empty;

        /// <summary>
        /// The port of the receiver that this connection is on (CFG-PRT), used to read the message
        /// rates of that port.
        /// </summary>
        public byte? ActivePortId { get; set; }

        /// <summary>
        /// The reply to the version poll sent at detection.
        /// </summary>
        public PollRecieverVersionCommand VersionInfo { get; private set; }

        /// <summary>
        /// The success flag of SendCommandWithSilentFailure is not checked, here and in the two
        /// methods below. The returned command is the same object whether or not the receiver
        /// replied, holding whatever the send left in it.
        /// </summary>
        public async Task<PollGnssSystemConfigurationCommand> RetrieveGnssConstellations()
        {
            var command = new PollGnssSystemConfigurationCommand();
            await this.SendCommandWithSilentFailure(command).ConfigureAwait(false);
            return command;
        }

        public async Task<PollNavigationEngineSettingsCommand> RetrieveEngineSettings()
        {
            var command = new PollNavigationEngineSettingsCommand();
            await this.SendCommandWithSilentFailure(command).ConfigureAwait(false);
            return command;
        }

        public async Task<PollSbasCommand> RetrieveSbasConfigurations()
        {
            var command = new PollSbasCommand();
            await this.SendCommandWithSilentFailure(command).ConfigureAwait(false);
            return command;
        }

        /// <summary>
        /// The update rate configuration registered under key 1.
        /// </summary>
        protected virtual ReceiverConfiguration CreateUpdateRateConfiguration() => new UpdateRateConfiguration();

        protected virtual ReceiverConfiguration CreateSbasConfiguration() => new SbasConfiguration();

        protected virtual ReceiverConfiguration CreateSbasUsageConfiguration() => new SbasUsageConfiguration();

        protected virtual ReceiverConfiguration CreateResetConfiguration() => new UbloxReceiverResetConfiguration();

        /// <summary>
        /// VersionInfo and DetectionSuccessful are set only after SendCommand returns without
        /// throwing. Any exception is logged at debug level and leaves both unchanged.
        /// </summary>
        protected override async Task OnDetectionStart(IGnssDataProvider dataProvider)
        {
            var command = new PollRecieverVersionCommand();
            try
            {
                await SendCommand(command).ConfigureAwait(false);
                VersionInfo = command;
                DetectionSuccessful = true;
                Logger.InfoFormatted("Detected u-blox receiver: {0} {1}", command.HardwareVersion, command.SoftwareVersion);
                // Signalled only after VersionInfo and DetectionSuccessful have been set.
                SignalDetectionResponseReceived();
            }
            catch (Exception ex)
            {
                Logger.DebugFormatted("No u-blox version reply on {0}: {1}", dataProvider, ex.Message);
            }
        }

        /// <summary>
        /// Returns the flag set by OnDetectionStart; when it is false, nothing is polled or
        /// registered.
        /// </summary>
        protected override async Task<bool> OnDetectionCompleted()
        {
            if (DetectionSuccessful)
            {
                var portCommand = new PollPortConfigCommand();
                // A failed port poll is not treated as an error: ActivePortId keeps its previous
                // value, which is null on a fresh instance.
                if (await this.SendCommandWithSilentFailure(portCommand).ConfigureAwait(false))
                {
                    ActivePortId = portCommand.PortID;
                }

                RegisterConfigurations();
            }

            return DetectionSuccessful;
        }

        /// <summary>
        /// u-blox replies and NMEA both go the default way: command replies first, the rest to the
        /// NMEA processor.
        /// </summary>
        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e) => false;

        /// <summary>
        /// The NMEA logging group serves as the marker. If it exists, everything was registered
        /// before, so a repeated detection does nothing here.
        /// </summary>
        private void RegisterConfigurations()
        {
            if (this.HasConfigurationGroup(UbloxConfigurationKeys.NmeaLoggingGroupKey)) return;

            // Groups are registered before the items placed in them. The update rate and reset
            // items go into MainGroup, which is not registered here.
            this.RegisterGroup(UbloxConfigurationKeys.NmeaLoggingGroupKey, Resources.NmeaLogging);
            this.RegisterGroup(UbloxConfigurationKeys.AdvancedGroupKey, Resources.AdvancedConfigGroup);
            this.Register(CreateUpdateRateConfiguration(), UbloxConfigurationKeys.MainGroup);
            this.Register(new NmeaMessageConfiguration(), UbloxConfigurationKeys.NmeaLoggingGroupKey);
            this.Register(new NmeaTalkerConfiguration(), UbloxConfigurationKeys.NmeaLoggingGroupKey);
            this.Register(new EnvironmentConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(CreateSbasConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(CreateSbasUsageConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ElevationMaskAngleConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new StaticHoldThresholdConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(new ConstellationConfiguration(), UbloxConfigurationKeys.AdvancedGroupKey);
            this.Register(CreateResetConfiguration(), UbloxConfigurationKeys.MainGroup);
        }
    }
}
