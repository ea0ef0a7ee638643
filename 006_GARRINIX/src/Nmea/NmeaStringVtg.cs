/*
 * Reads a VTG sentence into the true and magnetic course, the speed in knots and in kilometres per
 * hour, and a fix quality taken from the mode letter. The values sit at even indices 0, 2, 4, 6
 * and 8; the odd indices between them are not read.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public sealed class NmeaStringVtg : NmeaString
    {
        public NmeaStringVtg(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public FixQuality FixQuality { get; private set; }

        public double? MagneticCourse { get; private set; }

        /// <summary>
        /// Both speeds are stored as parsed. Neither is derived from the other, so either may be
        /// null on its own.
        /// </summary>
        public double? MetricSpeed { get; private set; }

        /// <summary>
        /// Nautical Miles Per Hour.
        /// </summary>
        public double? NauticalSpeed { get; private set; }

        public double? TrueCourse { get; private set; }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        TrueCourse = item.Data.ParseNmeaDouble();

                        break;

                    case 2:
                        MagneticCourse = item.Data.ParseNmeaDouble();
                        break;

                    case 4:

                        NauticalSpeed = item.Data.ParseNmeaDouble();

                        break;

                    case 6:

                        MetricSpeed = item.Data.ParseNmeaDouble();

                        break;

                    case 8:
                        // The mode indicator maps to a fix quality as the GNS mode does; an empty
                        // field or 'N' (not valid) gives Invalid.
                        FixQuality = item.Data.IsEmpty ? FixQuality.Invalid : item.Data[0] switch
                        {
                            'A' => FixQuality.GPS,
                            'D' => FixQuality.DGPS,
                            'R' => FixQuality.RTK,
                            'F' => FixQuality.RTKFloat,
                            'E' => FixQuality.DeadReckoning,
                            'M' => FixQuality.Manual,
                            'S' => FixQuality.Simulation,
                            'P' => FixQuality.PPS,
                            _ => FixQuality.Invalid,
                        };
                        break;
                }
            }
        }

        #endregion ParseData
    }
}
