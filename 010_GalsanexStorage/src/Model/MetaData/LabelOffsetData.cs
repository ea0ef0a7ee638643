using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Meta Data for the label Offset of diagrams
    /// </summary>
    public record LabelOffsetData
    {
        /// <summary>
        /// The diagram property(x position) offset the label is at
        /// </summary>
        [JsonProperty("x")]
        public double? OffsetX { get; init; }
        /// <summary>
        /// The diagram property(y position) offset the label is at
        /// </summary>
        [JsonProperty("y")]
        public double? OffsetY { get; init; }
        /// <summary>
        /// The diagram property(angle) rotation the label is at
        /// </summary>
        [JsonProperty("angle")]
        public double? Rotation { get; init; }
    }
}
