/*
 * Edits one entry of an array trait, with its index, its parent array editor, and commands to add
 * or remove entries.
 */
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using System.Windows.Input;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public interface ITraitDataArrayItemEditor : ITraitDataEditor
{
    ICommand AddItemCommand { get; }
    ICommand RemoveItemCommand { get; }
    int Index { get; }
    ITraitDataArrayEditor ParentArray { get; }
}
