/*
 * Makes a select-list item checkable, with a writable IsChecked that hides the read-only one, a
 * check command, and its parent list.
 */
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public interface ISelectableListItemEditor : ISelectListItemRenderer
{
    RelayCommand CheckCommand { get; }
    new bool IsChecked { get; set; }
    ISelectableListTraitData SelectableParent { get; }
}
