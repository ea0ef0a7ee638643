/*
 * Holds JSON-persisted flags for the map buttons and shortcuts. Deserialize returns null for an
 * empty string and leaves the fallback to the caller.
 */
using Newtonsoft.Json;

namespace Galsanex.Model;

public record MapCustomizationOptions(bool ShowZoomButton, bool ShowRotateButton, bool ShowMultiSelectButton)
{
	/// <summary>
	/// The default true also applies to GetDefault and to JSON that lacks this key, since the
	/// initializer runs in the constructor.
	/// </summary>
	public bool ShowShortcuts { get; init; } = true;

	public static MapCustomizationOptions? Deserialize(string serialized)
	{
		if (!string.IsNullOrEmpty(serialized))
		{
			return JsonConvert.DeserializeObject<MapCustomizationOptions>(serialized);
		}
		return null;
	}

	public string Serialize()
	{
		return JsonConvert.SerializeObject(this);
	}

	public static MapCustomizationOptions GetDefault()
	{
		return new MapCustomizationOptions(ShowZoomButton: false, ShowRotateButton: false, ShowMultiSelectButton: false);
	}
}
