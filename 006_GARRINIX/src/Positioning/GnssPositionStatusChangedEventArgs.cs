/*
 * Carries a new GnssPositionStatus; GnssPositionTracker.StatusChanged subscribes handlers directly
 * to the device's GnssPositionStatusChanged event.
 */
using System;

namespace GARRINIX.Positioning
{
    public class GnssPositionStatusChangedEventArgs : EventArgs
	{
		public GnssPositionStatusChangedEventArgs(GnssPositionStatus positionStatus)
		{
			Status = positionStatus;
		}

		public GnssPositionStatus Status { get; }
	}
}
