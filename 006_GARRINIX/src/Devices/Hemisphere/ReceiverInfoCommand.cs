/*
 * Parses the reply to the JI query into receiver identity fields, handling one field per
 * OnFieldParsed call and keeping a comma-joined copy of every field for ResponseString. Fields 0
 * to 7 map in order to serial number, fleet number, hardware version, production date,
 * subscription begin and expire codes, software version and DSP version.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class ReceiverInfoCommand : HemisphereAsciiCommand
    {
        public const string ID = "JI";
        private const string ProductionDateParseFormat = "ddMMyyyy";
        /// <summary>
        /// Grows with each field parsed, including rejected ones, and is not cleared in this class,
        /// so a reused instance keeps appending to the old text.
        /// </summary>
        private readonly StringBuilder _replyBuilder = new StringBuilder();

        public string DspVersion { get; private set; }

        public int FleetNumber { get; private set; }

        /// <summary>
        /// ProductionDateCode uses the D format, the long date pattern of the current culture, so
        /// this text varies with culture.
        /// </summary>
        public string FullResponse => $"SerialNumber: {SerialNumber}, FleetNumber: {FleetNumber}, HardwareVersion: {HardwareVersion}, " +
                                      $"ProductionDateCode: {ProductionDateCode:D}, SubscriptionBeginDateCode: {SubscriptionBeginDateCode}, " +
                                      $"SubscriptionExpireDateCode: {SubscriptionExpireDateCode}, SoftwareVersionNumber: {SoftwareVersionNumber}, DspVersion: {DspVersion}";

        public string HardwareVersion { get; private set; }

        public DateTime ProductionDateCode { get; private set; }

        /// <summary>
        /// Drops the trailing comma left by the last Append; for example, fields 123 and 7 give
        /// $&gt;JI,123,7. With no field parsed, Length is 0 and Remove(-1) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override string ResponseString => "$>JI," + _replyBuilder.ToString().Remove(_replyBuilder.Length - 1);

        public string SerialNumber { get; private set; }

        public string SoftwareVersionNumber { get; private set; }

        public string SubscriptionBeginDateCode { get; private set; }

        public string SubscriptionExpireDateCode { get; private set; }

        protected internal ReceiverInfoCommand() : base("JI", "$JI\r\n")
        {
        }

        /// <summary>
        /// Each field is appended to the reply text before its check, and the result is false
        /// whenever that check fails.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            _replyBuilder.Append(fieldData);
            _replyBuilder.Append(",");

            switch (fieldIndex)
            {
                case 0:
                    SerialNumber = fieldData;
                    return !string.IsNullOrEmpty(SerialNumber);

                case 1:
                    // The fleet number must parse as an int in the current culture; for example,
                    // 12 gives 12, while an empty or non-numeric field fails.
                    if (!int.TryParse(fieldData, out int number))
                    {
                        return false;
                    }

                    FleetNumber = number;
                    return true;

                case 2:
                    HardwareVersion = fieldData;
                    return !string.IsNullOrEmpty(HardwareVersion);

                case 3:
                    // The production date must be exactly two-digit day, two-digit month and
                    // four-digit year, read with the invariant culture and as UTC.
                    if (!DateTime.TryParseExact(fieldData, ProductionDateParseFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime date))
                    {
                        return false;
                    }

                    ProductionDateCode = date;
                    return true;

                // The subscription codes are stored as raw text and accepted even when empty.
                case 4:
                    SubscriptionBeginDateCode = fieldData;
                    return true;

                case 5:
                    SubscriptionExpireDateCode = fieldData;
                    return true;

                case 6:
                    SoftwareVersionNumber = fieldData;
                    return !string.IsNullOrEmpty(SoftwareVersionNumber);

                case 7:
                    DspVersion = fieldData;
                    return !string.IsNullOrEmpty(DspVersion);

                // Any field after the eighth is rejected.
                default:
                    return false;
            }
        }
    }
}
