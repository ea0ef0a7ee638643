/*
 * Turns a GSA sentence into the satellite selection mode, the fix type, the list of satellite ids
 * used in the fix, and three dilution-of-precision values. The constructor creates the id list,
 * and ParseData appends to it as it walks the fields in index order. SatellitesInUse returns that
 * same list.
 */
using System.Collections.Generic;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    public sealed class NmeaStringGsa : NmeaString
    {
        public NmeaStringGsa(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
            SatellitesInUse = new List<int>();
        }

        /// <summary>
        /// Horizontal Dilution of Precision.
        /// </summary>
        public double? Hdop { get; private set; }

        /// <summary>
        /// Mode 1.
        /// </summary>
        public SatelliteSelection Mode1 { get; private set; }

        /// <summary>
        /// Mode 2.
        /// </summary>
        public FixType FixType { get; private set; }

        /// <summary>
        /// Position Dilution of Precision.
        /// </summary>
        public double? Pdop { get; private set; }

        /// <summary>
        /// Vertical Dilution of Precision.
        /// </summary>
        public double? Vdop { get; private set; }

        /// <summary>
        /// Gets a list of the satellite id's used in the fix.
        /// </summary>
        public IList<int> SatellitesInUse
        {
            get;
        }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        Mode1 = item.Data.ParseMode1();

                        break;

                    case 1:

                        FixType = item.Data.ParseMode2();

                        break;

                    // Indices 2 through 13 are the twelve id slots. Slots that parse to null and
                    // ids of 0 are dropped, so ids 4, 17 and 0 add only 4 and 17. Repeated ids are
                    // not filtered.
                    case >= 2 and <= 13:

                        var satelliteId = item.Data.ParseNmeaInt();
                        if (satelliteId == null)
                        {
                            // Continue moves straight to the next field; inside this switch it has
                            // the same effect as break.
                            continue;
                        }

                        if (satelliteId == 0)
                        {
                            continue;
                        }

                        SatellitesInUse.Add(satelliteId.Value);

                        break;

                    case 14:

                        // The field order is PDOP, HDOP, VDOP, which differs from the order in
                        // which the properties are declared above.
                        Pdop = item.Data.ParseNmeaDouble();

                        break;

                    case 15:

                        Hdop = item.Data.ParseNmeaDouble();

                        break;

                    case 16:

                        Vdop = item.Data.ParseNmeaDouble();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
