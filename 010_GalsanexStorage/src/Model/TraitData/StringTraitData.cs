using System;
using System.Text;
using Microsoft.Datasync.Client.SQLiteStore;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
/// A trait-data value type of string. 
/// </summary>
public record StringTraitData : TraitData<string>
{
    /// <summary>
    /// Create a new StringTraitData where the Id is automatically generated.
    /// </summary>
    /// <param name="trait">The string associated with it.</param>
    /// <param name="displayText">The displayText associated with it. (skip for editors only)</param>
    /// <param name="value">The string</param>
    public StringTraitData(Trait trait, string? displayText = null,
        params string[] value) : this(trait, null, displayText, value)
    {
    }

    /// <summary>
    /// Create a new StringTraitData where the Id is automatically generated.
    /// </summary>
    /// <param name="trait">The string associated with it.</param>
    /// <param name="id">The Id automatically generated</param>
    /// <param name="displayText">The displayText associated with it. (skip for editors only)</param>
    /// <param name="value">The string</param>
    private StringTraitData(Trait trait, string? id, string? displayText = null,
        params string[] value) : base
    (
        TraitDataEntity.Create(
            trait.Id,
            DateTimeOffset.Now,
            0, trait.DataType, value,
            displayText,
            id, false), trait, null)
    {
    }

    /// <summary>
    /// Create a new StringTraitData with the specified Id. (Mainly used for testing purposes)
    /// </summary>
    /// <param name="trait">The string associated with it.</param>
    /// <param name="id">The Id automatically generated</param>
    /// <param name="displayText">The displayText associated with it. (skip for editors only)</param>
    /// <param name="values">The string</param>
    public static StringTraitData CreateWithId(Trait trait, string id,
        string? displayText, params string[] values)
    {
        // The caller supplies the id instead of leaving it to TraitDataEntity.Create.
        return new StringTraitData(trait, id, displayText, values);
    }

    /// <summary>
    /// Used for data read from the store. A null storage falls back to the trait's storage in the
    /// base.
    /// </summary>
    internal StringTraitData(TraitDataEntity traitData, Trait? trait, ICachedDataStorage? storage):base(traitData, trait, storage)
    {
    }

    /// <summary>
    /// Hides the inherited ValueType with the string-specific enum. Requires Trait.
    /// </summary>
    public new StringValueTypes? ValueType => (StringValueTypes?)Trait.ValueType;

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(StringTraitData));
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");
        builder.Append("ValueType = ");
        // The cast matches the property's type already. The value prints as its enum name, or as
        // nothing when null.
        builder.Append((StringValueTypes?)ValueType);
        return true;
    }
    
    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// Equality is the same as TraitData&lt;string&gt;.
    /// </summary>
    public virtual bool Equals(StringTraitData? other)
    {
        return ReferenceEquals(this, other) || (base.Equals(other));
    }

    protected StringTraitData(StringTraitData original) : base(original)
    {
    }
}
