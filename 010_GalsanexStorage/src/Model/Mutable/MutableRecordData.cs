/*
 * Holds a record's editable trait data as a dictionary from RecordTypeTrait to mutable values. It
 * can remember the immutable dictionary it was copied from, and that snapshot drives both
 * HasChanges and equality. ToImmutableData converts the current entries back, and the extension
 * method is the route from immutable data into this type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Galsanex.Storage.Model.TraitData;
#pragma warning disable CA1310

namespace Galsanex.Storage.Model.Mutable;

public class MutableRecordData : Dictionary<RecordTypeTrait, IMutableTraitData>, IEquatable<MutableRecordData>
{
    /// <summary>
    /// Snapshot of the source data; it stays null when the instance is built from mutable data.
    /// </summary>
    private readonly IReadOnlyDictionary<RecordTypeTrait, TraitDataBase>? _original;

    public MutableRecordData(IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data)
    {
        _original = data;
        foreach (var kvp in data)
        {
            // Each immutable value gets its own mutable copy, and the snapshot keeps the original
            // values for comparison.
            Add(kvp.Key, (IMutableTraitData)MutableTraitData.Create<TraitDataBase>(kvp.Value));
        }
    }
    /// <summary>
    /// Entries are copied by reference, and no snapshot is kept.
    /// </summary>
    public MutableRecordData(Dictionary<RecordTypeTrait, IMutableTraitData> data)
    {
        foreach (var kvp in data)
        {
            Add(kvp.Key, kvp.Value);
        }
    }

    public bool HasChanges
    {
        get
        {
            // A change is reported when there is no snapshot, when the counts differ, when a
            // current key is absent from the snapshot, or when any value's GetHasChanges is true.
            // For example, removing one trait and adding another keeps the count the same but
            // fails the key check.
            if (_original is null) return true;
            if (_original.Count != Count) return true;
            foreach (var row in this)
            {
                if (!_original.ContainsKey(row.Key)) return true;
                if (row.Value.GetHasChanges())
                    return true;
            }
            return false;
        }
    }

    public bool Equals(MutableRecordData? other)
    {
        if (ReferenceEquals(null, other)) return false;
        if (ReferenceEquals(this, other)) return true;
        // Equality compares snapshots, not current entries: two instances with no snapshot are
        // equal, and a missing snapshot matches an empty one.
        if (_original is null) return other._original is null || other._original.Count == 0;
        // Here the current Count, not a snapshot, is what is tested.
        if (other._original is null) return Count == 0;
        if (_original.Count != other._original.Count) return false;
        foreach (var row in _original)
        {
            if (!other._original.ContainsKey(row.Key)) return false;
            if (row.Value != other._original[row.Key]) return false;
        }

        return true;
    }

    public static bool operator ==(MutableRecordData? left, MutableRecordData? right)
    {
        return Equals(left, right);
    }

    public static bool operator !=(MutableRecordData? left, MutableRecordData? right)
    {
        return !Equals(left, right);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((MutableRecordData)obj);
    }

    /// <inheritdoc />
    [SuppressMessage("ReSharper", "NonReadonlyMemberInGetHashCode")]
    public override int GetHashCode()
    {
        // The hash comes from the snapshot object, or is 0 when there is none.
        return _original?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Builds a new dictionary, converting each value with ToImmutableObject.
    /// </summary>
    public IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> ToImmutableData() => this.ToDictionary(k => k.Key, v => v.Value.ToImmutableObject());
}

/// <summary>
/// Editable copies of trait data.
/// </summary>
public static class MutableRecordDataExtensions
{
    public static MutableRecordData ToMutableData(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> data) => new(data);
}
