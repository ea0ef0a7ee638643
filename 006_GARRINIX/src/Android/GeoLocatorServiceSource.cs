/*
 * Kinds of source that can supply positions to a location service.
 */
namespace GARRINIX.Android;

public enum GeoLocatorServiceSource
{
	LocationServices,
	Fused,
	Nmea,
	Bluetooth
}
