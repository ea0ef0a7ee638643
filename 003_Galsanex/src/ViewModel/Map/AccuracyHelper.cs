/*
 * Turns a GNSS position's estimated horizontal error into display text in the chosen unit system.
 * When there is no estimate, it falls back to a localized label for the fix quality. The locator
 * overload uses the last received position. The color extension hands off to GnssPosition.
 */
using DorneBex.Core.Units;
using GARRINIX.Devices;
using GARRINIX.Positioning;
using DorneBex.Gis.Units;


namespace Galsanex.ViewModel.Map;

public static class AccuracyHelper
{
	public static string GetAccuracyText(this IGeoLocator locator, UnitSystem unitSystem)
	{
		// If the locator has received no position yet, null is passed on, and the position
		// overload returns the not-available text.
		return GetAccuracyText(locator.LastReceivedPosition, unitSystem);
	}

	public static string GetAccuracyText(this GnssPosition position, UnitSystem unitSystem)
	{
		// A null position, a null Accuracy or a missing error estimate all leave this without a
		// value.
		double? accuracy = position?.Accuracy?.EstimatedHorizontalError;
		if (!accuracy.HasValue)
		{
			// A null position makes the switch value null, so no case matches and the
			// not-available text is returned; WAAS is shown with the SBAS label.
			switch (position?.FixQuality)
			{
				case FixQuality.Invalid:
					return Galsanex.Properties.StringResources.Map_AccuracyInvalidFix;
				case FixQuality.GPS:
					return Galsanex.Properties.StringResources.Map_AccuracyGpsFix;
				case FixQuality.DGPS:
					return Galsanex.Properties.StringResources.Map_AccuracyDgpsFix;
				case FixQuality.PPS:
					return Galsanex.Properties.StringResources.Map_AccuracyPps;
				case FixQuality.RTK:
					return Galsanex.Properties.StringResources.Map_AccuracyRtk;
				case FixQuality.RTKFloat:
					return Galsanex.Properties.StringResources.Map_AccuracyRtkFloat;
				case FixQuality.DeadReckoning:
					return Galsanex.Properties.StringResources.Map_AccuracyDeadReckoning;
				case FixQuality.Manual:
					return Galsanex.Properties.StringResources.Map_AccuracyManual;
				case FixQuality.Simulation:
					return Galsanex.Properties.StringResources.Map_AccuracySimulation;
				case FixQuality.WAAS:
					return Galsanex.Properties.StringResources.Map_AccuracySbas;
			}

			return Galsanex.Properties.StringResources.Map_AccuracyNotAvailable;
		}

		// The raw number is wrapped as a distance so its formatting follows unitSystem rather than
		// one fixed unit.
		var distance = new GeoDistance(accuracy.Value);
		return distance.ToString(unitSystem);
	}

	public static string GetAccuracyColor(this GnssPosition position)
	{
		return GnssPosition.GetGnssQualityColor(position);
	}
}
