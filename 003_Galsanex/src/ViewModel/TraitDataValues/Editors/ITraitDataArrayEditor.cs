using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
/// Non-generic view of an array editor, so callers need no type arguments.
/// </summary>
public interface ITraitDataArrayEditor : ITraitDataEditor
{
    bool PreventAdd { get; }
    bool PreventRemove { get; }
    INotifyCollectionChanged Values { get; }
}

/// <summary>
/// The constraints make TMutable the mutable form of TImmutable, with both holding a TValue.
/// </summary>
public interface ITraitDataArrayEditor<TMutable, TImmutable, TValue> :
    ITraitDataEditor<TMutable>, ITraitDataArrayEditor
    where TMutable : MutableTraitData<TImmutable, TValue>
    where TImmutable : TraitData<TValue>
{
    /// <summary>
    /// Hides the base Values of type INotifyCollectionChanged with a typed read-only collection.
    /// </summary>
    new ReadOnlyObservableCollection<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> Values { get; }

    /// <summary>
    /// Removes the specified item from the list of values
    /// </summary>
    /// <param name="toRemove">The item that should be removed</param>
    /// <returns>A task indicating if the item was able to be removed</returns>
    Task<bool> TryRemove(
        TraitDataArrayItemEditor<TMutable, TImmutable, TValue> toRemove);

    /// <summary>
    /// Adds a value to the end of the list of values
    /// </summary>
    /// <param name="addAfter">The item that the value should be added after</param>
    /// <param name="value"></param>
    /// <returns>A task representing the new value</returns>
    Task<TraitDataArrayItemEditor<TMutable, TImmutable, TValue>> Add(
        TraitDataArrayItemEditor<TMutable, TImmutable, TValue> addAfter,
        TValue? value = default);

    /// <summary>
    /// Position of the item within Values.
    /// </summary>
    int IndexOf(TraitDataArrayItemEditor<TMutable, TImmutable, TValue> value);

    /// <summary>
    /// Executes the full GoNext orchestration for this array (move to next item or exit array).
    /// </summary>
    /// <param name="focusedItem"></param>
    Task<bool> OnGoNext(TraitDataArrayItemEditor<TMutable, TImmutable, TValue> focusedItem);
}

/// <summary>
/// Editor of a trait that holds a collection of values, to which a tapped custom key is applied
/// as a new entry.
/// </summary>
public interface CollectionTraitDataEditor : ITraitDataArrayEditor
{
    /// <summary>
    /// The entries being edited, in order; an entry without a value is null.
    /// </summary>
    IReadOnlyList<object?> ArrayValues { get; }

    /// <summary>
    /// The custom key tapped last, applied by <see cref="Execute"/>; null when none is pending.
    /// </summary>
    CustomKey? LastCustomKeyTapped { get; set; }

    void SetCustomKeyTapped(CustomKey customKey);

    /// <summary>
    /// Applies the pending custom key to an empty entry, added when there is none.
    /// </summary>
    Task Execute(object? parameter);

    /// <summary>
    /// Replaces the entries with editors for the given values.
    /// </summary>
    Task SetValues(IEnumerable<object?> values);
}
