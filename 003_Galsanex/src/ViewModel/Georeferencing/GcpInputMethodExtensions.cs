using Galsanex.Properties;

namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// Any value not listed, including picking on the map, falls through to the map-pick name.
/// </summary>
public static class GcpInputMethodExtensions
{
	/// <summary>
	/// Gets the localized display name for a GCP input method.
	/// </summary>
	public static string GetDisplayName(this GcpInputMethod method)
	{
		return method switch
		{
			GcpInputMethod.EnterCoordinates => StringResources.GcpMethodEnterCoordinates,
			GcpInputMethod.UseGps => StringResources.GcpMethodUseGps,
			GcpInputMethod.PickRecord => StringResources.GcpMethodPickRecord,
			_ => StringResources.GcpMethodPickOnMap,
		};
	}
}
