/*
 * Three health levels for the licensing API; Healthy is the zero value.
 */
namespace Galsanex.Model
{
    public enum LicensingApiState
    {
        Healthy,

        Degraded,

        Unhealthy
    }
}
