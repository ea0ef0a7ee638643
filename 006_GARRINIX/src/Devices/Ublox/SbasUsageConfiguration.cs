/*
 * Shows the receiver's SBAS usage flags as two checkboxes, ranging and differential corrections,
 * and writes them back. Refresh reads the Usage field from the receiver's SBAS configuration and
 * sets each checkbox from its flag. Save reads the configuration again and builds a new Usage from
 * the checked boxes through GetUsage. It then resends the enable flag, tracking count and scan
 * modes unchanged alongside the new Usage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class SbasUsageConfiguration : ReceiverConfiguration
    {
        private readonly SbasUsageParameter _differentialCorrectionsParameter;
        private readonly SbasUsageParameter _rangingParameter;

        public SbasUsageConfiguration() : base(UbloxConfigurationKeys.SbasUsage)
        {
            DisplayName = Resources.SBASServices;
            Description = Resources.SBASServicesDescription;
            _rangingParameter = new SbasUsageParameter(SbasUsage.Range);
            _differentialCorrectionsParameter = new SbasUsageParameter(SbasUsage.DiffCorr);
            Parameters.Add(_rangingParameter);
            Parameters.Add(_differentialCorrectionsParameter);
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var ubloxReceiver = (UbloxReceiver)receiver;
            var sbasCommand = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);
            // With no Usage reported, the checkboxes keep their previous state and no error is
            // raised, unlike in Save.
            if (sbasCommand.Usage == null)
            {
                return;
            }
            _rangingParameter.IsChecked = sbasCommand.Usage.Value.HasFlag(SbasUsage.Range);
            _differentialCorrectionsParameter.IsChecked = sbasCommand.Usage.Value.HasFlag(SbasUsage.DiffCorr);
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var ubloxReceiver = (UbloxReceiver)receiver;
            var sbasCommand = await ubloxReceiver.RetrieveSbasConfigurations().ConfigureAwait(false);
            // Usage is not required here because the new value comes only from the checkboxes.
            if (sbasCommand.Enabled == null || sbasCommand.MaxSBASTracking == null || sbasCommand.ScanMode1 == null || sbasCommand.ScanMode2 == null)
            {
                receiver.Logger.WarnFormatted("Failed to save {0} after requesting configuration", DisplayName);
                throw new ConfigurationWarningException(string.Format(Resources.FailedToRefreshConfigurationFormat, DisplayName), Resources.FailedToSave);
            }

            var newUsage = GetUsage();
            // The comparison only decides whether to log; the command is sent either way.
            if (newUsage != sbasCommand.Usage)
            {
                receiver.Logger.InfoFormatted("Changing receiver SBAS usage from {0} to {1}", sbasCommand.Usage, newUsage);
            }
            // ScanMode2 goes in the fourth argument and ScanMode1 in the fifth. Bits in the
            // current Usage other than Range and DiffCorr are not carried over, since GetUsage
            // only sees the two checkbox parameters.
            var sbasUpdateAuto = new ConfigureSbasCommand(sbasCommand.Enabled.Value, newUsage, (byte) sbasCommand.MaxSBASTracking.Value, sbasCommand.ScanMode2.Value, sbasCommand.ScanMode1.Value);
            await receiver.SendCommandWithSilentFailure(sbasUpdateAuto)
                .ConfigureAwait(false);
        }

        private SbasUsage GetUsage()
        {
            var checkedUsages = (from SbasUsageParameter parameter in Parameters.OfType<SbasUsageParameter>()
                                 let isChecked = parameter.IsChecked
                                 where isChecked
                                 select parameter.Usage).ToList();

            if (checkedUsages.Count == 0)
            {
                return SbasUsage.None;
            }
            // Adding the byte values acts as a bitwise OR only because each parameter holds a
            // different flag; with both boxes checked, the result is Range plus DiffCorr.
            byte final = 0;
            foreach (var sbasUsage in checkedUsages)
            {
                final += (byte) sbasUsage;
            }
            return (SbasUsage)final;
        }
    }

    /// <summary>
    /// Checkbox bound to one SbasUsage flag; the flag picks its display name and description.
    /// </summary>
    public class SbasUsageParameter : CheckboxConfigurationParameter
    {
        public SbasUsageParameter(SbasUsage usage) : base(null, false, "ON", "OFF", null)
        {
            Usage = usage;
            switch (Usage)
            {
                case SbasUsage.Range:
                    DisplayName = Resources.Ranging;
                    Description = Resources.RangingDescription;
                    break;
                case SbasUsage.DiffCorr:
                    DisplayName = Resources.DifferentialCorrections;
                    Description = Resources.DifferentialCorrectionsDescription;
                    break;
                case SbasUsage.Integrity:
                    DisplayName = "Integrity";
                    Description = "Use SBAS Integrity Information";
                    break;
                // Flags other than Range, DiffCorr, Integrity and None are rejected at
                // construction; None gets no display name or description.
                default:
                    throw new ArgumentOutOfRangeException();
                case SbasUsage.None:
                    break;
            }
        }

        public SbasUsage Usage { get; }
    }
}
