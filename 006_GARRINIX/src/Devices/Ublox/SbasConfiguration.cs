/*
 * Maps the receiver's SBAS settings to a single pick-list choice and writes a choice back. Refresh
 * reads the current SBAS configuration from a UbloxReceiver. It then selects None, Auto, or the
 * one system whose whole PRN cluster appears in the scanned PRN list. Save fetches the
 * configuration again so the usage and tracking-count values carry into a new
 * ConfigureSbasCommand, which it sends with a per-system scan value. Both methods cast the
 * receiver to UbloxReceiver, so any other IGnssReceiver fails with an InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere;
using GARRINIX.Properties;
using Convert = System.Convert;

namespace GARRINIX.Devices.Ublox
{
    public class SbasConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// The only parameter of this configuration; Refresh writes its selection and Save reads
        /// it.
        /// </summary>
        private readonly SbasParameter _sbasPickListParameter;
        public SbasConfiguration() : base(UbloxConfigurationKeys.Sbas)
        {
            DisplayName = Resources.SBAS;
            Description = Resources.SBASDescription;
            _sbasPickListParameter = new SbasParameter(this);
            Parameters.Add(_sbasPickListParameter);
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var ubloxReceiver = (UbloxReceiver) receiver;
            var sbasCommand = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);

            // AutoScan is checked first because the branches below read AutoScan.Value; a missing
            // value aborts the refresh with a warning instead of choosing a selection.
            if (sbasCommand.AutoScan == null)
            {
                throw new ConfigurationWarningException(Resources.SBASConfigureWarning, Resources.SBASConfigureWarning);
            }
            // A disabled or unknown enable flag takes priority over any scan settings and shows as
            // None.
            if (sbasCommand.Enabled == null || !sbasCommand.Enabled.Value)
            {
                _sbasPickListParameter.Select(SBAS.None);
            }
            else if (sbasCommand.AutoScan.Value)
            {
                _sbasPickListParameter.Select(SBAS.Auto);
            }
            else
            {
                // A system counts as detected only if every PRN in its cluster is in ScannedPrns;
                // the first missing PRN ends that cluster's check early.
                var sbases = new List<SBAS>();
                var clusters = SbasCluster.SbasClusters;
                foreach (var cluster in clusters)
                {
                    var allClusterFound = true;
                    foreach (var prnCode in cluster.PrnCodes)
                    {
                        if (!sbasCommand.ScannedPrns.Contains(Convert.ToInt32(prnCode)))
                        {
                            allClusterFound = false;
                            break;
                        }
                    }
                    if (allClusterFound)
                    {
                        sbases.Add(cluster.SbasCode);
                    }
                }
                // Both zero matches and several matches land in the else branch and fall back to
                // Auto; with zero matches the per-mode loop logs nothing.
                if (sbases.Count == 1)
                {
                    _sbasPickListParameter.Select(sbases.First());
                }
                else
                {
                    receiver.Logger.Warn("Multiple SBAS modes detected, defaulting to AUTO");
                    foreach (var sb in sbases)
                    {
                        receiver.Logger.WarnFormatted("Detected mode {0} {1}/{2}", sb, sbases.IndexOf(sb), sbases.Count);
                    }
                    _sbasPickListParameter.Select(SBAS.Auto);    
                }
            }
            
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var ubloxReceiver = (UbloxReceiver)receiver;
            var sbasCommand = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);
            // Enabled, MaxSBASTracking, both scan modes, Usage and a selection must all be
            // present; otherwise nothing is sent and a warning exception is raised.
            if (sbasCommand.Enabled == null || sbasCommand.MaxSBASTracking == null || sbasCommand.ScanMode1 == null ||
                sbasCommand.ScanMode2 == null || sbasCommand.Usage == null || _sbasPickListParameter.SelectedItem == null)
            {
                receiver.Logger.WarnFormatted("Failed to save {0} after requesting configuration", DisplayName);
                throw new ConfigurationWarningException(string.Format(Resources.FailedToRefreshConfigurations,DisplayName), Resources.FailedToSave);
            }

            var sbas = (SBAS) _sbasPickListParameter.SelectedItem.Item;
            receiver.Logger.InfoFormatted("Updating SBAS to {0}", sbas);

            // Usage and the tracking count are copied from the receiver, so only the SBAS choice
            // changes. The fourth argument is always 0. The fifth is the slot that
            // SbasUsageConfiguration.Save fills from ScanMode1; here it holds a fixed per-system
            // value, with 0 for Auto and None.
            ConfigureSbasCommand sbasUpdateAuto;
            switch (sbas)
            {
                case SBAS.Auto:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 0);
                    break;
                case SBAS.EGNOS:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 81);
                    break;
                case SBAS.GAGAN:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 128);
                    break;
                case SBAS.MSAS:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 131584);
                    break;
                case SBAS.SDCM:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 3145760);
                    break;
                case SBAS.SouthPAN:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 4);
                    break;
                case SBAS.WAAS:
                    sbasUpdateAuto = new ConfigureSbasCommand(true, sbasCommand.Usage.Value, (byte) sbasCommand.MaxSBASTracking.Value, 0, 303104);
                    break;
                // None is the only case that sends false for the enable flag.
                case SBAS.None:
                    sbasUpdateAuto = new ConfigureSbasCommand(false, sbasCommand.Usage.Value, (byte)sbasCommand.MaxSBASTracking.Value, 0, 0);
                    break;
                // Any SBAS value without a case throws before a command is built.
                default:
                    throw new ArgumentOutOfRangeException();
            }
            await receiver.SendCommandWithSilentFailure(sbasUpdateAuto)
                .ConfigureAwait(false);
        }
    }
}
