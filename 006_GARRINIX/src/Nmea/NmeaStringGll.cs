/*
 * Reads the comma-separated data fields of a GLL sentence, by position, into latitude, longitude,
 * their hemisphere indicators and a UTC time held through the NmeaTimeString base.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public sealed class NmeaStringGll : NmeaTimeString
    {
        public NmeaStringGll(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public Direction EastWestIndicator { get; private set; }

        public string Latitude { get; private set; }

        public string Longitude { get; private set; }

        public Direction NorthSouthIndicator { get; private set; }

        #region ParseData

        /// <summary>
        /// The field order is latitude, N/S, longitude, E/W, then time, so time comes last here,
        /// unlike in the GNS and RMC parsers. Fields past index 4 are ignored, and a missing field
        /// leaves its property at its default.
        /// </summary>
        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        // Latitude is kept as the raw field text and is not converted to degrees.
                        Latitude = item.Data.ToString();

                        break;

                    case 1:

                        NorthSouthIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 2:

                        Longitude = item.Data.ToString();

                        break;

                    case 3:

                        EastWestIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 4:

                        UtcTime = item.Data.ParseNmeaUtcTime();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
