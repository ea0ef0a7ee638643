using System;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Meta Data associated with Int and UInt columns
    /// </summary>
    public record NumericTraitMetaData
    {
        /// <summary>
        /// The minimum value this column is allowed to have
        /// </summary>
        [JsonProperty("min")]
        public long? MinValue { get; init; }
        /// <summary>
        /// The maximum value this column is allowed to have
        /// </summary>
        [JsonProperty("max")]
        public long? MaxValue { get; init; }
        /// <summary>
        /// The increment amount for values in this column
        /// </summary>
        [JsonProperty("inc")]
        public int? Increment { get; init; }
        /// <summary>
        /// The value to use for new rows added to in this column
        /// </summary>
        [JsonProperty("default")]
        public long? DefaultValue { get; init; }

        /// <summary>
        /// The Max Needed character width between the min and max value
        /// </summary>
        public int GetMaxLength()
        {
            // Takes the wider of the two bounds as text, and a minus sign counts toward the width:
            // MinValue -1500 gives "-1500" (5 characters) and MaxValue 999 gives "999" (3), so the
            // result is 5.
            return Math.Max(MinValue.ToString()!.Length, MaxValue.ToString()!.Length);
        }
    }
}
