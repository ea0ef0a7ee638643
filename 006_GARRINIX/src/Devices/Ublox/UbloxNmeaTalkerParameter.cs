/*
 * A pick-list parameter for the NMEA talker ID that offers only Auto, Gp and Gn. IsEligible
 * filters the list, and GetDisplayValue labels all six known values. GetDescription gives text
 * only for the three offered values. Unknown enum values throw in IsEligible and GetDisplayValue.
 */
using System;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
	public class UbloxNmeaTalkerParameter : EnumPickListConfigurationParameter<NmeaTalkerIds>
	{
		public UbloxNmeaTalkerParameter(ReceiverConfiguration parent)
			: base(parent)
		{
		}

		/// <summary>
		/// Gl, Ga and Gb are rejected here, so they have display labels but are not offered for
		/// selection.
		/// </summary>
		protected override bool IsEligible(PickListItem value, NmeaTalkerIds enumValue)
		{
			switch (enumValue)
			{
				case NmeaTalkerIds.Auto:
					return true;
				case NmeaTalkerIds.Gp:
					return true;
				case NmeaTalkerIds.Gl:
					return false;
				case NmeaTalkerIds.Gn:
					return true;
				case NmeaTalkerIds.Ga:
					return false;
				case NmeaTalkerIds.Gb:
					return false;
				default:
					throw new ArgumentOutOfRangeException("enumValue", enumValue, null);
			}
		}

		protected override string GetDescription(NmeaTalkerIds value)
		{
			switch (value)
			{
				case NmeaTalkerIds.Auto:
					return Resources.AutoTalkerIdDescription;
				case NmeaTalkerIds.Gp:
					return Resources.GPTalkerIdDescription;
				case NmeaTalkerIds.Gn:
					return Resources.GNTalkerIdDescription;
				// Values without a description, including the ineligible ones, return null instead
				// of throwing.
				default:
					return null;
			}
		}

		protected override string GetDisplayValue(NmeaTalkerIds type)
		{
			switch (type)
			{
				case NmeaTalkerIds.Auto:
					return Resources.Auto;
				case NmeaTalkerIds.Gp:
					return "GP";
				case NmeaTalkerIds.Gl:
					return "GL";
				case NmeaTalkerIds.Gn:
					return "GN";
				case NmeaTalkerIds.Ga:
					return "GA";
				case NmeaTalkerIds.Gb:
					return "GB";
				default:
					throw new ArgumentOutOfRangeException("type", type, null);
			}
		}
	}
}
