using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard GSV satellite-in-view message.
	/// </summary>
	public class GsvCommand : JascCommand
	{
		public GsvCommand()
		: base(HemisphereNmeaSentences.Gsv)
		{
		}
	}
}
