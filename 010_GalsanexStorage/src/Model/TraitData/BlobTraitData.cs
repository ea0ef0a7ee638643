/*
 * Holds a trait value made of byte arrays, offering a typed view of the trait's value type. Public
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
///     Blob trait data
/// </summary>
public record BlobTraitData : TraitData<byte[]>
{
    /// <summary>
    /// Equality requires the other object to also report BlobTraitData.
    /// </summary>
    protected override Type EqualityContract => typeof(BlobTraitData);

    /// <summary>
    /// Chains with a null id, so the entity creation is left to fill it.
    /// </summary>
    public BlobTraitData(Trait trait, string displayText = null, params byte[][] value) : this(trait, null, displayText, value)
    {
    }

    /// <summary>
    /// Each params element is one byte-array value of the trait.
    /// </summary>
    public BlobTraitData(Trait trait, string id = null, string displayText = null, params byte[][] value) : base(
        TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value, displayText, id), trait)
    {
    }

    /// <summary>
    /// Used when loading from storage; the base ties the object to that cache.
    /// </summary>
    internal BlobTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage storage) : base(
        traitData, trait, storage)
    {
    }

    /// <summary>
    ///     Returns the ValueType of the <see cref="Trait"/>
    /// </summary>
    public BlobValueTypes? ValueType => (BlobValueTypes?) Trait.ValueType;

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("BlobTraitData");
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
    public virtual bool Equals(BlobTraitData other)
    {
        // No fields are added here, so equality rests on the base comparison.
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    /// <inheritdoc />
    protected BlobTraitData(BlobTraitData original) : base(original)
    {
    }
}
