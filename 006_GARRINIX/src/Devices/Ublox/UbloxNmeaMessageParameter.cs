using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Ublox
{
	/// <summary>
	/// Checkbox that turns one NMEA message of a u-blox receiver on or off; shown by its sentence
	/// name (GGA, GSV, ...).
	/// </summary>
	public class UbloxNmeaMessageParameter : CheckboxConfigurationParameter
	{
		public UbloxNmeaMessageParameter(UbloxNmeaMessages message)
			: base(message.ToString().ToUpperInvariant())
		{
			Message = message;
		}

		public UbloxNmeaMessages Message { get; }
	}
}
