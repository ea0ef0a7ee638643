namespace GARRINIX.CoordinateSystems;

/// <summary>
/// Naming authority for an SRID; Unknown, Juniper and Any are looked up as EPSG.
/// </summary>
public enum SpatialReferenceAuthority
{
	Unknown,
	Epsg,
	Esri,
	UserDefined,
	Juniper,
	Any
}
