/*
 * Reads a GST sentence of error statistics: a UTC time kept through the NmeaTimeString base, then
 * seven nullable doubles. These are the RMS deviation, the error-ellipse axes and orientation, and
 * the latitude, longitude and altitude deviations. Each field maps to one property by its index,
 * so the case order matches the field order in the sentence.
 */
using System;

namespace GARRINIX.Nmea
{
    public class NmeaStringGst : NmeaTimeString
    {
        public NmeaStringGst(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        /// <summary>
        /// Every statistic stays null when its field is absent. Values are stored as parsed, with
        /// no scaling or unit conversion.
        /// </summary>
        public double? TotalRmsStandardDeviation { get; private set; }

        public double? SemiMajorAxisOfErrorEllipseStandardDeviation { get; private set; }

        public double? SemiMinorAxisOfErrorEllipseStandardDeviation { get; private set; }

        public double? SemiMajorAxisErrorOrientation { get; private set; }

        public double? LatitudeErrorStandardDeviation { get; private set; }

        public double? LongitudeErrorStandardDeviation { get; private set; }

        public double? AltitudeErrorStandardDeviation { get; private set; }

        #region ParseData

        /// <summary>
        /// Field 0 is the time, so the seven statistics sit at indices 1 through 7; indices past 7
        /// match no case and are ignored.
        /// </summary>
        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        UtcTime = item.Data.ParseNmeaUtcTime();

                        break;

                    case 1:

                        TotalRmsStandardDeviation = item.Data.ParseNmeaDouble();

                        break;

                    case 2:

                        SemiMajorAxisOfErrorEllipseStandardDeviation = item.Data.ParseNmeaDouble();

                        break;

                    case 3:

                        SemiMinorAxisOfErrorEllipseStandardDeviation = item.Data.ParseNmeaDouble();

                        break;

                    case 4:

                        SemiMajorAxisErrorOrientation = item.Data.ParseNmeaDouble();

                        break;

                    case 5:

                        LatitudeErrorStandardDeviation = item.Data.ParseNmeaDouble();

                        break;

                    case 6:

                        LongitudeErrorStandardDeviation = item.Data.ParseNmeaDouble();

                        break;

                    case 7:

                        AltitudeErrorStandardDeviation = item.Data.ParseNmeaDouble();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
