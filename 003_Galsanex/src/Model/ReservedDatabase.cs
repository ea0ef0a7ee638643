/*
 * Extension helpers for record search, geometry trait data and reserved (globally named) data
 * objects. Search awaits a storage query and wraps each hit in a RecordViewModel that carries the
 * query. InitReserved gives a data object a reserved name: the one passed in, its existing one, or
 * one built by GenerateReservedId and ToReservedName. It then stores that renamed copy in a shared
 * container list. NormalizeIdentifier and IsReserved are standalone string and flag checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Humanizer;
using Galsanex.Storage;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Model;

public static class ReservedDatabase
{
    /// <summary>
    /// Converts raw records to search results with proper data cluster support
    /// </summary>
    public static IEnumerable<RecordViewModel> ToSearchResults(this IEnumerable<Record> results, IProjectStorage storage, RecordQuery? query)
    {
        // The Select is deferred, so each enumeration of the result calls ToViewModel again and
        // creates new view model instances.
        return results.Select(t => t.ToViewModel(storage, query));
    }

    /// <summary>
    /// Converts a raw record to a view model with proper data cluster support
    /// </summary>
    public static RecordViewModel ToViewModel(this Record record, IProjectStorage storage, RecordQuery? query = null)
    {
        return new RecordViewModel(record, storage) { SearchQuery = query };
    }

    /// <summary>
    /// Fetches the record's trait data that holds geometry, typed for the geometry renderers.
    /// </summary>
    public static async Task<IReadOnlyCollection<RecordData<Galsanex.Storage.Model.TraitData.GeoSpatialTraitData>>> FetchGeoSpatialTraitData(this Record record)
    {
        var recordData = await record.FetchRecordData();
        // OfType keeps only entries whose runtime type is the geospatial RecordData, and ToList
        // turns them into a fixed collection.
        return recordData.OfType<RecordData<Galsanex.Storage.Model.TraitData.GeoSpatialTraitData>>().ToList();
    }

    /// <summary>
    /// Search the database for records
    /// </summary>
    public static async Task<IEnumerable<RecordViewModel>> Search(this IProjectStorage storage, RecordQuery query)
    {
        var results = await storage.SearchRecords(query);
        // The storage call is awaited here, but wrapping the results into view models stays lazy.
        return results.ToSearchResults(storage, query);
    }

    public static bool IsReserved<T>(this T dataobject) where T : GalsanexData
    {
        if (dataobject == null)
            return false;

        // A null object is never reserved; any non-empty ReservedName counts, whatever its value.
        if (!string.IsNullOrEmpty(dataobject.ReservedName))
            return true;
        return false;
    }

    public static string? NormalizeIdentifier(this string? identifierString)
    {
        // Null or empty input gives null, but input whose characters are all dropped below gives
        // an empty string.
        if (string.IsNullOrEmpty(identifierString)) return null;

        var builder = new StringBuilder();
        // Humanizer's Underscore lowercases and joins words with underscores. The loop keeps
        // lowercase letters, digits and underscores, turns the four separators into an underscore
        // and drops everything else.
        var data = identifierString!.Underscore();

        for (var index = 0; index < data.Length; index++)
        {
            var c = data[index];
            if (char.IsLower(c) || char.IsNumber(c) || c == '_')
            {
                // A digit at the start of the output gets a leading underscore, so "3d" becomes
                // "_3d".
                if (char.IsNumber(c) && builder.Length == 0)
                    builder.Append('_');
                builder.Append(c);
                continue;
            }

            if (c is '/' or ':' or ';' or '\\')
                builder.Append("_");
        }

        // Trailing underscores are trimmed but leading ones are kept.
        return builder.ToString().TrimEnd('_');
    }

    /// <summary>
    /// Allows the form to be used globally and not just locally by being associated with a global identifier
    /// that can be used by another project to gain a copy of the form
    /// </summary>
    internal static T InitReserved<T>(this T dataobject, IList<GalsanexData>? container, string? reservedId,
        bool useCurrentUser = true)
        where T : GalsanexData
    {
        // The explicit reservedId wins, then the object's own ReservedName, then a generated name
        // when the object has an Id.
        reservedId ??= dataobject.ReservedName;

        if (string.IsNullOrEmpty(reservedId) && dataobject.Id.Length > 0)
            reservedId = GenerateReservedId(dataobject);

        // This check runs before the container is touched, so a conflicting call leaves the
        // container unchanged.
        if (dataobject.ReservedName != null && reservedId != null && dataobject.ReservedName != reservedId)
            throw new InvalidOperationException("Ambiguous reserved name. ReservedName and reservedId cannot both be set differently");


        if (reservedId != null)
            dataobject = dataobject with { ReservedName = reservedId };

        if (container != null)
        {
            // IndexOf matches by the element type's equality, so an equal entry that is a
            // different instance is replaced with the renamed copy.
            var i = container.IndexOf(dataobject);
            if (i >= 0)
            {
                if (!ReferenceEquals(container[i], dataobject))
                    container[i] = dataobject;
            }
            else
            {
                container.Add(dataobject);
            }
        }

        return dataobject;
    }

    private static string? GenerateReservedId(GalsanexData data)
    {
        // The order is: a non-UUID reserved name, then a non-UUID Id longer than three characters,
        // then a name-based id, and finally the raw Id.
        if (data.ReservedName != null && !UUID.IsUuid(data.ReservedName))
            return data.ReservedName;

        if (data.Id.Length > 3 && !UUID.IsUuid(data.Id))
            return data.Id;

        string? reservedName;

        // For example, an Id of "a1b2c3..." gives "_a1b2".
        var idPostfix = "_" + data.Id[..Math.Min(4, data.Id.Length)];
        switch (data)
        {
            case RecordType recordType:
                // A name with three or fewer kept characters, such as "Job", gets null from
                // ToReservedName and falls through to the Id.
                reservedName = ToReservedName(recordType.Name, idPostfix);
                if (!string.IsNullOrEmpty(reservedName)) break;
                goto default;
            case Trait trait:
                reservedName = ToReservedName(trait.Name, idPostfix);
                if (!string.IsNullOrEmpty(reservedName)) break;
                goto default;
            case RecordTypeTrait recordTypeTrait:
                reservedName = ToReservedName($"{recordTypeTrait.RecordType.Name}-{recordTypeTrait.GetTraitName()}", idPostfix);
                if (reservedName != null) break;
                goto default;
            default:
                reservedName = data.Id;
                break;
        }

        return reservedName;
    }

    private static string? ToReservedName(string text, string salt)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var builder = new StringBuilder();

        var index = 0;
        foreach (var c in text)
        {
            index++;
            // Texts over 21 characters are shortened: after 16 kept characters, ".." is inserted
            // once and everything up to the last five characters is skipped. A 30-character
            // "abc…z1234" becomes "abcdefghijklmnop..z1234".
            if (builder.Length > 15 && text.Length > 21)
            {
                if (builder.Length == 16)
                    builder.Append("..");

                if (index <= (text.Length - 5))
                    continue;
            }

            // A character is kept only when its byte cast lies between 33 and 124, so spaces are
            // dropped and do not count toward the 16.
            var b = (byte)c;
            if (b > 32 && b < 125)
                builder.Append(c);
        }

        // Append the unique id, we need to make picking the data object unique
        if (builder.Length > 3)
        {
            // always append a unique UUID fragment
            builder.Append(salt);
        }
        else
        {
            // Three or fewer kept characters give null instead of a name.
            return null;
        }


        return builder.ToString();
    }

}
