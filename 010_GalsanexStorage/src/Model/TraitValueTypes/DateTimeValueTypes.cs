using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for Date/Time Traits
    /// </summary>
    public enum DateTimeValueTypes
    {
        /// <summary>
        /// Indicates a standard Date Trait
        /// </summary>
        Default = 0,

        /// <summary>
        /// Indicates a Date List trait
        /// </summary>
        List = 1,

        /// <summary>
        /// Indicates a DateAndTime Trait.
        /// 
        /// This value is stored in the UTC format internally and must be display converted to the timezone which the user wants to view the times in when
        /// displayed to users.
        /// 
        /// An example would be: 01/01/1999 14:00:00 -0500 would be stored as UTC, so the value would be 01/01/1999 19:00:00 +0000.
        /// 
        /// All interactions with the web API should be in UTC.  Display to users must be in local or site timezone depending on requirements.
        /// </summary>
        DateAndTime = 2,

        /// <summary>
        /// Indicates that a Date Range should be recorded
        /// </summary>
        DateRange = 3,

        /// <summary>
        /// Indicates a Timespan value.  Stored as a numeric representation of the total number of seconds.
        /// </summary>
        Timespan = 4,

        /// <summary>
        /// Indicates a Stopwatch value.  Stored as a DateTime UTC, and is calculated using <see cref="DateTime.UtcNow"/>.
        /// </summary>
        Stopwatch = 5,

        /// <summary>
        /// Indicates an Alarm Value.  Stored in UTC and when retrieved must be adjusted to user local time.
        /// </summary>
        Alarm = 6,

        /// <summary>
        /// A date without a time of day.
        /// </summary>
        Date = 7
    }
}
