using SQLite;
using System;

namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// Defines a record trait that is a date/time.
    /// </summary>
    [Table("DateTimeTraitData")]
    public record OldDateTimeTraitData : OldTraitData
    {
        /// <summary>
        /// Value field for the trait data.  Seconds since epoch.
        /// </summary>
        private long? _value;

        /// <summary>
        /// The value of the date/time field.
        /// </summary>
        public long? Value
        {
            // Seconds, not milliseconds. Date reads this field directly and throws
            // InvalidOperationException when it is null.
            get => _value;
            set => _value = value;
        }

        /// <summary>
        /// The seconds-since-epoch converted to a datetime value.
        /// </summary>
        public DateTimeOffset Date => DateTimeOffset.FromUnixTimeSeconds(this._value.Value);
    }
}
