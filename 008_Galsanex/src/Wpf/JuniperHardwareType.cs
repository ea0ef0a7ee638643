/*
 * Names hardware kinds as integers, with Undefined as the zero default.
 */
namespace Galsanex.Wpf;

public enum JuniperHardwareType
{
    Undefined = 0,

    Mesa2 = 1,

    Mesa3 = 2,

    Mesa4 = 3,

    MesaPro = 4
}
