using LorroMex.Sensor;
using LorroMex.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Extensions;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Turns on the standard VTG course and speed message.
	/// </summary>
	public class VtgCommand : JascCommand
	{
		public VtgCommand()
		: base(HemisphereNmeaSentences.Vtg)
		{
		}
	}
}
