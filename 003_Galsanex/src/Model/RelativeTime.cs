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
            // The kind is forced to Utc so the subtraction below measures from UTC midnight, not a
            // local or unspecified date.
            var today = DateTime.SpecifyKind(DateTimeOffset.UtcNow.Date, DateTimeKind.Utc);
            var schemaDate = relativeDate?.Date ?? today;
            // Includes value's time-of-day and offset, but only the date part of the result is
            // used; hour, minute, second and offset come from value. Sub-second parts are dropped.
            var offset = value - schemaDate;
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
