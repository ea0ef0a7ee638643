/*
 * Icon is 0, so an unassigned symbol type reads as Icon.
 */
namespace Galsanex.Model;

public enum SymbolType
{
    Icon,
    SimpleShape,
    CustomImport
}
