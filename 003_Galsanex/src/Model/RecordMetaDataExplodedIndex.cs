/*
 * Maps record metadata field names to fixed integer slots and back. FromString accepts a numeric
 * string or one of several lowercased aliases, while ToString returns the canonical name for slots
 * 0 to 5.
 */
using System;

namespace Galsanex.Model;

public static class RecordMetaDataExplodedIndex
{
    public const int NameIndex = 0;
    public const int IdIndex = 1;
    public const int CreatedIndex = 2;
    public const int UpdatedIndex = 3;
    public const int StyleIndex = 4;
    public const int GeometryIndex = 5;
    /// <summary>
    /// This value lies outside the 0 to 5 range, and ToString has no arm for it.
    /// </summary>
    public const int ForeignKeyIndex = 0x0F00_0000;

    public const string RecordName = "record_name";
    public const string IdString = "id";
    public const string CreatedString = "__created";
    public const string UpdatedString = "__updated";
    public const string StyleString = "__style";
    public const string GeometryString = "geometry";

    public static string ToString(int index) => index switch
    {
        NameIndex => RecordName,
        IdIndex => IdString,
        CreatedIndex => CreatedString,
        UpdatedIndex => UpdatedString,
        StyleIndex => StyleString,
        GeometryIndex => GeometryString,
        _ => throw new ArgumentOutOfRangeException(nameof(index))
    };

    public static int FromString(string indexName)
    {
        // A numeric string is returned as is with no range check, so "42" yields 42.
        if (int.TryParse(indexName, out var idx))
            return idx;

        // Lower-casing makes aliases case-insensitive, so "CreatedAt" maps to CreatedIndex; a null
        // name falls to the default arm and throws.
        return indexName?.ToLowerInvariant() switch
        {
            "name" or RecordName or "recordname" => NameIndex,
            "__id" or IdString => IdIndex,
            CreatedString or "createdat" or "created" or "localcreated" or "local_created" => CreatedIndex,
            UpdatedString or "updatedat" or "updated" or "localupdated" or "local_updated" => UpdatedIndex,
            "foreign_key" or "foreignkey" => ForeignKeyIndex,
            StyleString => StyleIndex,
            GeometryString => GeometryIndex,
            _ => throw new ArgumentOutOfRangeException($"Unable to determine metadata index from '{indexName}'"),
        };
    }
}
