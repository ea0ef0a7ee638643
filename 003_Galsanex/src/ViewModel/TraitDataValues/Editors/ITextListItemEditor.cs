/*
 * Describes one editable text item in a list. It covers the display value, input scope name,
 * multiline flag and description, a direct-edit lock, and add and remove commands whose buttons
 * can be hidden.
 */
using System.ComponentModel;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public interface ITextListItemEditor : IViewModel
{
    bool PreventDirectEdit { get; }
    string? InputScopeName { get; }
    string? DisplayValue { get; set; }
    bool IsMultiline { get; }
    string? Description { get; }
    bool CommandButtonsVisible { get; }
    ICommand RemoveItemCommand { get; }
    ICommand AddItemCommand { get; }
}
