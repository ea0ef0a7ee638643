namespace Galsanex.Storage.Model.Mutable;

using TraitData;

/// <summary>
/// An editable copy of trait data (see <see cref="MutableTraitData{T}"/>).
/// </summary>
public interface IMutableTraitData : IMutableGalsanexObject, ITraitData
{
    Trait Trait { get; set; }
    string TraitId { get; }
    DataType DataType { get; }
    object?[] Values { get; }
    object?[] GetValues();
    int ValuesCount { get; }
    string? DisplayText { get; set; }
    bool Deleted { get; set; }
    bool IsSkipped { get; set; }
    int Version { get; set; }
    DateTimeOffset UpdatedAt { get; set; }
    void ClearAndMarkDeleted();
    new TraitDataBase Original { get; }
    new TraitDataBase ToImmutableObject();
}

/// <summary>
/// An editable copy of trait data of type <typeparamref name="T"/>.
/// </summary>
public interface IMutableTraitData<out T> : IMutableTraitData where T : TraitDataBase
{
    new T ToImmutableObject();
}
