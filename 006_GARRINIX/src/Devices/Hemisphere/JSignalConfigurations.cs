/*
 * Static arrays of JSignalCommand.JSignals values, grouped in pairs: one GPS list and one
 * multi-GNSS list for each of three receiver families named GNSLegacy, GNS3S and GNS3M. The sets
 * grow from family to family.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Nmea;

namespace GARRINIX.Devices.Hemisphere
{
	public static class JSignalConfigurations
	{
		/// <summary>
		/// Holds a single signal, L1Ca, the smallest set here.
		/// </summary>
		public static readonly JSignalCommand.JSignals[] GNSLegacyGpsSignals = new[] { JSignalCommand.JSignals.L1Ca };
		public static readonly JSignalCommand.JSignals[] GNSLegacyMultiGnssSignals = new[] { JSignalCommand.JSignals.G1, JSignalCommand.JSignals.E1Bc, JSignalCommand.JSignals.B1 };
		/// <summary>
		/// Three GPS signals, a superset of the legacy GPS set.
		/// </summary>
		public static readonly JSignalCommand.JSignals[] GNS3SGpsSignals = new[] { JSignalCommand.JSignals.L1C, JSignalCommand.JSignals.L1Ca, JSignalCommand.JSignals.L1P };
		/// <summary>
		/// Five signals: the three legacy multi-GNSS ones plus B1C and QZSL1CA.
		/// </summary>
		public static readonly JSignalCommand.JSignals[] GNS3SMultiGnssSignals = new[] { JSignalCommand.JSignals.G1, JSignalCommand.JSignals.E1Bc, JSignalCommand.JSignals.B1, JSignalCommand.JSignals.B1C, JSignalCommand.JSignals.QZSL1CA };
		public static readonly JSignalCommand.JSignals[] GNS3MGpsSignals = new[] { JSignalCommand.JSignals.L1C, JSignalCommand.JSignals.L1Ca, JSignalCommand.JSignals.L1P, JSignalCommand.JSignals.L2P, JSignalCommand.JSignals.L2C, JSignalCommand.JSignals.L5 };
		/// <summary>
		/// Nineteen signals, covering every multi-GNSS value used by the smaller sets plus many
		/// more.
		/// </summary>
		public static readonly JSignalCommand.JSignals[] GNS3MMultiGnssSignals = new[] { JSignalCommand.JSignals.G1, JSignalCommand.JSignals.G2, JSignalCommand.JSignals.G3OC, JSignalCommand.JSignals.E1Bc, JSignalCommand.JSignals.E5A, JSignalCommand.JSignals.E5B, JSignalCommand.JSignals.E5ALT, JSignalCommand.JSignals.E6BC, JSignalCommand.JSignals.B1, JSignalCommand.JSignals.B1C, JSignalCommand.JSignals.B2, JSignalCommand.JSignals.B3, JSignalCommand.JSignals.B2A, JSignalCommand.JSignals.B2B, JSignalCommand.JSignals.B2ACE, JSignalCommand.JSignals.QZSL1CA, JSignalCommand.JSignals.QZSL2C, JSignalCommand.JSignals.QZSL5, JSignalCommand.JSignals.IRNL5 };
	}
}
