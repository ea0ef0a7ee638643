#nullable enable
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Model.TraitData;

/// <summary>
/// Flattens trait data, keyed by RecordTypeTrait or by string, into string-keyed TraitDataEntity
/// dictionaries for JSON.
/// </summary>
public static class TraitDataExtensions
{
    /// <summary>
    /// Converts a Dictionary of TraitDataBase objects into a serialized JSON string.
    /// </summary>
    /// <param name="traitData">The trait data collection</param>
    /// <returns>The JSON serialized string</returns>
    public static string Serialize(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData)
        => MetaDataBase.Serialize((traitData).ToSerializableDictionary());

    /// <summary>
    /// Converts a Dictionary of TraitDataBase objects into a serialized JSON string.
    /// </summary>
    /// <param name="traitData">The trait data collection</param>
    /// <returns>The JSON serialized string</returns>
    public static string Serialize(this Dictionary<RecordTypeTrait, TraitDataBase> traitData)
        => MetaDataBase.Serialize((traitData).ToSerializableDictionary());

    /// <summary>
    /// Converts a Dictionary of TraitDataBase objects into a serialized JSON string.
    /// </summary>
    /// <param name="traitData">The trait data collection</param>
    /// <returns>The JSON serialized string</returns>
    public static string Serialize(this IReadOnlyDictionary<string, TraitDataBase> traitData)
        => MetaDataBase.Serialize((traitData).ToSerializableDictionary());

    /// <summary>
    /// Converts a Dictionary of TraitData entities into a serialized JSON string.
    /// </summary>
    /// <param name="traitData">The trait data collection</param>
    /// <returns>The JSON serialized string</returns>
    internal static string Serialize(this IReadOnlyDictionary<string, TraitDataEntity> traitData)
        => MetaDataBase.Serialize(traitData);

    /// <summary>
    /// String keys are kept as given. The result has the same shape as ToSerializableDictionary.
    /// </summary>
    internal static Dictionary<string, TraitDataEntity> ToTraitDataCache(this IReadOnlyDictionary<string, TraitDataBase> traitData)
        => traitData.ToDictionary(t => t.Key, t => ToSerializableTraitData(t.Value));

    /// <summary>
    /// Keys become RecordTypeTrait.Id. Two keys with the same Id make ToDictionary throw
    /// ArgumentException.
    /// </summary>
    internal static Dictionary<string, TraitDataEntity> ToTraitDataCache(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData)
       => traitData.ToDictionary(t => t.Key.Id, t => ToSerializableTraitData(t.Value));

    /// <summary>
    /// Same key rule: duplicate Ids throw, because the output is keyed by Id only.
    /// </summary>
    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this IReadOnlyDictionary<RecordTypeTrait, TraitDataBase> traitData)
        => traitData.ToDictionary(kv => kv.Key.Id, kv => ToSerializableTraitData(kv.Value));

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this IReadOnlyDictionary<string, TraitDataBase> traitData)
                => traitData.ToDictionary(kv => kv.Key, kv => ToSerializableTraitData(kv.Value));

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this Dictionary<RecordTypeTrait, TraitDataBase> traitData)
        => traitData.ToDictionary(kv => kv.Key.Id, kv => ToSerializableTraitData(kv.Value));

    /// <summary>
    /// Exact-type overload. A Dictionary argument binds here ahead of the IReadOnlyDictionary form.
    /// </summary>
    internal static string Serialize(this Dictionary<string, TraitDataBase> traitData)
        => MetaDataBase.Serialize((traitData).ToSerializableDictionary());

    internal static string Serialize(this Dictionary<string, TraitDataEntity> traitData)
        => MetaDataBase.Serialize(traitData);

    internal static Dictionary<string, TraitDataEntity> ToSerializableDictionary(this Dictionary<string, TraitDataBase> traitData)
     => traitData.ToDictionary(kv => kv.Key, kv => ToSerializableTraitData(kv.Value));

    /// <summary>
    /// Each value is stored as its entity via ToEntity.
    /// </summary>
    private static TraitDataEntity ToSerializableTraitData(this TraitDataBase traitData) 
        => traitData.ToEntity();

    /// <summary>
    /// The id combines the trait id, record id, the value at index and the index itself. For
    /// example, the same value at indexes 0 and 2 gives two different ids. The index must lie
    /// within Values, or indexing throws.
    /// </summary>
    public static string GetLinkId(this RecordData<LinkTraitData> linkData, int index) => Link.GenerateLinkId(linkData.RecordTypeTrait.Id, linkData.Record.Id, linkData.TraitData.Values[index], index);

    /// <summary>
    /// Retrieves the Link contained at the given index of a LinkTraitData's values
    /// </summary>
    /// <param name="linkData">The <seealso cref="RecordData{LinkTraitData}"/> to retrieve the link from.</param>
    /// <param name="index">List index</param>
    /// <param name="storage">The <seealso cref="IDataStorage"/>.</param>
    /// <returns>The <seealso cref="Link"/>.</returns>
    public static Task<Link> GetLink(this IDataStorage storage, RecordData<LinkTraitData> linkData, int index) => linkData.GetLink(index, storage);

    /// <summary>
    /// Retrieves the Link contained at the given index of a LinkTraitData's values
    /// </summary>
    /// <param name="linkData">The <seealso cref="RecordData{LinkTraitData}"/> to retrieve the link from.</param>
    /// <param name="index">List index</param>
    /// <param name="storage">The <seealso cref="IDataStorage"/>.</param>
    /// <returns>The <seealso cref="Link"/>.</returns>
    public static Task<Link> GetLink(this RecordData<LinkTraitData> linkData, int index, IDataStorage storage) => storage.LookupAsync<Link>(linkData.GetLinkId(index));
}
