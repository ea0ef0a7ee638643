/*
 * Adds the old trait's form columns and turns its metadata into TraitSettings. Equality here also
 * compares ValueType.
 */
using System;
using SQLite;
using Galsanex.Shared;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Migration;

partial record OldTrait
{
    [Column("category")] public string Category
    {
        get;
        set;
    }

    [Column("form_id")] public string FormId
    {
        get;
        set;
    }

    [Column("sort_order")] public int SortOrder
    {
        get;
        set;
    }

    [Column("required")] public bool IsRequired
    {
        get;
        set;
    }

    public TraitSettings ToTraitSettings()
    {
        // The result is null when there is no metadata, or when HasPropertiesSet reports that none
        // of the keys read below set anything.
        var meta = MetaData == null ? null : MetaData.ToMetaData();
        if (meta == null)
        {
            return null;
        }
        var settings = new TraitSettings();
        if (meta.TryGetValue(OldInputTraitProperties.DefaultValue, out var defaultValue))
        {
            // Each cast expects a string for text keys and a bool for the flags; a stored value of
            // another type throws on the cast.
            settings.DefaultValue = (string)defaultValue;
        }

        if (meta.TryGetValue(OldInputTraitProperties.Options, out object options))
        {
            settings.Options = (string)options;
        }

        if (meta.TryGetValue(OldInputTraitProperties.Prefix, out var prefix))
        {
            settings.Prefix = (string)prefix;
        }

        if (meta.TryGetValue(OldInputTraitProperties.Suffix, out var suffix))
        {
            settings.Suffix = (string)suffix;
        }

        if (meta.TryGetValue(OldInputTraitProperties.IsSecure, out var isSecure))
        {
            settings.IsSecure = (bool)isSecure;
        }

        // Reads the IsFirst key.
        if (meta.TryGetValue(OldInputTraitProperties.IsFirst, out var isFirst))
        {
            settings.IsFirst = (bool)isFirst;
        }

        return settings.HasPropertiesSet() ? settings : null;
    }

    public virtual bool Equals(OldTrait obj)
    {
        // A null argument fails the pattern and returns false.
        if (!(obj is OldTrait other))
        {
            return false;
        }

        // Both the base equality and ValueType must match. GetHashCode adds the ValueType hash so
        // that equal traits still hash alike.
        return base.Equals(other) && ValueType == other.ValueType;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode() + ValueType.GetHashCode();
    }
}
