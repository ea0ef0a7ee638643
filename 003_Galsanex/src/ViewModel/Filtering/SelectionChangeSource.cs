/*
 * Origin of a selection change: the item itself, its parent, a child, or elsewhere.
 */
namespace Galsanex.ViewModel.Filtering;

public enum SelectionChangeSource
{
    Self,
    Parent,
    Child,
    External,
}
