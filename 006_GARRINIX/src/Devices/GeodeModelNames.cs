/*
 * Model name strings for two receiver models, kept as compile-time constants.
 */
namespace GARRINIX.Devices;

public static class GeodeModelNames
{
	public const string GNS3SModel = "GNS3S";
	public const string GNS3MModel = "GNS3M";
}
