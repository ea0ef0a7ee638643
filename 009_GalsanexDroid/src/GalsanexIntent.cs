/*
 * Declares one string constant for use as an intent action name.
 */
namespace Galsanex.Droid;

public static class GalsanexIntent
{
    public const string ActionShowGnssConfig = "show_gnss_config";
}
