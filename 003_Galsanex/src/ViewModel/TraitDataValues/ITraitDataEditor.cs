/*
 * Turns a trait renderer into an editor. It covers validity and change state, focus, read-only and
 * direct-edit locks, input scope, and custom and disabled keys. It also holds navigation,
 * selection and clear commands, a handleable PreviewGoNext event, and Commit to apply edits. The
 * generic form narrows TraitData to a mutable type and adds CommitSaveData, which returns a bool.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel.TraitDataValues;

public interface ITraitDataEditor : ITraitDataRenderer
{
    bool ExistsInDatabase { get; }
    bool IsValid { get; }
    bool HasChangesAfterLoad { get; }
    bool IsEditable { get; }
    ICommand NextCommand { get; }
    ICommand PreviousCommand { get; }
    ICommand SelectedCommand { get; }
    event EventHandler<HandledEventArgs>? PreviewGoNext;
    bool IsFocused { get; set; }
    bool ReadOnly { get; set; }
    bool IsMultiline { get; }
    string? InputScopeName { get; }
    InputScope? InputScope { get; set; }
    /// <summary>
    /// The new modifier hides an inherited DisplayValue, so this declaration adds a setter that
    /// editors can write through.
    /// </summary>
    new string? DisplayValue { get; set; }
    CustomKey[] CustomKeys { get; }
    IRecordValueEditor? Parent { get; }
    bool PreventDirectEdit { get; set; }
    ObservableCollection<NumPadKey> DisabledKeys { get; }
    ReadOnlyObservableCollection<TraitDataDisplayValue> DisplayValues { get; }
    bool IsSelected { get; }
    IList<MenuItem>? ActionKeys { get; set; }
    ICommand ClearCommand { get; }
    bool CanClear { get; set; }

    Task Commit();
}

public interface ITraitDataEditor<out T> : ITraitDataEditor, ITraitDataRenderer<T> where T : IMutableTraitData
{
    /// <summary>
    /// Hides the untyped TraitData with the mutable type T; because T is covariant, an editor of a
    /// derived mutable type can be used as an editor of its base type.
    /// </summary>
    new T TraitData { get; }
    
    bool CommitSaveData();
}
