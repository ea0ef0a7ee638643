using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// JASC request for the D1 message at the chosen rate.
    /// </summary>
    public class JascD1Command : JascCommand
    {
        public JascD1Command(ReceiverUpdateRates rate)
            :base("D1", rate) 
        {
            Rate = rate;
            FixedResponse = "$>\r\n"; // NOTE: This has to behave like the base constructor, ugh
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return false;
        }
    }
}
