/*
 * Decides whether a GNSS position, or a manager's latest one, is good enough to use.
 */
using DorneBex.Gis.Devices; using GARRINIX.Devices;
using GARRINIX.Positioning;

namespace DorneBex.Gis.Devices
{
	public static class GeolocationManagerExtensions
	{
		public static bool IsUsableFix(this GnssPosition position)
		{
			if (position == null)
				return false;
			else
				return position.FixQuality != FixQuality.Invalid || position.PositionSourceType == PositionSourceType.ExternalGnssReceiver;
		}

		public static bool HasUsableQuickCaptureFix(this IGeolocationManager manager) =>
			manager != null && manager.IsListening && manager.LastReceivedPosition.IsUsableFix();
	}
}
