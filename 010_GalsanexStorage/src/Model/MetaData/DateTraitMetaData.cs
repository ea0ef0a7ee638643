using System;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Meta Data associated with Date columns
    /// </summary>
    public record DateTraitMetaData
    {
        /// <summary>
        /// The minimum date value this column is allowed to have
        /// </summary>
        [JsonProperty("minDate")]
        public DateTimeOffset? MinDate { get; init; }
        /// <summary>
        /// The maximum date value this column is allowed to have
        /// </summary>
        [JsonProperty("maxDate")]
        public DateTimeOffset? MaxDate { get; init; }
        /// <summary>
        /// A flag that says this column is allowed to have dates in future, without limit on max value
        /// </summary>
        [JsonProperty("allowFuture")]
        public bool? AllowFutureDate { get; init; }
        /// <summary>
        /// A flat that prevents this column from having any date in the past
        /// </summary>
        [JsonProperty("preventPast")]
        public bool? PreventPastDate { get; init; }
        /// <summary>
        /// A Flag that says to display this date as an "time ago" string
        /// </summary>
        [JsonProperty("elapsed")]
        public bool? DisplayAsTimeAgo { get; init; }
        /// <summary>
        /// A flag that says what to use as the default value for this date column
        /// </summary>
        [JsonProperty("default")]
        public DateTraitDefaultType? DefaultDateType { get; init; }
        /// <summary>
        /// A flag that says that we are dealing with a date for a record created/modified date
        /// </summary>
        [JsonProperty("recordDate")]
        public bool? IsRecordDate { get; init; }
    }
}
