/*
 * Maps the fields of a GNS sentence by position into a time, raw latitude and longitude text,
 * hemisphere indicators, a per-constellation mode, a satellite count, HDOP, altitude and
 * differential-correction data. The time is stored through the UtcTime member of the
 * NmeaTimeString base. Numeric fields land in nullable properties, so a field that is absent
 * leaves its property null.
 */
using System;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public class NmeaStringGns : NmeaTimeString
    {
        public NmeaStringGns(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public double? AgeOfDiffCorr { get; private set; }

        public double? AntennaAltitude { get; private set; }

        public int? DiffRefStationId { get; private set; }

        public Direction EastWestIndicator { get; private set; }

        public char? GlonassMode { get; private set; }

        public char? GpsMode { get; set; }

        public double? Hdop { get; private set; }
        public string Latitude { get; private set; }

        public string Longitude { get; private set; }

        public Direction NorthSouthIndicator { get; private set; }

        public string RawMode { get; private set; }

        public int? SatsInPosition { get; private set; }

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

                    case 1:

                        Latitude = item.Data.ToString();

                        break;

                    case 2:

                        NorthSouthIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 3:

                        Longitude = item.Data.ToString();

                        break;

                    case 4:

                        EastWestIndicator = item.Data.ParseNmeaDirection();

                        break;

                    case 5:

                        // The mode field holds one letter per constellation. For "AN", GpsMode is
                        // 'A', GlonassMode is 'N' and RawMode is "AN". A one-letter field sets
                        // only GpsMode, and an empty field leaves all three null.
                        if (!item.Data.IsEmpty)
                        {
                            if (item.Data.Length > 0)
                            {
                                GpsMode = item.Data[0];
                            }

                            if (item.Data.Length >= 2)
                            {
                                GlonassMode = item.Data[1];
                            }

                            // RawMode keeps every letter, including any past the second that have
                            // no property of their own.
                            RawMode = item.Data.ToString();
                        }

                        break;

                    case 6:

                        SatsInPosition = item.Data.ParseNmeaInt();

                        break;

                    case 7:

                        Hdop = item.Data.ParseNmeaDouble();

                        break;

                    case 8:

                        // Altitude is stored as sent, with no unit conversion here.
                        AntennaAltitude = item.Data.ParseNmeaDouble();

                        break;

                    // Index 9 has no case, so that field is passed over and parsing resumes with
                    // the age of differential corrections at index 10.
                    case 10:

                        AgeOfDiffCorr = item.Data.ParseNmeaDouble();

                        break;

                    case 11:

                        DiffRefStationId = item.Data.ParseNmeaInt();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
