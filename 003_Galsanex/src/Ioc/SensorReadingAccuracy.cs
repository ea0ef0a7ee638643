/*
 * Ranks sensor accuracy from Unknown (0) up to High (3), so a larger value means a better reading.
 */
namespace Galsanex.Ioc;

public enum SensorReadingAccuracy
{
    Unknown,
    Unreliable,
    Approximate,
    High,
}
