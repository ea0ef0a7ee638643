/*
 * Internal enum of three access levels: public, private and protected.
 */
namespace Mvvm.Core
{
    internal enum AutoPropertyAccessibility
    {
        Public,
        Private,
        Protected
    }
}
