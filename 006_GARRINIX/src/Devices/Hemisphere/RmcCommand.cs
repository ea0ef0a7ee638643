using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard RMC position message.
	/// </summary>
	public class RmcCommand : JascCommand
	{
		public RmcCommand()
		: base(HemisphereNmeaSentences.Rmc)
		{
		}
	}
}
