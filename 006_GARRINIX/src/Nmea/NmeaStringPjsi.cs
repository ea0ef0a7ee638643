/*
 * Reads a PJSI sentence into a message type, a nullable UTC time, three battery integers and the
 * text of a sixth field kept as CheckSum. It derives from NmeaString rather than NmeaTimeString,
 * so it declares its own UtcTime.
 */
using System;

namespace GARRINIX.Nmea
{
    public class NmeaStringPjsi : NmeaString
    {
        public NmeaStringPjsi(RawNmeaString rawNmeaString) : base(rawNmeaString)
        {
        }

        public int BatteryId { get; private set; }

        public int BatteryPercentage { get; private set; }

        public int BatteryStatus { get; private set; }

        public string CheckSum { get; private set; }

        public string PelneroMsgType { get; private set; }

        public DateTime? UtcTime { get; private set; }

        #region ParseData

        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var item in nmeaComponents.SplitData())
            {
                switch (item.Index)
                {
                    case 0:

                        PelneroMsgType = item.Data.ToString();

                        break;

                    case 1:

                        UtcTime = item.Data.ParseNmeaUtcTime();

                        break;

                    case 2:

                        // Each battery value falls back to 0 when its field parses to null, so a
                        // missing field cannot be told apart from a real 0.
                        BatteryId = item.Data.ParseNmeaInt() ?? 0;

                        break;

                    case 3:

                        BatteryPercentage = item.Data.ParseNmeaInt() ?? 0;

                        break;

                    case 4:

                        BatteryStatus = item.Data.ParseNmeaInt() ?? 0;

                        break;

                    case 5:

                        // CheckSum is the field text as written; nothing here compares it with the
                        // sentence.
                        CheckSum = item.Data.ToString();

                        break;
                }
            }
        }

        #endregion ParseData
    }
}
