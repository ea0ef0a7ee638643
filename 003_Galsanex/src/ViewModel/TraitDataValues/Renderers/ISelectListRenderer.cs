/*
 * Exposes the selected items of a select list as item renderers.
 */
namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public interface ISelectListRenderer
{
    IEnumerable<ISelectListItemRenderer> SelectedItems { get; }
}
