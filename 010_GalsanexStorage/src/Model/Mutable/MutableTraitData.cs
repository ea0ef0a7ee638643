namespace Galsanex.Storage.Model.Mutable;

using Entity;
using MetaData;
using System.Text;
using TraitData;

/// <summary>
/// The mutable version of a <see cref="TraitData.TraitDataBase"/> instance.
/// See <see cref="TraitData.TraitData{TValue}"/> for the documentation on this type.
/// Do not use this type unless you are in a using block or call ToImmutableObject() at the end of the processing.
/// Resource consumed; you must dispose of this type or evaluate it when you are done.
/// </summary>
public abstract record MutableTraitData<TData, TValue> : MutableTraitData<TData>
    where TData : TraitData<TValue>
{

    /// <summary>
    /// Backing value for the <see cref="Values"/> property.
    /// </summary>
    private TValue[] values;

    /// <summary>
    /// Create a mutable version of a <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    /// <param name="original">The <see cref="TraitData.TraitData{TValue}"/> to mutate.</param>
    protected MutableTraitData(TData original) : base(original)
    {
        // The values are copied into a new array so that edits through Values cannot write into
        // the stored snapshot.
        values = original.Values.ToArray();
    }

    /// <summary>
    /// Create a new mutable version of a <see cref="TraitData.TraitData{TValue}"/> instance.
    /// </summary>
    /// <param name="trait">The <see cref="Trait"/> the data is about.</param>
    /// <param name="displayText">The friendly value of the data.</param>
    /// <param name="value">The value(s) of the data.</param>
    protected MutableTraitData(Trait trait, string displayText, params TValue[] value) : base(trait, displayText)
    {
        // The params array is kept as given, not copied.
        values = value;
    }

    /// <summary>
    /// The "primary" value this <see cref="TraitData.TraitData{TValue}"/> is concerned with.
    /// See <see cref="Values"/> to store multiple values.
    /// </summary>
    public TValue? Value
    {
        get => Values.FirstOrDefault();
        set
        {
            // Assigning null clears every value, not just the first one.
            if (value == null)
            {
                Values = Array.Empty<TValue>();
                return;
            }

            // Only the first slot is overwritten and any further values are kept, for example {a,
            // b} with Value = c gives {c, b}.
            if (Values.Length > 0)
            {
                Values[0] = value;
                return;
            }
            Values = new[] { value };
        }
    }

    /// <summary>
    /// Get or set the values held by this <see cref="TraitData.TraitData{TValue}"/> instance.
    /// Most use cases will only have one value, but this allows you to store multiple values.
    /// To modify the value, use this property.
    /// </summary>
    public TValue[] Values
    {
        get => values;
        set => values = value;
    }

    /// <inheritdoc />
    public override int ValuesCount => Values.Length;

    /// <inheritdoc />
    public override object[] GetValues()
        => Values is object?[] array ? array : Values.Cast<object?>().ToArray();

    /// <inheritdoc />
    public override void ClearAndMarkDeleted()
    {
        // The values and display text are cleared and the Deleted flag is set.
        Values = Array.Empty<TValue>();
        DisplayText = null;
        Deleted = true;
    }

    /// <summary>
    /// Converts the <see cref="Values"/> property into something that can be stored in the entity.
    /// Generally speaking, JSON serialization is used for this.
    /// </summary>
    /// <param name="values">The values to convert to an entity value.</param>
    /// <returns>The entity data for storage.</returns>
    protected internal virtual string ConvertToEntityValue(TValue[] values)
        => MetaDataBase.Serialize(values)!;

    /// <inheritdoc />
    public override TData ToImmutableObject()
    {
        if (Original != null)
        {
            // The change check works on a shallow copy of the stored entity, so it never mutates
            // the snapshot's own entity.
            var newEntity = (TraitDataEntity)(Original.Entity with { });
            newEntity.ValuesArrayJson = ConvertToEntityValue(Values);
            newEntity.TraitId = TraitId;
            // A skipped value is stored as the skip marker in place of the display text.
            newEntity.DisplayText = IsSkipped ? TraitDataBase.SkipCharacter : DisplayText;
            newEntity.DataType = DataType;
            newEntity.Deleted = Deleted;
            // The timestamp is part of the comparison, so a changed UpdatedAt alone yields a new
            // snapshot.
            newEntity.Updated = UpdatedAt.ToUnixTimeMilliseconds();
            newEntity.Version = Version;

            // Entity equality decides whether anything changed; when nothing did, the same
            // instance is returned.
            if (Original.Entity == newEntity)
            {
                return Original;
            }

            TData ret = (TData)((TraitData<TValue>)Original with { Trait = Trait, Values = Values.ToArray(), Entity = newEntity });
            // An active snapshot is not replaced, and each later call is compared against it
            // again.
            if (Original.IsActive)
            {
                return ret;
            }

            Original = ret;

            return ret;
        }
        // The first snapshot is built by the subclass from the current fields.
        Original = CreateNewImmutableObject();
        // If the new snapshot does not already read as skipped, its display text is set to the
        // skip marker and its stored values to an empty JSON array.
        if (Original.IsSkipped != IsSkipped && IsSkipped)
        {
            var skippedEntity = (TraitDataEntity)(Original.Entity with { });
            skippedEntity.DisplayText = TraitDataBase.SkipCharacter;
            skippedEntity.ValuesArrayJson = "[]";
            var value = (TData)((TraitDataBase)Original with { Entity = skippedEntity });
            Original = value;

        }
        // The timestamp is synced from the snapshot, so the next call compares equal unless
        // something is edited.
        UpdatedAt = Original.UpdatedAt;

        return Original;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(nameof(MutableTraitData<TData, TValue>));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Value = ");
        builder.Append(Value);
        builder.Append(", Values = ");
        builder.Append(Values);

        return true;
    }
}
