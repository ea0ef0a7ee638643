/*
 * Carries one GnssSatelliteInfo, set in the constructor and read-only after, as the payload of a
 * satellite-info event.
 */
using System;

namespace GARRINIX.Nmea
{
    public sealed class GnssSatelliteInfoReceivedEventArgs : EventArgs
    {
        public GnssSatelliteInfoReceivedEventArgs(GnssSatelliteInfo satelliteInfo)
        {
            SatelliteInfo = satelliteInfo;
        }

        public GnssSatelliteInfo SatelliteInfo { get; }
    }
}
