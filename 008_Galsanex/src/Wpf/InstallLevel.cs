/*
 * Names two install scopes: Local as 0 and AllUsers as 1.
 */
namespace Galsanex.Wpf;

public enum InstallLevel
{
    Local = 0,

    AllUsers = 1
}
