using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard GLL position message.
	/// </summary>
	public class GllCommand : JascCommand
	{
		public GllCommand()
		: base(HemisphereNmeaSentences.Gll)
		{
		}
	}
}
