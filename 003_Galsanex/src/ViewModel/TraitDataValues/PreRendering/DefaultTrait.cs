using Galsanex.Storage.Model.Mutable;

namespace Galsanex.ViewModel.TraitDataValues.PreRendering;

/// <summary>
/// A trait that only has a value type, used to produce the value a new field of that value type
/// starts with.
/// </summary>
public class DefaultTrait
{
    public int? ValueType { get; set; }

    /// <summary>
    /// The starting value: a collection with one empty entry for a collection trait; other value
    /// types start without a value (null).
    /// </summary>
    public object? Serialize() => ValueType == DataValueType.Collection ? new MutableDataCollection { null } : null;
}
