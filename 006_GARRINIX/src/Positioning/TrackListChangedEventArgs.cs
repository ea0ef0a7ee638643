/*
 * Carries the single position GnssPositionTracker just accepted, including the last received
 * position that Stop may add.
 */
using System;
using System.Collections.Immutable;

namespace GARRINIX.Positioning
{
    public class TrackListChangedEventArgs : EventArgs
    {
        public TrackListChangedEventArgs(GnssPosition added)
        {
            Added = added;
        }

        public GnssPosition Added { get; }
    }
}
