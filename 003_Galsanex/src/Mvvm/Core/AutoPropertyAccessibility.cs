/*
 * Three accessibility levels for auto properties: public, private and protected.
 */
namespace Mvvm.Core
{
    internal enum AutoPropertyAccessibility
    {
        Public,
        Private,
        Protected,
    }
}
