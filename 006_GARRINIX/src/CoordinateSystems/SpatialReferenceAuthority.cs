namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Naming authority for an SRID; Unknown is looked up as EPSG.
/// </summary>
public enum SpatialReferenceAuthority
{
	Unknown,
	Epsg,
	Esri,
	UserDefined
}
