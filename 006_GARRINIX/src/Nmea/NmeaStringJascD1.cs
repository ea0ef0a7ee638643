/*
 * Reads a JASC D1 sentence into properties. Most fields are kept as their raw text, while the lock
 * flag, two bit error rates and the differential status are converted. ParseData stamps
 * LastUpdated before reading any field, and BestBitErrorRate is recomputed from the two rates on
 * each read.
 */
using System;

namespace GARRINIX.Nmea
{
    public class NmeaStringJascD1 : NmeaString
    {
        public NmeaStringJascD1(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public string AgcSignalStrength { get; private set; }

        public string ArmStatus { get; private set; }

        /// <summary>
        /// Returns the smaller rate: "12-7" gives 12 and 7, so the result is 7. If field 4 is just
        /// "12", BitErrorRate2 stays 0 on a new object and this returns 0.
        /// </summary>
        public int BestBitErrorRate => Math.Min(BitErrorRate1, BitErrorRate2);
        public int BitErrorRate1 { get; private set; }

        public int BitErrorRate2 { get; private set; }

        public string Dds { get; private set; }

        public int DiffStatus { get; private set; }

        public string Doppler { get; private set; }

        public bool DspLocked { get; private set; }

        public string DspStatus { get; private set; }

        public string FrequencyInMHz { get; private set; }

        public string GpsWeekNumber { get; private set; }

        public DateTime LastUpdated { get; set; }

        public string NavCondition { get; private set; }

        public string SecondOfGpsWeek { get; private set; }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            // This is local time from DateTime.Now, set on every parse even when no field is read.
            LastUpdated = DateTime.Now;

            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        SecondOfGpsWeek = item.Data.ToString();

                        break;

                    case 1:

                        GpsWeekNumber = item.Data.ToString();

                        break;

                    case 2:

                        FrequencyInMHz = item.Data.ToString();

                        break;

                    case 3:

                        // DspLocked is true when the field matches '1' and false otherwise; it has
                        // no null state.
                        DspLocked = item.Data.Matches('1');

                        break;

                    case 4:

                        // Field 4 carries both rates joined by '-'. Parts past the second are
                        // ignored, and a part that parses to null is stored as 0, so a zero rate
                        // and a missing one look the same.
                        foreach (var rate in item.Data.Split('-'))
                        {
                            switch (rate.Index)
                            {
                                case 0:

                                    BitErrorRate1 = rate.Data.ParseNmeaInt() ?? 0;

                                    break;

                                case 1:

                                    BitErrorRate2 = rate.Data.ParseNmeaInt() ?? 0;

                                    break;
                            }
                        }

                        break;

                    case 5:

                        AgcSignalStrength = item.Data.ToString();

                        break;

                    case 6:

                        Dds = item.Data.ToString();

                        break;

                    case 7:

                        Doppler = item.Data.ToString();

                        break;

                    case 8:

                        DspStatus = item.Data.ToString();

                        break;

                    case 9:

                        ArmStatus = item.Data.ToString();

                        break;

                    case 10:

                        // A null from the parser becomes 0, as with the rates.
                        DiffStatus = item.Data.ParseNmeaInt() ?? 0;

                        break;

                    case 11:

                        NavCondition = item.Data.ToString();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
