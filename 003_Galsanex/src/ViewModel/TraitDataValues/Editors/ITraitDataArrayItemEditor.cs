using DorneBex.DataSync.Model.Mutable;
using DorneBex.DataSync.Model.TraitData;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Editor for one element of an array, with a link back to ParentArray.
/// </summary>
public interface ITraitDataArrayItemEditor : ITraitDataEditor
{
    ICommand AddItemCommand { get; }
    ICommand RemoveItemCommand { get; }
    int Index { get; }
    ITraitDataArrayEditor ParentArray { get; }
}
