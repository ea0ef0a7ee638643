/*
 * Holds the user manual's web address as a single compile-time constant string.
 */
namespace Galsanex.Help;

public static class UserManual
{
    public const string Url = "https://vendor.example/data/support/galsanex/manual/32219_galsanex_users_guide-html/index.htm";
}
