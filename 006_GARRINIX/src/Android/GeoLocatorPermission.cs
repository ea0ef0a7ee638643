namespace GARRINIX.Android;

/// <summary>
/// Location permission level, from none to always.
/// </summary>
public enum GeoLocatorPermission
{
	Denied,
	InUse,
	Always
}
