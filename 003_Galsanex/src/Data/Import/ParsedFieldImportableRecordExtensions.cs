/*
 * Converts a record's field into trait data of the type the target trait needs, whatever type the
 * source field has. The public readers pick a path from field.DataType: the record's typed reader
 * when it fits the target, a conversion between numeric types, or else the text value parsed with
 * a ParsedFieldValue.TryParse method. Exceptions from the record's readers and values that cannot
 * be converted become calls to warn. The Import*Data methods collect the surviving values into one
 * trait data object with joined display text, or return null when none remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Reads a field of a record as the type a target trait needs, whatever type the source field
    /// has: a typed reader of the field's own type is used where one fits, text is parsed
    /// otherwise. Values that cannot be read are reported to the warning callback and skipped, so
    /// one bad value does not stop the record.
    /// </summary>
    internal static partial class ParsedFieldImportableRecordExtensions
    {
        public static IAsyncEnumerable<ParsedFieldValue<string>> GetString(this IParsedFieldImportableRecord record, ImportableField field)
        {
            // Drops null entries, but keeps entries whose Value is empty or null; ImportStringData
            // removes those.
            return record.GetString(field.Name).Where(v => v is not null);
        }

        public static async Task<ParsedFieldValue<bool>?> GetBoolean(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            try
            {
                // Bool fields use the record's own boolean reader, and Number fields map non-zero
                // to true (0 gives false, 5 and -1 give true). All other types fall through to
                // parsing text.
                switch (field.DataType)
                {
                    case DataType.Bool:
                        return await record.GetBoolean(field.Name).ConfigureAwait(false);
                    case DataType.Number:
                        // Only the first non-null number is used; any later values are ignored.
                        var number = await record.GetNumber(field.Name).FirstOrDefaultAsync(v => v is not null).ConfigureAwait(false);
                        return number is null ? null : new ParsedFieldValue<bool>(number.Value != 0, number.SimpleTextValue);
                }

                // As with numbers, only the first text value is considered.
                var text = await record.GetString(field).FirstOrDefaultAsync().ConfigureAwait(false);
                // Blank text yields null without a warning.
                if (string.IsNullOrWhiteSpace(text?.Value))
                {
                    return null;
                }

                if (ParsedFieldValue.TryParseBool(text.Value, out var parsed))
                {
                    return parsed;
                }

                warn($"The value '{text.Value}' of field {field.Name} is not a yes/no value");
                return null;
            }
            catch (ImportException ex)
            {
                warn($"{field.Name}: {ex.Message}");
                return null;
            }
        }

        public static IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            // DateTime fields use the record's typed reader; any other field type is parsed from
            // text.
            return field.DataType == DataType.DateTime
                ? Warned(record.GetDateTime(field.Name), field, warn)
                : Parsed<DateTime>(record, field, warn, ParsedFieldValue.TryParseDateTime, "date/time");
        }

        public static IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            // Number values are widened to double and keep their source text.
            return field.DataType switch
            {
                DataType.Decimal => Warned(record.GetDecimal(field.Name), field, warn),
                DataType.Number => Warned(record.GetNumber(field.Name), field, warn)
                    .Select(v => new ParsedFieldValue<double>(v.Value, v.SimpleTextValue)),
                _ => Parsed<double>(record, field, warn, ParsedFieldValue.TryParseDecimal, "decimal")
            };
        }

        public static IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            // Decimal fields are narrowed, with the check below; fields of other types are parsed
            // from text.
            return field.DataType switch
            {
                DataType.Number => Warned(record.GetNumber(field.Name), field, warn),
                // Whole decimals are taken as they are; a fraction would be lost, so it is skipped.
                DataType.Decimal => Warned(record.GetDecimal(field.Name), field, warn)
                    .Where(v =>
                    {
                        // 3.0 passes and becomes 3, while 2.5 and 1e20 are warned about and
                        // skipped. NaN fails the first test, and infinities fail the range test.
                        if (v.Value == Math.Truncate(v.Value) && v.Value >= long.MinValue && v.Value <= long.MaxValue)
                        {
                            return true;
                        }

                        warn($"The value '{v.SimpleTextValue ?? v.Value.ToString()}' of field {field.Name} is not a whole number");
                        return false;
                    })
                    .Select(v => new ParsedFieldValue<long>((long)v.Value, v.SimpleTextValue)),
                _ => Parsed<long>(record, field, warn, ParsedFieldValue.TryParseNumber, "number")
            };
        }

        public static async Task<TraitDataBase?> ImportStringData(this IParsedFieldImportableRecord record, ImportableField field)
        {
            // Takes no warn callback, since text needs no parsing. Empty values are dropped, and
            // if nothing is left the result is null.
            var values = await record.GetString(field).Where(v => !string.IsNullOrEmpty(v.Value)).ToListAsync().ConfigureAwait(false);
            return values.Count == 0
                ? null
                : new StringTraitData(field.Trait, DisplayText(values, v => v), values.Select(v => v.Value).ToArray());
        }

        public static async Task<TraitDataBase?> ImportNumberData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            // Values that failed were already warned about and skipped. If every value fails, the
            // trait gets no data (null).
            var values = await record.GetNumber(field, warn).ToListAsync().ConfigureAwait(false);
            return values.Count == 0
                ? null
                : new NumberTraitData(field.Trait, DisplayText(values, v => v.ToString()), values.Select(v => v.Value).ToArray());
        }

        public static async Task<TraitDataBase?> ImportDecimalData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            var values = await record.GetDecimal(field, warn).ToListAsync().ConfigureAwait(false);
            return values.Count == 0
                ? null
                : new DecimalTraitData(field.Trait, DisplayText(values, v => v.ToString()), values.Select(v => v.Value).ToArray());
        }

        public static async Task<TraitDataBase?> ImportBoolData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            var value = await record.GetBoolean(field, warn).ConfigureAwait(false);
            return value is null
                ? null
                : new BoolTraitData(field.Trait, value.SimpleTextValue ?? value.Value.ToString(), value.Value);
        }

        public static async Task<TraitDataBase?> ImportDateData(this IParsedFieldImportableRecord record, ImportableField field, Action<string> warn)
        {
            var values = await record.GetDateTime(field, warn).ToListAsync().ConfigureAwait(false);
            return values.Count == 0
                ? null
                : new DateTimeTraitData(field.Trait, DisplayText(values, v => v.ToString()), values.Select(v => new DateTimeOffset(v.Value)).ToArray());
        }

        /// <summary>
        /// The source texts joined, falling back to the value where a value has no source text.
        /// </summary>
        private static string DisplayText<T>(IReadOnlyList<ParsedFieldValue<T>> values, Func<T, string> toText)
        {
            // Example: source texts "1.50" and null, for the value 2, give "1.50, 2".
            return string.Join(", ", values.Select(v => v.SimpleTextValue ?? toText(v.Value)));
        }

        /// <summary>
        /// Reads the field as text and parses each value; text that does not parse is warned about
        /// and skipped, blank text is skipped.
        /// </summary>
        private static async IAsyncEnumerable<ParsedFieldValue<T>> Parsed<T>(IParsedFieldImportableRecord record, ImportableField field, Action<string> warn,
            TryParse<T> tryParse, string typeName)
        {
            // Each text value is parsed on its own, so one bad value is skipped while the others
            // still import.
            await foreach (var text in Warned(record.GetString(field.Name), field, warn).ConfigureAwait(false))
            {
                if (string.IsNullOrWhiteSpace(text.Value))
                {
                    continue;
                }

                if (tryParse(text.Value, out var parsed))
                {
                    yield return parsed!;
                }
                else
                {
                    warn($"The value '{text.Value}' of field {field.Name} is not a {typeName}");
                }
            }
        }

        /// <summary>
        /// Has the same shape as the ParsedFieldValue.TryParse methods, which are passed in as
        /// tryParse.
        /// </summary>
        private delegate bool TryParse<T>(string value, out ParsedFieldValue<T>? parsed);

        /// <summary>
        /// Passes the values on without nulls; a value the source reader cannot parse ends the
        /// field with a warning instead of an exception.
        /// </summary>
        private static async IAsyncEnumerable<ParsedFieldValue<T>> Warned<T>(IAsyncEnumerable<ParsedFieldValue<T>?> values, ImportableField field, Action<string> warn)
        {
            // The enumerator is driven by hand because C# forbids yield return inside a try block
            // that has a catch clause. MoveNextAsync therefore runs in the inner try, and the
            // yield happens outside it.
            var enumerator = values.GetAsyncEnumerator();
            try
            {
                while (true)
                {
                    ParsedFieldValue<T>? current;
                    try
                    {
                        if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
                        {
                            yield break;
                        }

                        current = enumerator.Current;
                    }
                    catch (ImportException ex)
                    {
                        // Values yielded before the exception stay imported. The enumerator is not
                        // resumed after it throws, so the field ends here.
                        warn($"{field.Name}: {ex.Message}");
                        yield break;
                    }

                    if (current is not null)
                    {
                        yield return current;
                    }
                }
            }
            finally
            {
                // Runs even when the consumer stops early, so the source enumerator is always
                // disposed.
                await enumerator.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
