/*
 * A checkbox parameter tied to one NMEA talker, passing ON and OFF to the checkbox base; the
 * talker value picks the display name and description.
 */
using GARRINIX.Nmea;
using GARRINIX.Properties;
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
	public class NmeaTalkerParameter : CheckboxConfigurationParameter
	{
		public NmeaTalkerParameter(NmeaTalker value) : base(null, false, "ON", "OFF", null)
		{
			Value = value;

			// Gn and Gl share the GL description, and Galileo and Beidou get none; any talker
			// outside these five cases throws ArgumentOutOfRangeException.
			switch (Value)
			{
				case NmeaTalker.Gp:
					DisplayName = Resources.GPS;
					Description = Resources.GPTalkerDescription;
					break;
				case NmeaTalker.Gn:
					DisplayName = "Multi-GNSS";
					Description = Resources.GLTalkerDescription;
					break;
				case NmeaTalker.Gl:
					DisplayName = Resources.GLONASS;
					Description = Resources.GLTalkerDescription;
					break;
				case NmeaTalker.Ga:
					DisplayName = "Galileo";
					break;
				case NmeaTalker.Gb:
					DisplayName = "Beidou";
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

		}

		public NmeaTalker Value { get; }
	}
}
