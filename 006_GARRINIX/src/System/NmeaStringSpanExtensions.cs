/*
 * Extension parsers that turn single NMEA sentence fields, given as character spans, into typed
 * values: fix quality, satellite mode, fix type, units, direction, numbers, checksum, date and UTC
 * time. Text fields map to an enum by exact, case-sensitive match and fall back to a default or
 * Unknown member. Numeric parsers use the invariant culture and return null for empty or
 * whitespace-only input. Times go through InternalGetUtcTime, which tries four fixed formats,
 * retries after the first comma, and finally splits on '.' by hand. ParseNmeaUtcTime then moves
 * the result onto today's UTC date.
 */
using System.Globalization;
using GARRINIX.Nmea;
using GARRINIX.Positioning;

namespace System;

public static class NmeaStringSpanExtensions
{
    /// <summary>
    /// Tried in this order: two fraction digits, one, three, then none.
    /// </summary>
    private const string _utcTimeStampFormat1 = "HHmmss.ff";
    private const string _utcTimeStampFormat2 = "HHmmss.f";
    private const string _utcTimeStampFormat3 = "HHmmss.fff";
    private const string _utcTimeStampFormat4 = "HHmmss";
    private const string _nmeaEast = "E";
    private const string _nmeaWest = "W";
    private const string _nmeaNorth = "N";
    private const string _nmeaSouth = "S";
    private const string _meterUnit = "M";
    private const string _feetUnit = "F";
    private const string _mode1Manual = "M";
    private const string _fixNotAvailable = "1";
    private const string _fix2D = "2";
    private const string _fix3D = "3";

    /// <summary>
    /// Splits a field list at each separator, keeping empty fields (see StringSpanSplitter).
    /// </summary>
    public static StringSpanSplitter Split(this ReadOnlySpan<char> span, char separator) => new StringSpanSplitter(span, separator);

    /// <summary>
    /// True only when the field is exactly the one character.
    /// </summary>
    public static bool Matches(this ReadOnlySpan<char> field, char value) => field.Length == 1 && field[0] == value;

    /// <summary>
    /// An empty or unparsable field gives 0. Enum.ToObject accepts any integer, even one with no
    /// named FixQuality member.
    /// </summary>
    public static FixQuality ParseFixQuality(
        this in ReadOnlySpan<char> fixIndicatorString)
    {
        return (FixQuality)Enum.ToObject(
            typeof(FixQuality),
            fixIndicatorString.ParseNmeaInt() ?? 0);
    }

    public static SatelliteSelection ParseMode1(this in ReadOnlySpan<char> mode1String)
    {
        // Only exactly "M" means manual. Any other text, including an empty field, gives
        // Automatic.
        return mode1String.SequenceEqual(_mode1Manual.AsSpan())
            ? SatelliteSelection.Manual
            : SatelliteSelection.Automatic;
    }

    public static FixType ParseMode2(this in ReadOnlySpan<char> mode2String)
    {
        if (mode2String.SequenceEqual(_fixNotAvailable.AsSpan()))
        {
            return FixType.NotAvailable;
        }

        if (mode2String.SequenceEqual(_fix2D.AsSpan()))
        {
            return FixType.TwoDimensional;
        }

        if (mode2String.SequenceEqual(_fix3D.AsSpan()))
        {
            return FixType.ThreeDimensional;
        }

        return FixType.Unknown;
    }

    public static NmeaUnit ParseNmeaUnit(
        this in ReadOnlySpan<char> unitString)
    {
        if (unitString.SequenceEqual(_meterUnit.AsSpan()))
        {
            return NmeaUnit.Meters;
        }

        if (unitString.SequenceEqual(_feetUnit.AsSpan()))
        {
            return NmeaUnit.Feet;
        }

        return NmeaUnit.Unknown;
    }

    /// <summary>
    /// Trailing whitespace is ignored, so "12.5 " gives 12.5. NumberStyles.Any also accepts signs,
    /// thousands separators and exponents. Unparsable text returns null through default.
    /// </summary>
    public static double? ParseNmeaDouble(this in ReadOnlySpan<char> doubleString)
    {
        if (doubleString == null || doubleString.IsEmpty || doubleString.Length == 0)
        {
            return null;
        }

        var trimmedString = doubleString.TrimEnd();

        if (trimmedString.IsEmpty || trimmedString.Length == 0)
        {
            return null;
        }

        if (double.TryParse(
            trimmedString,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var returnValue))
        {
            return returnValue;
        }

        return default;
    }

    /// <summary>
    /// Only the first format is tried on the comma-trimmed span; the other three use the original.
    /// Matches such as "123519.00" or "123519" are read as UTC. With no date in the format, the
    /// date is filled in from the current date.
    /// </summary>
    public static DateTime? InternalGetUtcTime(in ReadOnlySpan<char> timeString)
    {
        if (timeString == null || timeString.IsEmpty || timeString.Length == 0)
        {
            return default;
        }

        var trimmedTimeString = timeString.Trim(',');

        if (DateTime.TryParseExact(
            trimmedTimeString,
            _utcTimeStampFormat1,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var returnTime))
        {
            return returnTime.ToUniversalTime();
        }

        if (DateTime.TryParseExact(
            timeString,
            _utcTimeStampFormat2,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out returnTime))
        {
            return returnTime.ToUniversalTime();
        }

        if (DateTime.TryParseExact(
            timeString,
            _utcTimeStampFormat3,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out returnTime))
        {
            return returnTime.ToUniversalTime();
        }

        if (DateTime.TryParseExact(
            timeString,
            _utcTimeStampFormat4,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out returnTime))
        {
            return returnTime.ToUniversalTime();
        }

        // Drops one leading field per recursion, so "x,123519.00" is retried as "123519.00". The
        // recursion stops once no comma remains.
        var commaIndex = timeString.IndexOf(',');

        if (commaIndex > -1)
        {
            return InternalGetUtcTime(timeString[(commaIndex + 1)..]);
        }

        // iterate through each one
        // hhmmss.ss
        var now = DateTime.Now;
        var hour = 0;
        var minute = 0;
        var second = 0;
        var millisecond = 0;
        // The text before the first '.' must have at least 6 characters; its first six give hour,
        // minute and second, and any extra characters are ignored. A second part of two or more
        // digits gives milliseconds as a plain integer from its first three digits, so "25"
        // becomes 25 ms. The date comes from the local DateTime.Now. An hour, minute or second out
        // of range makes the DateTime constructor throw.
        foreach (var value in timeString.Split('.'))
        {
            if (value.Index == 0)
            {
                if (value.Data.Length < 6)
                {
                    return default;
                }

                var parsedHour = ParseNmeaInt(value.Data[..2]);
                var parsedMinute = ParseNmeaInt(value.Data.Slice(2, 2));
                var parsedSecond = ParseNmeaInt(value.Data.Slice(4, 2));

                if (!parsedHour.HasValue || !parsedMinute.HasValue || !parsedSecond.HasValue)
                {
                    return default;
                }

                hour = parsedHour.Value;
                minute = parsedMinute.Value;
                second = parsedSecond.Value;

                continue;
            }

            if (value.Index == 1
                && value.Data.Length >= 2)
            {
                millisecond = ParseNmeaInt(value.Data[..Math.Min(3, value.Data.Length)]) ?? 0;
            }
        }

        return new DateTime(
            now.Year,
            now.Month,
            now.Day,
            hour,
            minute,
            second,
            millisecond);
    }

    /// <summary>
    /// Expects exactly six characters, ddmmyy. Years above 40 map to 19xx and the rest to 20xx, so
    /// "150398" is 1998-03-15 and "150324" is 2024-03-15. Bad input returns DateTime.MinValue, not
    /// null. A null part fails its lifted comparison before .Value is read, so "310224" fails the
    /// day check because February 2024 has 29 days.
    /// </summary>
    public static DateTime ParseNmeaDateTime(
        this in ReadOnlySpan<char> dateString)
    {
        if (dateString == null || dateString.IsEmpty || dateString.Length != 6)
        {
            return default;
        }

        var day = ParseNmeaInt(dateString[..2]);
        var month = ParseNmeaInt(dateString.Slice(2, 2));
        var year = ParseNmeaInt(dateString.Slice(4, 2));
        year = year > 40
            ? year + 1900
            : year + 2000;

        if (year != null && month >= 1 && month <= 12 && day >= 1
            && day <= DateTime.DaysInMonth(year.Value, month.Value))
        {
            return new DateTime(year.Value, month.Value, day.Value);
        }

        return default;
    }

    /// <summary>
    /// Strips trailing whitespace and a leading '*', then parses hex, so "*4F" gives 79. Empty
    /// input gives null, but unparsable text gives 0 because the TryParse result is ignored.
    /// </summary>
    public static int? ParseNmeaChecksum(this in ReadOnlySpan<char> checksumString)
    {
        if (checksumString == null || checksumString.IsEmpty || checksumString.Length == 0)
        {
            return default;
        }

        var trimmedString = checksumString.TrimEnd().TrimStart('*');

        if (trimmedString.IsEmpty || trimmedString.Length == 0)
        {
            return default;
        }

        int.TryParse(
            trimmedString,
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out var returnValue);
        return returnValue;
    }

    /// <summary>
    /// NumberStyles.Any accepts "12.00" as 12 but rejects "12.5", and a rejected value returns
    /// null.
    /// </summary>
    public static int? ParseNmeaInt(this in ReadOnlySpan<char> integerString)
    {
        if (integerString == null || integerString.IsEmpty || integerString.Length == 0)
        {
            return default;
        }

        var trimmedString = integerString.TrimEnd();

        if (trimmedString.IsEmpty || trimmedString.Length == 0)
        {
            return default;
        }

        return int.TryParse(
            trimmedString,
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out var returnValue)
            ? returnValue
            : default(int?);
    }

    /// <summary>
    /// Compares only the day of the month with UTC today. When they differ, the time of day is kept
    /// and the year, month and day are replaced with today's UTC date, marked as UTC.
    /// </summary>
    public static DateTime? ParseNmeaUtcTime(this in ReadOnlySpan<char> timeString)
    {
        var returnTime = InternalGetUtcTime(timeString);
        return returnTime == null || returnTime.Value.Day == DateTime.UtcNow.Day
            ? (DateTime?)returnTime
            : new DateTime(
                DateTime.UtcNow.Year,
                DateTime.UtcNow.Month,
                DateTime.UtcNow.Day,
                returnTime.Value.Hour,
                returnTime.Value.Minute,
                returnTime.Value.Second,
                returnTime.Value.Millisecond,
                DateTimeKind.Utc);
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "n" or "North" gives Unknown.
    /// </summary>
    public static Direction ParseNmeaDirection(this in ReadOnlySpan<char> directionString)
    {
        if (directionString.SequenceEqual(_nmeaNorth.AsSpan()))
        {
            return Direction.North;
        }

        if (directionString.SequenceEqual(_nmeaEast.AsSpan()))
        {
            return Direction.East;
        }

        if (directionString.SequenceEqual(_nmeaSouth.AsSpan()))
        {
            return Direction.South;
        }

        if (directionString.SequenceEqual(_nmeaWest.AsSpan()))
        {
            return Direction.West;
        }

        return Direction.Unknown;
    }
}
