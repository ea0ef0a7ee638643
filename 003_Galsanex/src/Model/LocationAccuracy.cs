/*
 * Holds a JSON-persisted setting: whether a location radius requirement is on, and the radius in
 * meters.
 */
using Newtonsoft.Json;

namespace Galsanex.Model;

public record LocationAccuracy(bool IsEnabled, double RadiusInMeters)
{
	public const double MinEnforceableRadiusInMeters = 0.01;

	private const double RadiusComparisonTolerance = 0.001;

	/// <summary>
	/// The threshold equals 0.01 minus the 0.001 tolerance as computed in double, so a stored
	/// 0.0095 still counts as enforceable.
	/// </summary>
	[JsonIgnore]
	public bool IsEnforceable => IsEnabled && RadiusInMeters >= 0.009000000000000001;

	public static LocationAccuracy Deserialize(string json)
	{
		// An empty string, or any parse failure, yields a disabled zero-radius value.
		if (string.IsNullOrEmpty(json))
		{
			return new LocationAccuracy(IsEnabled: false, 0.0);
		}
		try
		{
			return JsonConvert.DeserializeObject<LocationAccuracy>(json);
		}
		catch
		{
			return new LocationAccuracy(IsEnabled: false, 0.0);
		}
	}

	public string Serialize()
	{
		return JsonConvert.SerializeObject(this, Formatting.Indented);
	}
}
