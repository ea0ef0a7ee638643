/*
 * Converts parsed values back to text while keeping the original text beside them. Numbers, dates
 * and booleans are formatted with the current culture, so 1.5 can become "1,5". A null input
 * always gives null.
 */
using System.Globalization;

namespace Galsanex.Data.Import
{
    public static class ParsedFieldValueExtensions
    {
        public static ParsedFieldValue<string>? ToStringValue(this ParsedFieldValue<double>? value)
        {
            return value is null ? null : new ParsedFieldValue<string>(value.Value.ToString(CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        public static ParsedFieldValue<string>? ToStringValue(this ParsedFieldValue<long>? value)
        {
            return value is null ? null : new ParsedFieldValue<string>(value.Value.ToString(CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        public static ParsedFieldValue<string>? ToStringValue(this ParsedFieldValue<DateTime>? value)
        {
            return value is null ? null : new ParsedFieldValue<string>(value.Value.ToString(CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        public static ParsedFieldValue<string>? ToStringValue(this ParsedFieldValue<bool>? value)
        {
            return value is null ? null : new ParsedFieldValue<string>(value.Value.ToString(CultureInfo.CurrentCulture), value.SimpleTextValue);
        }

        /// <summary>
        /// Partial geometries give their raw value and full geometries their GeoJson; the same
        /// string becomes both the value and the original text.
        /// </summary>
        public static ParsedFieldValue<string>? ToStringValue(this ImportableGeometry? value)
        {
            if (value is null)
            {
                return null;
            }

            // The pattern match on ImportablePartialGeometry is tested first, so a partial
            // geometry never falls back to its GeoJson here.
            var val = value is ImportablePartialGeometry ger ? ger.RawValue : value.GeoJson;
            return new ParsedFieldValue<string>(val, val);
        }
    }
}
