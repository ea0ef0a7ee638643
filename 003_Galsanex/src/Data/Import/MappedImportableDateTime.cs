/*
 * Turns one or more source fields of an imported record into a single DateTime value. With one
 * source field, it reads that field's date/time directly, and if the value can't be read it warns
 * with the raw text. With several fields, it takes the first field whose name contains the word
 * "date" and the first whose name contains "time", parses each, and merges them. Parsing and raw
 * text come from the record passed in, and problems are reported through Warn or ImportException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// An importable field that is mapped to one or more other <see cref="ImportableField"/>s
    /// </summary>
    public class MappedImportableDateTime : MappedImportableField
    {
        /// <summary>
        /// Matches whole words in any case, so "Inspection Date" matches but "Update" does not,
        /// since there is no word boundary before "date".
        /// </summary>
        private static readonly Regex DateRegex = new Regex(@"\bdate\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TimeRegex = new Regex(@"\btime\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public MappedImportableDateTime(Storage.Model.Trait trait, params ImportableField[] sourceFields) : base(trait, sourceFields)
        {
            // Both branches of GetDateTime read SourceFields, so an empty list is rejected here
            // rather than failing later.
            if (sourceFields.Length == 0)
            {
                throw new ArgumentException("At least one source field must be provided");
            }
        }

        /// <summary>
        /// A name such as "Inspection Date and time" matches both patterns, and either match is
        /// enough.
        /// </summary>
        public static bool MatchesParseableField(ImportableField importableField)
        {
            return DateRegex.IsMatch(importableField.Name)
                || TimeRegex.IsMatch(importableField.Name);
        }

        /// <summary>
        /// Yields at most one value. When a lone source field can't be parsed, it yields nothing at
        /// all, while exceptions from ParseMultiple pass straight to whoever enumerates.
        /// </summary>
        public override async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(IParsedFieldImportableRecord record)
        {
            if (SourceFields.Count == 1)
            {
                // Not expecting much here because it is usually better to use MappedImportableField mapping to other fields
                // Primarily this is for fields parsing "Inspection Date and time"
                var value = await record.GetDateTime(SourceFields[0], Warn)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                // The raw string is read only to tell the user what failed to parse, and the field
                // still yields nothing.
                if (value == null)
                {
                    // Just pass along info about what we attempted to import
                    var fallback = await record.GetString(SourceFields[0])
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(fallback?.SimpleTextValue))
                    {
                        Warn($"The date/time value could not be interpreted from the input \"{fallback.SimpleTextValue}\"");
                    }
                }

                if (value != null)
                {
                    yield return value;
                    yield break;
                }
            }
            else
            {
                var result = await ParseMultiple(record)
                    .ConfigureAwait(false);
                if (result != null)
                {
                    yield return result;
                    yield break;
                }
            }
        }

        /// <summary>
        /// The field checks run in order, so a list with neither field gets the combined message
        /// rather than the date-only one.
        /// </summary>
        private async Task<ParsedFieldValue<DateTime>> ParseMultiple(IParsedFieldImportableRecord record)
        {
            // This path is where we try to combine a date and time in multiple fields
            var dateField = SourceFields.FirstOrDefault(s => DateRegex.IsMatch(s.Name));
            var timeField = SourceFields.FirstOrDefault(s => TimeRegex.IsMatch(s.Name));
            if (dateField == null && timeField == null)
            {
                throw new ImportException("Could not find the date or time values");
            }

            if (dateField == null)
            {
                throw new ImportException("Could not find the date value");
            }

            if (timeField == null)
            {
                throw new ImportException("Could not find the time value");
            }

            var date = await record.GetDateTime(dateField, Warn)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);
            var time = await record.GetDateTime(timeField, Warn)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            DateTime value;

            // Both values failing is fatal. The message joins the raw texts with a slash, for
            // example "abc/xyz".
            if (date == null && time == null)
            {
                var dateString = await record.GetString(dateField)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                var timeString = await record.GetString(timeField)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                throw new ImportException($"The date/time could not be interpreted from the values \"{dateString?.SimpleTextValue}/{timeString?.SimpleTextValue}\"");
            }

            // Only one side failing is a warning, and the other side still produces a value below.
            if (date == null)
            {
                var dateString = await record.GetString(dateField)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                Warn($"The date could not be interpreted from the value \"{dateString?.SimpleTextValue}\"");
            }

            if (time == null)
            {
                var timeString = await record.GetString(timeField)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
                Warn($"The time could not be interpreted from the value \"{timeString?.SimpleTextValue}\"");
            }

            if (date != null && time != null)
            {
                // Takes the year, month and day from the date field and the hour through
                // millisecond from the time field. Any time part of the date value and any date
                // part of the time value are dropped.
                value = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, time.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond);
            }
            else if (date != null)
            {
                // Without a time, the result is midnight on the parsed date.
                value = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day);
            }
            else
            {
                // Without a date, today's local date is used, so the result depends on when the
                // import runs.
                var now = DateTime.Now;
                value = new DateTime(now.Year, now.Month, now.Day, time.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond);
            }

            // A missing half gives null text, which the concatenation treats as empty, and Trim
            // removes the leftover space.
            return new ParsedFieldValue<DateTime>(value, (date?.SimpleTextValue + " " + time?.SimpleTextValue).Trim());
        }
    }
}
