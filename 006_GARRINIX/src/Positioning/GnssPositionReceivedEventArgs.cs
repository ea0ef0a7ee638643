/*
 * Carries a received GnssPosition to handlers; GnssPositionTracker ignores a null Position.
 */
using System;

namespace GARRINIX.Positioning
{
	public class GnssPositionReceivedEventArgs : EventArgs
	{
		public GnssPositionReceivedEventArgs(GnssPosition position)
		{
			Position = position;
		}

		public GnssPosition Position { get; }
	}
}
