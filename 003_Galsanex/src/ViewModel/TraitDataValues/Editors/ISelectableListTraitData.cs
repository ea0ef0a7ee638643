using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitData;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Editor for a list of string values.
/// </summary>
public interface ISelectableListTraitData : ITraitDataArrayEditor<MutableStringTraitData, StringTraitData, string>
{
    IEnumerable<ISelectableListItemEditor> SelectableItems { get; }
    /// <summary>
    /// Null when there is no item ready to add.
    /// </summary>
    SelectListItem? AddCandidate { get; }
    RelayCommand AddNewItemCommand { get; }
    bool CanAddNewItem { get; }
    bool HasSelectedValues { get; }
    bool IsColored { get; }
    bool IsMultiSelect { get; }
    bool IsSearching { get; }
    /// <summary>
    /// Nullable, and settable by the view.
    /// </summary>
    string? SearchText { get; set; }
    bool SupportsSearch { get; }
}
