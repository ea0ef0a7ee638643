/*
 * Event arguments carrying a fix quality and fix type, both set in the constructor and read-only
 * afterwards.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Devices {
    public class GnssFixQualityChangedEventArgs : EventArgs {
        public GnssFixQualityChangedEventArgs(FixQuality fixQuality, FixType fixType) {
            FixQuality = fixQuality;
            FixType = fixType;
        }

        public FixQuality FixQuality { get; }

        public FixType FixType { get; }
    }
}
