using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
/// Base class for all trait data. Used by datasync offline store in order to fetch them.
/// </summary>
public abstract record TraitData<T>: TraitDataBase
{
    // ID is handled by the base type.
    private T[]? _values;

    /// <summary>
    /// Create a new TraitData element and required wrapping.
    /// </summary>
    /// <param name="entity">The trait data entity</param>
    /// <param name="trait">The trait</param>
    /// <param name="storage">The storage(Typically null for new data)</param>
    internal TraitData(TraitDataEntity entity, Trait? trait,
        ICachedDataStorage? storage = null) : base(entity, trait,
        storage ?? trait?.Storage)
    {
    }

    /// <summary>
    /// The first value
    /// </summary>
    public T? Value => Values.FirstOrDefault();

    /// <summary>
    /// The values, automatically deserialized from the entity when required.
    /// </summary>
    public T[] Values
    {
        // Deserialized once and cached until OnUpdate clears it. Null or empty JSON gives an empty
        // array, so this never returns null.
        get => _values ??= DeserializeValues(Entity.ValuesArrayJson);
        // Sets the cache and the JSON together so they stay in step.
        internal init
        {
            _values = value;
            Entity = Entity with {ValuesArrayJson = MetaDataBase.Serialize(value)};
        }
    }

    public override int ValuesCount => Values.Length;

    /// <summary>
    /// Deserialize the specified json into an array.
    /// </summary>
    /// <param name="valuesJson">The values json</param>
    /// <returns>The deserialized array</returns>
    protected virtual T[] DeserializeValues(string? valuesJson)
    {
        // The JSON text "null" also yields an empty array. Malformed JSON throws a Newtonsoft
        // JsonException.
        if (string.IsNullOrEmpty(valuesJson))
            return Array.Empty<T>();
        return Newtonsoft.Json.JsonConvert.DeserializeObject<T[]>(valuesJson) ?? Array.Empty<T>();
    }

    /// <summary>
    /// Return the deserialized values. Currently used for sorting.
    /// </summary>
    /// <returns>An enumerable with the values of the given type.</returns>
    protected internal override System.Collections.IEnumerable GetDeserializedValues()
    {
        return Values ?? Array.Empty<T>();
    }

    /// <summary>
    /// firstValue is prepended. UpdateWith("t", 1, 2, 3) stores [1,2,3]. Passing only firstValue
    /// gives an empty params array, not null.
    /// </summary>
    public TraitData<T> UpdateWith(string? displayText, T firstValue, params T[]? values)
    {
        if (values == null)
            throw new NotSupportedException("Cannot update trait data with a null value");
        values = values.Prepend(firstValue).ToArray();
        // The Values init runs after Entity is set. It reserializes the JSON but keeps the new
        // DisplayText.
        var copy = this with {Entity = Entity with {ValuesArrayJson = MetaDataBase.Serialize(values), DisplayText = displayText}, Values = values,
            // This event manager is not related to the original trait data as the value is different.
            EventManager = new GalsanexObjectEventManager()};
        return copy;
    }

    /// <summary>
    /// Does not call the base. It only drops the cache so the next read uses the new entity's JSON.
    /// </summary>
    internal override void OnUpdate(TraitDataEntity traitDataEntity, ICachedDataStorage? storage)
    {
        _values = null;
    }

    public override string ToString()
    {
        return $"{DataType} {Id}: {Trait?.Name} - {Value}";
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", ");
        builder.Append(nameof(Values));
        builder.Append(" = ");
        builder.Append(Values);
        return true;
    }

    public override int GetHashCode()
    {
        // The values follow the entity's JSON, which the base already hashes.
        return base.GetHashCode();
    }

    public virtual bool Equals(TraitData<T>? other)
    {
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    /// <summary>
    /// The copy shares the cached array instance.
    /// </summary>
    protected TraitData(TraitData<T> original) : base(original)
    {
        _values = original._values;
    }
}
