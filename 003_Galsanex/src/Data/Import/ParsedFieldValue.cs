/*
 * Turns text from import sources into typed values paired with the text they came from. Each
 * parser returns true with a value, or false with null when the text does not parse.
 */
using System.Text.RegularExpressions;

namespace Galsanex.Data.Import
{
    public static class ParsedFieldValue
    {
        /// <summary>
        /// Accepts n, no, f or false in any letter case, with surrounding whitespace allowed;
        /// "nope" does not match.
        /// </summary>
        private static readonly Regex FalseRegex = new Regex(@"^\s*(n(o)?|f(alse)?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Accepts y, yes, t or true in any letter case, with surrounding whitespace allowed.
        /// </summary>
        private static readonly Regex TrueRegex = new Regex(@"^\s*(y(es)?|t(rue)?)\s*$", RegexOptions.IgnoreCase);

        public static bool TryParseBool(string value, out ParsedFieldValue<bool>? parsed)
        {
            if (TrueRegex.IsMatch(value))
            {
                parsed = new ParsedFieldValue<bool>(true, value);
                return true;
            }
            else if (FalseRegex.IsMatch(value))
            {
                parsed = new ParsedFieldValue<bool>(false, value);
                return true;
            }
            else if (bool.TryParse(value, out var b))
            {
                parsed = new ParsedFieldValue<bool>(b, value);
                return true;
            }
            parsed = null;
            return false;
        }

        public static bool TryParseDateTime(string value, out ParsedFieldValue<DateTime>? parsed)
        {
            // Uses the current culture, so text such as "03/04/2020" can give different dates on
            // different machines.
            if (DateTime.TryParse(value, out var dts))
            {
                parsed = new ParsedFieldValue<DateTime>(dts, value);
                return true;
            }

            parsed = null;
            return false;
        }

        public static bool TryParseDecimal(string value, out ParsedFieldValue<double>? parsed)
        {
            // Uses the current culture's number format, so "1,5" and "1.5" parse differently
            // depending on the machine.
            if (double.TryParse(value, out var dvs))
            {
                parsed = new ParsedFieldValue<double>(dvs, value);
                return true;
            }

            parsed = null;
            return false;
        }

        public static bool TryParseNumber(string value, out ParsedFieldValue<long>? parsed)
        {
            // Rejects fractions such as "1.0" and values outside the long range, so
            // "9223372036854775808" fails.
            if (long.TryParse(value, out var vs))
            {
                parsed = new ParsedFieldValue<long>(vs, value);
                return true;
            }

            parsed = null;
            return false;
        }
    }

    /// <summary>
    /// Record with value equality; SimpleTextValue keeps the original text and defaults to null
    /// when not given.
    /// </summary>
    public record ParsedFieldValue<T>(T Value, string SimpleTextValue = null)
    {
    }
}
