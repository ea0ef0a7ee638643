/*
 * Exposes the receiver's measurement rate as a pick list. Refresh polls the rate with
 * PollUpdateRate, converts the reported milliseconds to a ReceiverUpdateRates member and selects
 * it. Save sends a ConfigureRateCommand for the selected member. Both sends go through
 * SendCommandWithSilentFailure, and the nested parameter reads MaximumRate from its parent
 * configuration to cap which rates are offered.
 */
using GARRINIX.Devices.Configurations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Ublox
{
    public class UpdateRateConfiguration : ReceiverConfiguration
    {
        public UpdateRateConfiguration() : base(UbloxConfigurationKeys.UpdateRate)
        {

            DisplayName = Properties.Resources.UpdateRate;
            Description = Properties.Resources.UpdateRateDescription;
            Parameters.Add(new ReceiverUpdateRateParameter(this));
        }

        /// <summary>
        /// Optional cap on the offered rates, where null means no cap; ReceiverUpdateRateParameter
        /// compares each member against it by underlying enum value.
        /// </summary>
        public ReceiverUpdateRates? MaximumRate { get; set; }

        /// <summary>
        /// Returns the single parameter the constructor adds, typed as the pick-list base.
        /// </summary>
        public PickListConfigurationParameter Parameter => (PickListConfigurationParameter)Parameters.First();

        public override async Task Refresh(IGnssReceiver receiver)
        {

            PollUpdateRate cmd = new PollUpdateRate();
            await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
            // Without a MeasurementRate the poll gave no usable answer, and the current selection
            // is left as it is.
            if(cmd.MeasurementRate.HasValue)
            {
                // The poll reports a period in milliseconds, and FromMilliseconds turns it into
                // the matching ReceiverUpdateRates member.
                var rate = cmd.MeasurementRate.Value.FromMilliseconds();
                var parameter = (ReceiverUpdateRateParameter)Parameters.First();
                parameter.Select(rate);
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            ReceiverUpdateRateParameter p = (ReceiverUpdateRateParameter)Parameters.First();
            // With nothing selected, a warning is logged and no command is sent.
            if(p.SelectedItem == null)
            {
                receiver.Logger.Warn("No update rate selected to save");
                return;
            }
            ReceiverUpdateRates rate = (ReceiverUpdateRates)p.SelectedItem.Item;
            ConfigureRateCommand cmd = new ConfigureRateCommand(rate);
            await receiver.SendCommandWithSilentFailure(cmd).ConfigureAwait(false);
        }
    
        public class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
        {
            /// <summary>
            /// Kept so IsEligible can read the parent's MaximumRate.
            /// </summary>
            private readonly UpdateRateConfiguration _updateRateConfig;
            public ReceiverUpdateRateParameter(UpdateRateConfiguration parent) : base(parent)
            {
                _updateRateConfig = parent;
            }

            /// <summary>
            /// Zero, Four and FiveSeconds have labels here although IsEligible never admits them;
            /// any member outside this switch throws ArgumentOutOfRangeException.
            /// </summary>
            protected override string GetDisplayValue(ReceiverUpdateRates type)
            {
                switch(type)
                {

                    case ReceiverUpdateRates.Zero:
                        return Properties.Resources.Off;
                    case ReceiverUpdateRates.One:
                        return Properties.Resources.Rate1Hz;
                    case ReceiverUpdateRates.Two:
                        return Properties.Resources.Rate2Hz;
                    case ReceiverUpdateRates.Four:
                        return Properties.Resources.Rate4Hz;
                    case ReceiverUpdateRates.Five:
                        return Properties.Resources.Rate5Hz;
                    case ReceiverUpdateRates.Ten:
                        return Properties.Resources.Rate10Hz;
                    case ReceiverUpdateRates.Twenty:
                        return Properties.Resources.Rate20Hz;
                    case ReceiverUpdateRates.FiveSeconds:
                        return Properties.Resources.Rate5Sec;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                // The cap is applied first: a member whose underlying value is greater than
                // MaximumRate's is refused, whatever the switch below says.
                if (_updateRateConfig.MaximumRate.HasValue)
                {
                    if (enumValue > _updateRateConfig.MaximumRate.Value)
                        return false;
                }
                // Only One, Two, Five, Ten and Twenty can be offered; Zero, Four, FiveSeconds and
                // any other value are always refused.
                switch(enumValue)
                {
                    case ReceiverUpdateRates.One:
                    case ReceiverUpdateRates.Two:
                    case ReceiverUpdateRates.Five:
                    case ReceiverUpdateRates.Ten:
                    case ReceiverUpdateRates.Twenty:
                        return true;
                    default:
                        return false;
                }

            }
        }
    }
}
