/*
 * Ways to format an angle, from decimal degrees to degrees-minutes-seconds.
 */
namespace Galsanex.ViewModel
{
    public enum AngularPositionFormat
    {
        DecimalDegrees,
        DegreesMinutes,
        DegreesMinutesSeconds
    }
}
