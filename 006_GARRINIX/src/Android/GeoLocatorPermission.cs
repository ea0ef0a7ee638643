namespace GARRINIX.Android;

/// <summary>
/// Location permission level, from none to always.
/// </summary>
public enum GeoLocatorPermission
{
	Denied,
	InUse,
	Always,

	// Names the callers outside Android use for InUse.
	WhileUsingApp = InUse,
	Location = InUse
}
