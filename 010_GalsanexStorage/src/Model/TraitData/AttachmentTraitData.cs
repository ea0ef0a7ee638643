/*
 * Holds a trait value made of attachment records, adding a display text derived from them and a
 * typed view of the trait's value type. The public constructors build a fresh entity from the
 * trait's id and data type, while the internal one wraps an entity already in storage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
///     Trait data that holds attachments with metadata
/// </summary>
public record AttachmentTraitData : TraitData<AttachmentInfo>
{
    protected override Type EqualityContract => typeof(AttachmentTraitData);

    internal AttachmentTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage storage = null) : base(entity, trait, storage)
    {
    }

    /// <summary>
    /// With no display text given, one is derived from the attachments themselves.
    /// </summary>
    public AttachmentTraitData(Trait trait, params AttachmentInfo[] attachmentInfo) : this(trait,
        GetDisplayText(attachmentInfo), attachmentInfo)
    {
    }

    /// <summary>
    /// Passes a null id, which the entity creation is left to fill.
    /// </summary>
    public AttachmentTraitData(Trait trait, string displayName = null, params AttachmentInfo[] attachmentInfo) : this(trait,
        displayName, null, attachmentInfo)
    {
    }

    /// <summary>
    /// The entity is stamped with the current local time and the trait's data type, so the value is
    /// tied to that trait.
    /// </summary>
    public AttachmentTraitData(Trait trait, string displayText = null, string id = null, params AttachmentInfo[] attachmentInfo)
        : base(
            TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, attachmentInfo, displayText, id),
            trait)
    {
    }

    /// <summary>
    /// Casts the trait's raw value type; null when the trait has none.
    /// </summary>
    public AttachmentValueTypes? ValueType => (AttachmentValueTypes?) Trait.ValueType;

    private static string GetDisplayText(IReadOnlyList<AttachmentInfo> attachmentInfo)
    {
        // One attachment gives its name; any other count gives text such as "3 attachments",
        // including "0 attachments" for an empty array.
        return attachmentInfo.Count == 1 ? attachmentInfo[0].Name : $"{attachmentInfo.Count} attachments";
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("AttachmentTraitData");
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
    public virtual bool Equals(AttachmentTraitData other)
    {
        // No fields are added here, so equality rests on the base comparison and its type
        // contract.
        return ReferenceEquals(this, other) || base.Equals(other);
    }

    /// <inheritdoc />
    protected AttachmentTraitData(AttachmentTraitData original) : base(original)
    {
    }
}
