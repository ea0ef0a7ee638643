using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    ///<summary>
    /// Meta Data information for the default value of a property
    ///</summary>
    public record DefaultValueMetaData
    {
        /// <summary>
        /// A Flag that says to sequence the value (sequential unique value)
        /// </summary>
        [JsonProperty("sequence", NullValueHandling = NullValueHandling.Ignore)]
        public bool? AutoSequence { get; init; }
        /// <summary>
        /// The Strategy to use for the value
        /// </summary>
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public DefaultValueStrategy? Strategy { get; init; }
        /// <summary>
        /// The Default Value, may be null
        /// </summary>
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object? DefaultValue { get; init; }
    }
}
