/*
 * Lists the three access levels an auto property may take.
 */
namespace Mvvm.Core
{
    internal enum AutoPropertyAccessibility { Public, Private, Protected }
}
