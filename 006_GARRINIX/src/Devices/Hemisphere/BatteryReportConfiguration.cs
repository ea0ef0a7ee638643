/*
 * Exposes the receiver's battery report rate as one pick-list parameter and moves it to and from
 * the device with the BAT command. Refresh queries the rate, maps the number to a
 * BatteryReportRate and selects the matching item. Save sends the selected rate back, or "0" when
 * nothing usable is selected. Both methods take the receiver on each call and share only
 * _rateParameter.
 */
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.PELNERO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
    public class BatteryReportConfiguration : ReceiverConfiguration
    {
        public BatteryReportConfiguration() : base(HemisphereConfigurations.BatteryReport)
        {
            DisplayName = "Battery Status Sentence";
            Description = "Enable, disable, or change the frequency of battery report sentences.";

            _rateParameter = new BatteryReportRateParameter(this);

            Parameters.Add(_rateParameter);
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var rate = await FetchReportRate(receiver).ConfigureAwait(false);

            // FetchReportRate returns -1 only when the reply fails to parse, so a reported 0 still
            // gets mapped and selected; on failure the current selection is kept.
            if (rate < 0)
            {
                receiver.Logger.Error("Failed to refresh battery report rate");
                return;
            }

            var enumRate = rate.FromHz();

            // Matches on display text, which is the same ToDisplayString output that
            // BatteryReportRateParameter.GetDisplayValue returns; if no item has that text,
            // FirstOrDefault yields null and the selection is cleared.
            _rateParameter.SelectedItem = _rateParameter.AvailableItems.FirstOrDefault(
                d => d.DisplayName == enumRate.ToDisplayString());
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var item = _rateParameter.SelectedItem;
            // A null selection, or an item holding anything other than a BatteryReportRate, falls
            // back to sending "0".
            string hz = (item?.Item is BatteryReportRate r ? r.AsHzString() : null) ?? "0";
            var command = new ConfigCommand("BAT", hz); 
            await receiver.SendCommand(command).ConfigureAwait(false);

            // The task completes only 100 ms after the command has been sent.
            await Task.Delay(100).ConfigureAwait(false);
        }

        private async Task<double> FetchReportRate(IGnssReceiver receiver)
        {
            //BAT?
            ConfigCommand command = new ConfigCommand("BAT", null);
            // A null value makes the command a query; once the send completes, the reply is read
            // back from command.Value.
            await receiver
                .SendCommandWithRetry(command, 2,
                    exceptionBuilder: (c, e) =>
                        new ReceiverCommandFailedException("Failed to fetch battery report rate.", e, c)).ConfigureAwait(false);

            // Invariant culture makes a reply such as "0.5" parse as one half under any machine
            // locale; a reply that doesn't parse is logged with its raw response and reported as
            // -1.
            if (double.TryParse(command.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate))
            {
                return rate;
            }
            receiver.Logger.Error("Failed to parse battery report response: " + command.RawResponse);
            return -1;
        }

        private readonly BatteryReportRateParameter _rateParameter;
    }
}
