/*
 * Wraps a trait's whole-number values in a TraitData record. Its constructors either build a fresh
 * entity from the values or wrap an existing one, and its printing and equality add only ValueType
 * to what the base record already covers.
 */
using System;
using System.Text;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData;

public record NumberTraitData : TraitData<long>
{
    public NumberTraitData(Trait trait, string? displayText = null, params long[] value) : this(trait, null, displayText,
        value)
    {
    }

    /// <summary>
    /// Storage is passed as null, so the base TraitData constructor falls back to trait.Storage.
    /// </summary>
    public NumberTraitData(Trait trait,
        string? id, string? displayText = null, params long[] value) : base(TraitDataEntity.Create(trait.Id,
        DateTimeOffset.Now, 0, trait.DataType, value, displayText, id, false), trait, null)
    {
    }
    
    internal NumberTraitData(TraitDataEntity traitData, Trait? trait, ICachedDataStorage? storage): base(traitData,
        trait, storage)
    {
    }
    
    public NumberValueTypes? ValueType => (NumberValueTypes?)Trait.ValueType;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(NumberTraitData));
        builder.Append(" { ");
        // PrintMembers here always returns true, so a space always comes before the closing brace.
        if (this.PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ValueType = ");
        builder.Append(ValueType);
        return true;
    }
    
    public override int GetHashCode()
    {
        // No fields are added, so hashing and equality rely only on the base record.
        return base.GetHashCode();
    }

    public virtual bool Equals(NumberTraitData? other)
    {
        return ReferenceEquals(this, other) || (base.Equals(other));
    }

    /// <summary>
    /// Used by with-expressions such as UpdateWith.
    /// </summary>
    protected NumberTraitData(NumberTraitData original) : base(original)
    {
    }
}
