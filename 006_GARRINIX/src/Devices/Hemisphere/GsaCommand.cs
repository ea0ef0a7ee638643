using LorroMex.Logging;
using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard GSA satellite message.
	/// </summary>
	public class GsaCommand : JascCommand
	{
		public GsaCommand()
		: base(HemisphereNmeaSentences.Gsa)
		{
		}
	}
}
