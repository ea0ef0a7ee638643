/*
 * Reads an RMC sentence into a UTC time (held through the NmeaTimeString base), raw latitude and
 * longitude text with hemisphere indicators, speed and course over ground, the date and the
 * magnetic variation. Time and date arrive in separate fields and are stored separately; nothing
 * here combines them.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public sealed class NmeaStringRmc : NmeaTimeString
    {
        public NmeaStringRmc(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public double? CourseOverGround { get; private set; }

        /// <summary>
        /// Date is not nullable, so if field 8 is absent it stays at default(DateTime).
        /// </summary>
        public DateTime Date { get; private set; }

        /// <summary>
        /// East/West indiciator.
        /// </summary>
        public Direction EastWestIndicator { get; private set; }

        public string Latitude { get; private set; }

        public string Longitude { get; private set; }

        public double? MagneticVariation { get; private set; }

        /// <summary>
        /// North/South indiciator.
        /// </summary>
        public Direction NorthSouthIndicator { get; private set; }

        public double? SpeedOverGround { get; private set; }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        UtcTime = item.Data.ParseNmeaUtcTime();

                        break;

                    // Index 1 has no case, so the field between the time and the latitude is
                    // passed over.
                    case 2:

                        Latitude = item.Data.ToString();

                        break;

                    case 3:

                        NorthSouthIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 4:

                        Longitude = item.Data.ToString();

                        break;

                    case 5:

                        EastWestIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 6:

                        // Speed and course are stored as parsed, with no unit conversion.
                        SpeedOverGround = item.Data.ParseNmeaDouble();

                        break;

                    case 7:

                        CourseOverGround = item.Data.ParseNmeaDouble();

                        break;

                    case 8:

                        Date = item.Data.ParseNmeaDateTime();

                        break;

                    case 9:
                        // Indices past 9 match no case, so this value is the number as written in
                        // field 9, with no hemisphere applied to its sign.
                        MagneticVariation = item.Data.ParseNmeaDouble();
                        break;
                }
            }
        }

        #endregion ParseData
    }
}
