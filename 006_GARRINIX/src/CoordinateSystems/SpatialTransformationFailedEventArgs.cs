using System;
using GARRINIX.Positioning;

namespace GARRINIX.CoordinateSystems
{
    /// <summary>
    /// A received position could not be transformed: the original event and the two SRIDs of the
    /// failed transformation.
    /// </summary>
    public class SpatialTransformationFailedEventArgs : EventArgs
    {
        public SpatialTransformationFailedEventArgs(GnssPositionReceivedEventArgs positionReceived, int fromSrid, int toSrid)
        {
            PositionReceived = positionReceived;
            FromSrid = fromSrid;
            ToSrid = toSrid;
        }

        public GnssPositionReceivedEventArgs PositionReceived { get; }

        public int FromSrid { get; }

        public int ToSrid { get; }
    }
}
