using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard GGA position message.
	/// </summary>
	public class GgaCommand : JascCommand
	{
		public GgaCommand()
		: base(HemisphereNmeaSentences.Gga)
		{
		}
	}
}
