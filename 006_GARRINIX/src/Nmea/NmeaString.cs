/*
 * Recognises NMEA sentences, checks their framing and checksum, and turns them into typed objects.
 * TryParseString tests the text's shape with IsNmeaString and requires a checksum unless
 * IsNmeaString sets skipChecksum. It then uses IsMatchingStringType and GetMatchingMessage to pick
 * a subclass by message code, and lets that subclass's ParseData fill its properties from the
 * split fields. Codes without a subclass become GenericNmeaString, which is returned unparsed.
 * NmeaTimeString adds the UtcTime that the GBS and GGA parsers set from their first data field.
 */
using GARRINIX.Devices;
using GARRINIX.Positioning;
using GARRINIX.Properties;
using System;
using System.Globalization;
using System.Linq;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///  An abstract base class for NMEA strings that carry a UTC time.
    /// </summary>
    public abstract class NmeaTimeString : NmeaString
    {
        /// <summary>
        ///  Gets the UTC time in the NMEA string.
        /// </summary>
        public DateTime? UtcTime { get; protected set; }

        /// <summary>
        ///  Initializes a new <see cref="NmeaTimeString"/> from a given string.
        /// </summary>
        /// <param name="rawNmeaString"></param>
        protected NmeaTimeString(RawNmeaString rawNmeaString)
            : base(rawNmeaString)
        { }
    }

    /// <summary>
    ///  An object for a general NMEA string. May wrap any applicable NmeaString
    ///  derivatives.
    /// </summary>
    public abstract class NmeaString
    {
        protected NmeaString(RawNmeaString rawNmeaString)
        {
            RawString = rawNmeaString;
            // The message source is built once here from the same raw string. Reassigning
            // RawString later through its internal setter does not rebuild NmeaMessageSource.
            NmeaMessageSource = new NmeaMessageSource(rawNmeaString);
        }

        public NmeaMessageSource NmeaMessageSource { get; }

        /// <summary>
        ///  Gets the raw NMEA string as configured by the current Source property value.
        /// </summary>
        public RawNmeaString RawString { get; internal set; }

        /// <summary>
        /// Extracts the address field between the '$' and the first comma, then drops a leading
        /// "GP" talker code in any letter case. Slice's second argument is a length. For
        /// "$GPGGA,...", startIndex is 0 and the comma is at 6, so Slice(1, 5) yields "GPGGA", and
        /// stripping "GP" leaves "GGA". With no comma, everything after the '$' is used.
        /// </summary>
        public static ReadOnlySpan<char> GetMessage(ReadOnlySpan<char> nmeaString)
        {
            // A default span (no storage, length zero) yields default rather than being searched.
            if (nmeaString == default)
            {
                return default;
            }

            int startIndex = nmeaString.IndexOf('$');
            int commaIndex = nmeaString.IndexOf(',');
            int endIndex = commaIndex > -1 ? commaIndex - 1 : nmeaString.Length - 1;

            ReadOnlySpan<char> matchString = nmeaString.Slice(startIndex + 1, endIndex);

            // Only the "GP" talker is stripped; addresses such as "GNGGA" or "GLGSV" come back
            // with their two-letter prefix intact.
            if (matchString.StartsWith("GP".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return matchString.Slice(2);

            return matchString.Slice(0);
        }


        /// <summary>
        /// Compares the two hex digits at the very end of the span with the XOR from
        /// CalculateChecksum. The span must therefore end with the checksum, with no trailing CR or
        /// LF, and be at least two characters long for the slice.
        /// </summary>
        public static bool HasValidChecksum(ReadOnlySpan<char> nmeaString)
        {
            ReadOnlySpan<char> checksumSlice = nmeaString.Slice(nmeaString.Length - 2);

            if (!int.TryParse(
                checksumSlice,
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out int checksum))
            {
                // Non-hex final characters raise ArgumentException rather than giving false, so
                // callers must catch it.
                throw new ArgumentException(Resources.NmeaString_ChecksumCannotBeParsed);
            }

            // For "$AB*03", 'A' (0x41) XOR 'B' (0x42) is 0x03, which equals the parsed 3, so the
            // result is true.
            int calculatedChecksum = CalculateChecksum(in nmeaString);

            if (calculatedChecksum != checksum)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts three shapes, tested in this order: a standard sentence, a proprietary "$P"
        /// sentence and "$RD1" text. Only the last sets skipChecksum. This checks framing only and
        /// computes no checksum.
        /// </summary>
        public static bool IsNmeaString(ReadOnlySpan<char> nmeaString, out bool skipChecksum)
        {
            skipChecksum = false;

            if (nmeaString.IsEmpty)
            {
                return false;
            }

            //This conditional filters out strings which would lead to parsing issues later.
            bool isAtlasNmeaStandardMessage =
                    nmeaString.StartsWith("$".AsSpan()) &&
                    nmeaString.IndexOf(',') == 6 &&
                    (nmeaString.IndexOf('*') == nmeaString.Length - 3 ||
                     nmeaString.IndexOf('*') == nmeaString.Length - 4);

            // Standard form is '$', a five-character address whose first comma sits at index 6,
            // and the first '*' three or four characters from the end. In "$GPGGA,...*4F" the '*'
            // is at Length - 3.
            if (isAtlasNmeaStandardMessage)
            {
                return true;
            }

            // Proprietary addresses may be any length, so the comma position is not checked, but
            // the '*' must be exactly three characters from the end.
            bool isAtlasNmeaProprietaryMessage =
                nmeaString.StartsWith("$P".AsSpan()) &&
                nmeaString.IndexOf('*') == nmeaString.Length - 3;

            if (isAtlasNmeaProprietaryMessage)
            {
                return true;
            }

            // RD1 text passes without any comma or '*' check, and skipChecksum tells
            // TryParseString not to demand a checksum. A "$RD1" string that already matched one of
            // the forms above returns with skipChecksum still false.
            if (nmeaString.StartsWith("$RD1".AsSpan()))
            {
                skipChecksum = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses against the base type, so any well-framed sentence succeeds: known codes come
        /// back as their subclass and others as GenericNmeaString.
        /// </summary>
        public static bool TryParseString(
            RawNmeaString rawNmeaString,
            out NmeaString parsedNmeaString)
        {
            return TryParseString<NmeaString>(rawNmeaString, out parsedNmeaString);
        }

        /// <summary>
        /// Returns false with a null result for bad framing, a missing checksum, a code that does
        /// not fit T, or an exception from ParseData. Asking for a specific type such as
        /// NmeaStringGga succeeds only for that code. NmeaString accepts every code.
        /// GenericNmeaString wraps any well-framed sentence without parsing it.
        /// </summary>
        public static bool TryParseString<T>(
            RawNmeaString rawNmeaString,
            out T parsedString)
            where T : NmeaString
        {
            RawNmeaStringComponents components = rawNmeaString.GetComponents();

            if (!IsNmeaString(components.FullString, out bool skipChecksum))
            {
                parsedString = null;
                return false;
            }

            NmeaString ntString;

            // Only the presence of a checksum is required at this step. Text that IsNmeaString
            // flagged with skipChecksum is exempt.
            if (!components.Checksum.HasValue && !skipChecksum)
            {
                parsedString = null;
                return false;
            }

            ReadOnlySpan<char> message = components.Message;

            // IsMatchingStringType is always true for T = NmeaString, so only narrower types reach
            // this branch. For example, T = GenericNmeaString with a "GGA" message lands here and
            // is wrapped generically, while T = NmeaStringGll with "GGA" fails.
            if (!IsMatchingStringType<T>(message))
            {
                if (typeof(T) == typeof(NmeaString) ||
                    typeof(T) == typeof(GenericNmeaString))
                {
                    if (IsNmeaString(components.FullString, out _))
                    {
                        GenericNmeaString genericNtString = new GenericNmeaString(rawNmeaString);
                        parsedString = genericNtString as T;
                        return true;
                    }
                }

                parsedString = null;
                return false;
            }

            // GetMatchingMessage maps the span to one of the case literals, or to string.Empty for
            // any other code, which falls through to default.
            switch (GetMatchingMessage(components.Message))
            {
                case "GGA":
                    ntString = new NmeaStringGga(rawNmeaString);
                    break;

                case "GLL":
                    ntString = new NmeaStringGll(rawNmeaString);
                    break;

                case "VTG":
                    ntString = new NmeaStringVtg(rawNmeaString);
                    break;

                case "RMC":
                    ntString = new NmeaStringRmc(rawNmeaString);
                    break;

                case "GSA":
                    ntString = new NmeaStringGsa(rawNmeaString);
                    break;

                case "GSV":
                    ntString = new NmeaStringGsv(rawNmeaString);
                    break;

                case "GBS":
                    ntString = new NmeaStringGbs(rawNmeaString);
                    break;

                case "GST":
                    ntString = new NmeaStringGst(rawNmeaString);
                    break;

                case "RRE":
                    ntString = new NmeaStringRre(rawNmeaString);
                    break;

                case "GNS":
                    ntString = new NmeaStringGns(rawNmeaString);
                    break;

                case "PJSI":
                    ntString = new NmeaStringPjsi(rawNmeaString);
                    break;

                case "RD1":
                    ntString = new NmeaStringJascD1(rawNmeaString);
                    break;

                // Reached for codes with no parser, such as ZDA. These are returned before the
                // ParseData step, which GenericNmeaString would reject.
                default:
                    if (typeof(T) == typeof(NmeaString) ||
                        typeof(T) == typeof(GenericNmeaString))
                    {
                        ntString = new GenericNmeaString(rawNmeaString);
                        parsedString = ntString as T;
                        return true;
                    }

                    parsedString = null;
                    return false;
            }

            // Any exception from a subclass parser is caught and turned into a false result with a
            // null output, so malformed field data does not escape TryParseString.
            try
            {
                ntString.ParseData(components);
                parsedString = ntString as T;
                return true;
            }
            catch
            {
                parsedString = null;
                return false;
            }
        }

        /// <summary>
        /// XORs every character except '$' and stops at the first '*', so only the text between
        /// them counts. Without a '*', the whole span is folded in. Every '$' is skipped, not only
        /// the leading one. Convert.ToByte throws OverflowException for characters above U+00FF.
        /// </summary>
        public static int CalculateChecksum(in ReadOnlySpan<char> nmeaString)
        {
            int checksum = 0;

            foreach (char c in nmeaString)
            {
                switch (c)
                {
                    case '$':
                        break;

                    case '*':
                        return checksum;

                    default:
                        {
                            checksum ^= Convert.ToByte(c);
                            break;
                        }
                }
            }

            return checksum;
        }

        /// <summary>
        /// Matches ordinally and case-sensitively against the codes that have parsers. Returning
        /// the literal lets TryParseString switch on a string. "ZDA" and any other code give
        /// string.Empty.
        /// </summary>
        public static string GetMatchingMessage(in ReadOnlySpan<char> message)
        {
            if ("GGA".AsSpan().SequenceEqual(message))
            {
                return "GGA";
            }

            if ("GLL".AsSpan().SequenceEqual(message))
            {
                return "GLL";
            }

            if ("VTG".AsSpan().SequenceEqual(message))
            {
                return "VTG";
            }

            if ("RMC".AsSpan().SequenceEqual(message))
            {
                return "RMC";
            }

            if ("GSA".AsSpan().SequenceEqual(message))
            {
                return "GSA";
            }

            if ("GSV".AsSpan().SequenceEqual(message))
            {
                return "GSV";
            }

            if ("GBS".AsSpan().SequenceEqual(message))
            {
                return "GBS";
            }

            if ("RRE".AsSpan().SequenceEqual(message))
            {
                return "RRE";
            }

            if ("GST".AsSpan().SequenceEqual(message))
            {
                return "GST";
            }

            if ("GNS".AsSpan().SequenceEqual(message))
            {
                return "GNS";
            }

            if ("PJSI".AsSpan().SequenceEqual(message))
            {
                return "PJSI";
            }

            if ("RD1".AsSpan().SequenceEqual(message))
            {
                return "RD1";
            }

            return string.Empty;
        }

        /// <summary>
        /// Decides whether a message code may be returned as T. NmeaString accepts every code, each
        /// known code accepts its own subclass, and any other code accepts only GenericNmeaString.
        /// </summary>
        public static bool IsMatchingStringType<T>(in ReadOnlySpan<char> message) where T : NmeaString
        {
            Type t = typeof(T);

            if (t == typeof(NmeaString))
            {
                return true;
            }

            if ("GGA".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGga) || t == typeof(NmeaString);
            }

            if ("GLL".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGll) || t == typeof(NmeaString);
            }

            if ("VTG".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringVtg) || t == typeof(NmeaString);
            }

            if ("RMC".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringRmc) || t == typeof(NmeaString);
            }

            if ("GSA".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGsa) || t == typeof(NmeaString);
            }

            if ("GSV".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGsv) || t == typeof(NmeaString);
            }

            if ("GBS".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGbs) || t == typeof(NmeaString);
            }

            if ("RRE".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringRre) || t == typeof(NmeaString);
            }

            if ("GST".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGst) || t == typeof(NmeaString);
            }

            if ("GNS".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringGns) || t == typeof(NmeaString);
            }

            if ("PJSI".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringPjsi) || t == typeof(NmeaString);
            }

            if ("RD1".AsSpan().SequenceEqual(message))
            {
                return t == typeof(NmeaStringJascD1) || t == typeof(NmeaString);
            }

            // Unknown codes, ZDA included, fit only the generic wrapper.
            return t == typeof(GenericNmeaString) || t == typeof(NmeaString);
        }

        /// <summary>
        /// Reads the UTC time directly from the text for the five codes listed below, without
        /// building a typed object; all other codes give false and a default timestamp.
        /// </summary>
        public static bool TryGetTimeStamp(RawNmeaString rawNmeaString, out DateTime timeStamp)
        {
            RawNmeaStringComponents components = rawNmeaString.GetComponents();

            if (components.Message.SequenceEqual("GGA".AsSpan()) ||
                components.Message.SequenceEqual("RMC".AsSpan()) ||
                components.Message.SequenceEqual("ZDA".AsSpan()) ||
                components.Message.SequenceEqual("GNS".AsSpan()) ||
                components.Message.SequenceEqual("GBS".AsSpan()))
            {
                // Assumes a five-character address, so the time field begins at index 7 and is
                // taken as nine characters. For "$GPGGA,123519.00,..." the slice is "123519.00".
                // Strings shorter than 17 characters are rejected first, so Slice(7, 9) stays in
                // range.
                DateTime? dt = components.FullString == null || components.FullString.IsEmpty || components.FullString.Length < 17
                    ? default
                    : components.FullString.Slice(7, 9).ParseNmeaUtcTime();

                // A time the parser cannot read is reported as false rather than as a default
                // timestamp.
                if (!dt.HasValue)
                {
                    timeStamp = default;
                    return false;
                }

                timeStamp = dt.Value;
                return true;
            }

            timeStamp = default;
            return false;
        }

        /// <summary>
        /// Lists the codes with parsers plus ZDA. With T = NmeaString, a ZDA sentence comes back as
        /// GenericNmeaString with no fields parsed.
        /// </summary>
        public static bool CanProcessMessage(ReadOnlySpan<char> message)
        {
            return
                message.SequenceEqual("GGA".AsSpan()) ||
                message.SequenceEqual("GBS".AsSpan()) ||
                message.SequenceEqual("GLL".AsSpan()) ||
                message.SequenceEqual("GNS".AsSpan()) ||
                message.SequenceEqual("GSA".AsSpan()) ||
                message.SequenceEqual("GSV".AsSpan()) ||
                message.SequenceEqual("RMC".AsSpan()) ||
                message.SequenceEqual("VTG".AsSpan()) ||
                message.SequenceEqual("ZDA".AsSpan()) ||
                message.SequenceEqual("RRE".AsSpan()) ||
                message.SequenceEqual("GST".AsSpan()) ||
                message.SequenceEqual("PJSI".AsSpan()) ||
                message.SequenceEqual("RD1".AsSpan());
        }

        /// <summary>
        /// Shows the raw sentence held in RawString, not the parsed fields.
        /// </summary>
        public override string ToString()
        {
            return RawString.ToString();
        }

        /// <summary>
        /// TryParseString calls this once, after construction, with the components it has already
        /// split. Subclasses fill their properties from SplitData and may throw; TryParseString
        /// reports a throw as a false result.
        /// </summary>
        protected abstract void ParseData(in RawNmeaStringComponents nmeaComponents);
    }

    /// <summary>
    ///  A placeholder for data from unknown NMEA message types.
    /// </summary>
    public class GenericNmeaString : NmeaString
    {
        public GenericNmeaString(RawNmeaString rawNmeaString)
            : base(rawNmeaString)
        { }

        /// <summary>
        /// TryParseString returns generic wrappers before its ParseData step, so that path never
        /// reaches this; a call from anywhere else fails.
        /// </summary>
        protected override void ParseData(in RawNmeaStringComponents components)
        {
            throw new InvalidOperationException();
        }
    }

    public class NmeaStringGbs : NmeaTimeString
    {
        public NmeaStringGbs(RawNmeaString rawNmeaString)
            : base(rawNmeaString)
        { }

        public double? AltitudeErrorEstimation { get; private set; }

        public double? LatitudeErrorEstimation { get; private set; }

        public double? LongitudeErrorEstimation { get; private set; }

        public double? MeasurementErrorEstimate { get; private set; }

        public int? PrnOfFailedSatellite { get; private set; }

        public double? StandardDeviationOfPosition { get; private set; }

        /// <summary>
        /// Index 0 is the UTC time, indices 1 to 3 the latitude, longitude and altitude error
        /// estimates, 4 the failed satellite's PRN, and 5 and 6 the last two estimates. Later
        /// indices are ignored, and absent fields leave their property null.
        /// </summary>
        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var field in nmeaComponents.SplitData())
            {
                ReadOnlySpan<char> data = field.Data;
                switch (field.Index)
                {
                    case 0:
                        UtcTime = data.ParseNmeaUtcTime();
                        break;
                    case 1:
                        LatitudeErrorEstimation = data.ParseNmeaDouble();
                        break;
                    case 2:
                        LongitudeErrorEstimation = data.ParseNmeaDouble();
                        break;
                    case 3:
                        AltitudeErrorEstimation = data.ParseNmeaDouble();
                        break;
                    case 4:
                        PrnOfFailedSatellite = data.ParseNmeaInt();
                        break;
                    case 5:
                        MeasurementErrorEstimate = data.ParseNmeaDouble();
                        break;
                    case 6:
                        StandardDeviationOfPosition = data.ParseNmeaDouble();
                        break;
                    default:
                        break;
                }
            }
        }
    }

    public class NmeaStringGga : NmeaTimeString
    {
        public NmeaStringGga(RawNmeaString rawNmeaString)
            : base(rawNmeaString)
        { }

        public double? AgeOfDiffCorr { get; private set; }

        public int? DiffRefStationId { get; private set; }

        public Direction EastWestIndicator { get; private set; }

        public double? GeoidSeparation { get; private set; }

        public NmeaUnit GeoidSeparationUnits { get; private set; }

        public double? Hdop { get; private set; }

        public string Latitude { get; private set; }

        public string Longitude { get; private set; }

        public double MslAltitude { get; private set; }

        public NmeaUnit MslAltitudeUnits { get; private set; }

        public Direction NorthSouthIndicator { get; private set; }

        public FixQuality FixQuality { get; private set; }

        public int? SatelitesUsed { get; private set; }

        /// <summary>
        /// Fields 0 to 13 run from time through position, fix quality, satellite count, HDOP,
        /// altitude, geoid separation and differential data. Indices past 13 are ignored.
        /// </summary>
        protected override void ParseData(in RawNmeaStringComponents nmeaComponents)
        {
            foreach (var field in nmeaComponents.SplitData())
            {
                ReadOnlySpan<char> data = field.Data;
                switch (field.Index)
                {
                    case 0:
                        UtcTime = data.ParseNmeaUtcTime();
                        break;
                    case 1:
                        Latitude = data.ToString(); //leave as string because format is mix of ints and doubles
                        break;
                    case 2:
                        NorthSouthIndicator = data.ParseNmeaDirection();
                        break;
                    case 3:
                        Longitude = data.ToString(); //leave as string because format is mix of ints and doubles
                        break;
                    case 4:
                        EastWestIndicator = data.ParseNmeaDirection();
                        break;
                    case 5:
                        FixQuality = data.ParseFixQuality();
                        break;
                    case 6:
                        SatelitesUsed = data.ParseNmeaInt();
                        break;
                    case 7:
                        Hdop = data.ParseNmeaDouble();
                        break;
                    case 8:
                        // MslAltitude is not nullable, so an empty altitude field is stored as 0
                        // and cannot be told apart from a true zero reading.
                        MslAltitude = data.ParseNmeaDouble() ?? 0;
                        break;
                    case 9:
                        MslAltitudeUnits = data.ParseNmeaUnit();
                        break;
                    case 10:
                        GeoidSeparation = data.ParseNmeaDouble();
                        break;
                    case 11:
                        GeoidSeparationUnits = data.ParseNmeaUnit();
                        break;
                    case 12:
                        AgeOfDiffCorr = data.ParseNmeaDouble();
                        break;
                    case 13:
                        DiffRefStationId = data.ParseNmeaInt();
                        break;
                    default:
                        break;
                }
            }
        }
    }

}
