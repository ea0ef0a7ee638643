using System;

namespace Galsanex.Model
{
    /// <summary>
    /// Time-of-day normalization for relative-date deployment, anchored to the UTC date of
    /// the current UTC time.
    /// </summary>
    public static class RelativeTime
    {
        /// <summary>
        /// Shifts today's UTC date by the distance between <paramref name="value"/> and the date of
        /// <paramref name="relativeDate"/> (today's UTC date when omitted), and keeps the
        /// time-of-day and offset of <paramref name="value"/>.
        /// </summary>
        public static DateTimeOffset AdjustToRelativeDate(this DateTimeOffset value,
            DateTimeOffset? relativeDate = null)
        {
            // The kind is forced to Utc so today is marked as the UTC date, not a local or
            // unspecified date.
            var today = DateTime.SpecifyKind(DateTimeOffset.UtcNow.Date, DateTimeKind.Utc);
            var schemaDate = relativeDate?.Date ?? today;
            // Whole days between value's own date and the schema date; hour, minute, second and
            // offset come from value. Sub-second parts are dropped.
            var offset = value.Date - schemaDate;
            var adjusted = today.Add(offset);
            return new DateTimeOffset(
                adjusted.Year,
                adjusted.Month,
                adjusted.Day,
                value.Hour,
                value.Minute,
                value.Second,
                value.Offset);
        }
    }
}
