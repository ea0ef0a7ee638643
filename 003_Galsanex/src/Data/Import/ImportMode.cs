/*
 * Two import modes, Create and Mapped, with Create as the default value.
 */
namespace Galsanex.Data.Import
{
    public enum ImportMode
    {
        Create,
        Mapped
    }
}
