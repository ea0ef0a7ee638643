/*
 * Fix states a receiver position can report; manual and RTK members carry explicit values.
 */
namespace GARRINIX.Devices.Hemisphere;

public enum HemisphereNavMode
{
    NoFix,
    Fix2DNoDiff,
    Fix3DNoDiff,
    Fix2DDiff,
    Fix3DDiff,
    Manual = 30,
    RtkFloat = 50,
    RtkFixed = 60
}
