/*
 * A JascCommand for talker "GP" and message "ALM" that is marked as expecting a reply.
 */
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
	public class LogAlmanacDataCommand : JascCommand
	{

        public LogAlmanacDataCommand() : base("GP", "ALM")
        {
            HasReply = true;
        }
    }
}
