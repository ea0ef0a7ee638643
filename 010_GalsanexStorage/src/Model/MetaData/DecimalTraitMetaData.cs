using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Meta Data associated with floating point columns
    /// </summary>
    public record DecimalTraitMetaData
    {
        /// <summary>
        /// The minimum value this column is allowed to have
        /// </summary>
        [JsonProperty("min")]
        public double? MinValue { get; init; }
        /// <summary>
        /// The maximum value this column is allowed to have
        /// </summary>
        [JsonProperty("max")]
        public double? MaxValue { get; init; }
        /// <summary>
        /// The increment amount for values in this column
        /// </summary>
        [JsonProperty("inc")]
        public double? Increment { get; init; }
        /// <summary>
        /// The value to use for new rows added to in this column
        /// </summary>
        [JsonProperty("default")]
        public double? DefaultValue { get; init; }
        /// <summary>
        /// An integer that says how many decimal places are allowed for the value
        /// </summary>
        [JsonProperty("precision")]
        public int? Precision { get; init; }
    }
}
