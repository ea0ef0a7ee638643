/*
 * NmeaPrecisionCommand builds either a "$JNMEA,PRECISION,n" set command that expects the fixed
 * reply "$>", or a bare query whose reply field is parsed into Decimals.
 * NmeaPrecisionConfiguration exposes the decimal count as a parameter limited to 1–8. It refreshes
 * through the shared HemisphereCommands.NmeaPrecisionQuery instance and saves by sending a new set
 * command.
 */
using LorroMex.Logging;
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;
using GARRINIX.Properties;
using System.Linq;
using System.Threading.Tasks;

namespace GARRINIX.Devices.Hemisphere
{
    public class NmeaPrecisionCommand : HemisphereAsciiCommand
    {
        public NmeaPrecisionCommand(int decimals = 8) : base("JNMEA,PRECISION", $"$JNMEA,PRECISION,{decimals}\r\n")
        {
            Decimals = decimals;
            FixedResponse = "$>\r\n";
        }

        /// <summary>
        /// The chained constructor runs first with 8 decimals and writes set-command text. The
        /// lines below then replace it with the query text and clear FixedResponse, so the reply is
        /// parsed instead of matched.
        /// </summary>
        public NmeaPrecisionCommand(bool query)
            : this()
        {
            IsQuery = query;
            if (query)
            {
                UpdateCommand("$JNMEA,PRECISION\r\n");
                FixedResponse = null;
            }
        }
        
        private int _decimals;

        public int Decimals
        {
            get => _decimals;
            set
            {
                _decimals = value;

                // A query keeps its query text when a parsed reply sets Decimals. A reply of "6"
                // gives Decimals 6 while the command stays "$JNMEA,PRECISION\r\n".
                if (!IsQuery)
                {
                    UpdateCommand($"$JNMEA,PRECISION,{_decimals}\r\n");
                }
            }
        }

        public bool IsQuery { get;  }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            if (int.TryParse(fieldData, out int argb))
            {
                Decimals = argb;
                return true;
            }

            // A non-integer field is reported as a parse failure.
            return false;
        }


    }

    internal class NmeaPrecisionConfiguration : ReceiverConfiguration
    {
        public NmeaPrecisionConfiguration()
            : base(HemisphereConfigurations.NmeaPrecision)
        {
            DisplayName = Resources.NmeaPrecisionConfiguration;
            Description = Resources.NmeaPrecisionDescription;

            // The parameter starts at 5 within the 1–8 range.
            Parameters.Add(new NumericConfigurationParameter(0)
            {
                MinValue = 1,
                MaxValue = 8,
                Value = 5
            });
        }

        public override async Task Refresh(IGnssReceiver receiver)
        {
            var commandQuery = HemisphereCommands.NmeaPrecisionQuery;
            // The shared query instance is sent and its Decimals is read back. The parameter is
            // updated only when the send reports success.
            var response = await receiver.SendCommandWithSilentFailure(commandQuery);

            if (response)
            {
                var decimalsConfigurationParameter = Parameters.OfType<NumericConfigurationParameter>().First();

                decimalsConfigurationParameter.Value = commandQuery.Decimals;
            }
        }

        public override async Task Save(IGnssReceiver receiver)
        {
            var nmeaDecimalsConfigurationParameter = Parameters.OfType<NumericConfigurationParameter>().First();
            // A new set command is built on each save. A value of 6 sends
            // "$JNMEA,PRECISION,6\r\n". Unlike the other configurations, this Save does not expire
            // the cached active configuration.
            var jNmeaPrecisionCommand = new NmeaPrecisionCommand(nmeaDecimalsConfigurationParameter.Value);

            await receiver.SendCommandWithSilentFailure(jNmeaPrecisionCommand);
        }
    }
}
