/*
 * Presents each Hemisphere binary message as an ON/OFF checkbox and keeps those boxes in step with
 * a HemisphereReceiver. Refresh and Save both fetch the receiver's active JSHOW configuration.
 * GetEnabledSentences reduces it to the messages output at a positive rate on the port that
 * answered. Refresh checks exactly those boxes; Save sends a JBIN command for every checked box
 * and for each unchecked box whose message is currently on. Both methods cast the receiver to
 * HemisphereReceiver, so any other receiver type throws InvalidCastException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARRINIX.Devices.Configurations;
using GARRINIX.Devices.Hemisphere.PELNERO;

namespace GARRINIX.Devices.Hemisphere
{
    class BinaryMessagesConfiguration : ReceiverConfiguration
    {
        /// <summary>
        /// Holds every member of HemisphereBinaryMessages, including those given no checkbox;
        /// GetEnabledSentences matches reply message numbers against this set.
        /// </summary>
        private readonly IEnumerable<HemisphereBinaryMessages> _values;

        public BinaryMessagesConfiguration() : base(HemisphereConfigurations.BinaryMessages)
        {
            DisplayName = Properties.Resources.BinaryMessages;
            Description = Properties.Resources.BinaryMessagesDescription;

            _values = Enum.GetValues(typeof(HemisphereBinaryMessages)).Cast<HemisphereBinaryMessages>();
            // Handler, Bin66 and Bin76 get no checkbox, so this configuration never enables,
            // disables or reports them; every other member gets one, in enum order.
            foreach (var value in _values)
            {
                switch(value)
                {
                    case HemisphereBinaryMessages.Handler:
                    case HemisphereBinaryMessages.Bin66:
                    case HemisphereBinaryMessages.Bin76:
                        continue;
                    default:
                        Parameters.Add(new HemisphereBinaryMessageParameter(value));

                        break;
                }
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;

            var config = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);

            var enabled = GetEnabledSentences(config);
              
            foreach(var param in Parameters.OfType<HemisphereBinaryMessageParameter>())
            {
                // The command starts at the receiver's target rate; both branches below overwrite
                // that rate before sending.
                var command = new JBinCommand(param.Value, hemisphere.TargetUpdateRate);
                if (param.IsChecked)
                {
                    // A target rate of Zero is raised to One on the shared receiver object, so it
                    // stays One for the remaining boxes in this loop and for any later caller.
                    if(hemisphere.TargetUpdateRate == ReceiverUpdateRates.Zero)
                    {
                        hemisphere.TargetUpdateRate = ReceiverUpdateRates.One;
                    }
                    // The rate actually sent comes from GetMaxAllowedRate for this command id and
                    // target, while the log line below prints the target rate.
                    command.AtRate(UpdateRateConfiguration.GetMaxAllowedRate(command.CommandId, receiver, hemisphere.TargetUpdateRate));
                    receiver.Logger.InfoFormatted("Enabling {0} at {1}", param.Value, hemisphere.TargetUpdateRate);
                    await receiver.SendCommand(command).ConfigureAwait(false);
                }
                else
                {
                    // Unchecked messages that are already off are skipped, so only messages JSHOW
                    // reports as on receive a rate-zero command.
                    if (enabled.Contains(param.Value))
                    {
                        receiver.Logger.DebugFormatted("Disabling {0}", param.Value);

                        command.AtRate(ReceiverUpdateRates.Zero);
                        await receiver.SendCommand(command).ConfigureAwait(false);
                    }
                }
            }
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var hemisphere = (HemisphereReceiver)receiver;

            var config = await hemisphere.GetValidActiveConfiguration().ConfigureAwait(false);

            var enabled = GetEnabledSentences(config);

            foreach (var param in Parameters.OfType<HemisphereBinaryMessageParameter>())
            {
                // A box is checked only if its message is in the enabled list; a JSHOW command
                // without a response leaves every box unchecked.
                param.IsChecked = enabled.Contains(param.Value);
            }
        }

        private List<HemisphereBinaryMessages> GetEnabledSentences(JshowCommand configCommand)
        {
            var response = configCommand.Response;
            // A command with no response yields an empty list, which both callers treat as every
            // message being off.
            if (response == null)
            {
                return new List<HemisphereBinaryMessages>();
            }

            var onSentences = new List<HemisphereBinaryMessages>();
            
            //get which port provided this jshow response
            string thisPort = string.Empty;
            // Field 0 of the first ThisPort reply names the port that answered the JSHOW query.
            if (response.ContainsKey(JshowCommand.JshowType.ThisPort))
            {
                thisPort = response[JshowCommand.JshowType.ThisPort].First().Data[0];
            }

            foreach(var selection in response)
            {
                switch(selection.Key)
                {
                    case JshowCommand.JshowType.Bin:
                        // Each Bin reply needs at least two fields: field 0 is the message number,
                        // field 1 the output rate and field 2, if present, the port. A reply with
                        // fields {id, "1"} counts as this port and is kept, while {id, "0", p}, or
                        // a reply whose third field differs from thisPort, is dropped. Kept
                        // numbers go through Convert.ToInt32, which throws FormatException on
                        // non-numeric text, and are compared with each enum member's integer
                        // value. Results are then limited to members that have a checkbox. Two
                        // replies for one message add it twice, which Contains tolerates.
                        onSentences.AddRange(
                            selection.Value
                                .Where(reply => reply.Data.Count >= 2)
                                .Select(reply => (reply, updateRate: reply.GetDouble(1)))
                                .Select(a => (a.reply, a.updateRate, isThisPort: a.reply.Data.Count <= 2 || a.reply.Data[2] == thisPort))
                                .Where(a => a.updateRate > 0 && a.isThisPort)
                                .Select(a => a.reply.Data[0])
                                .SelectMany(message => _values, (message, sentence) => (message, sentence))
                                .Where(a => Convert.ToInt32(a.message) == (int)a.sentence)
                                .Where(a => Parameters.OfType<HemisphereBinaryMessageParameter>().Any(p => p.Value == a.sentence))
                                .Select(a => Parameters.OfType<HemisphereBinaryMessageParameter>()
                                                       .FirstOrDefault(p => p.Value == a.sentence).Value));                          
                        break;
                    default:

                        break;

                }
                
            }

            return onSentences;
        }
    }
}
