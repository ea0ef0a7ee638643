/*
 * Edits a string list trait as selectable items. It exposes the item editors, the selection, color
 * and multi-select flags, and optional search text. A command with a candidate item adds new
 * entries.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Binds the array editor to MutableStringTraitData over StringTraitData holding string values,
/// which meets the constraint that the mutable type wraps the immutable one.
/// </summary>
public interface ISelectableListTraitData : ITraitDataArrayEditor<MutableStringTraitData, StringTraitData, string>
{
    IEnumerable<ISelectableListItemEditor> SelectableItems { get; }
    SelectListItem? AddCandidate { get; }
    RelayCommand AddNewItemCommand { get; }
    bool CanAddNewItem { get; }
    bool HasSelectedValues { get; }
    bool IsColored { get; }
    bool IsMultiSelect { get; }
    bool IsSearching { get; }
    string? SearchText { get; set; }
    bool SupportsSearch { get; }
}
