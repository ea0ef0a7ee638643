/*
 * Scopes asked about through ActiveUserHasAccessTo; Unlicensed is the zero, default value.
 */
namespace Galsanex.Model
{
    public enum Scopes
    {
        Unlicensed,
        Licensed,
        All,
    }
}
