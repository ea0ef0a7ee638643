/*
 * Holds a trait value made of booleans, offering a typed view of the trait's value type. Public
 * constructors create a new entity stamped with the current time and the trait's id and data type,
 * while the internal one wraps a stored entity together with its cache.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
///     Trait data for bools
/// </summary>
public record BoolTraitData : TraitData<bool>
{
    /// <summary>
    /// Equality requires the other object to also report BoolTraitData.
    /// </summary>
    protected override Type EqualityContract => typeof(BoolTraitData);

    /// <summary>
    /// Chains with a null id, so the entity creation is left to fill it.
    /// </summary>
    public BoolTraitData(Trait trait, string displayText = null, params bool[] value) : this(trait, null, displayText,
        value)
    {
    }

    /// <summary>
    /// Here id has no default, so callers must name it to reach this overload.
    /// </summary>
    public BoolTraitData(Trait trait, string id, string displayText = null, params bool[] value) : base(
        TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value, displayText, id), trait)
    {
    }

    /// <summary>
    /// Used when loading from storage; the base ties the object to that cache.
    /// </summary>
    internal BoolTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage storage) : base(
        traitData, trait, storage)
    {
    }

    /// <summary>
    ///     Returns the ValueType of the <see cref="Trait"/>
    /// </summary>
    public BoolValueTypes? ValueType => (BoolValueTypes?) Trait.ValueType;

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BoolTraitData");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // ReSharper disable once BaseMethodCallWithDefaultParameter
        if (base.PrintMembers(builder))
        {
            // The separator is written only when the base wrote members.
            builder.Append(", ");
        }

        builder.Append("ValueType = ");
        builder.Append(ValueType);
        return true;
    }

    /// <inheritdoc />
    [Pure]
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <inheritdoc />
    public virtual bool Equals(BoolTraitData other)
    {
        // No fields are added here, so equality rests on the base comparison.
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    /// <inheritdoc />
    protected BoolTraitData(BoolTraitData original) : base(original)
    {
    }
}
