/*
 * Pairs a display key with an optional numeric alias and replace flag, serialized by
 * Newtonsoft.Json as key, numericAlias and replace.
 */
using Newtonsoft.Json;

namespace Galsanex.Storage.Model.MetaData
{
	public record CustomKey(string DisplayKey, int? NumericAlias = null, bool? IsReplace = null)
	{
		[JsonProperty("key")]
		public string DisplayKey { get; init; } = DisplayKey;

		[JsonProperty("numericAlias")]
		public int? NumericAlias { get; init; } = NumericAlias;

		[JsonProperty("replace")]
		public bool? IsReplace { get; init; } = IsReplace;
	}
}
