/*
 * Computes the default values for one trait of a record type and returns them as a list of
 * strings. Both public overloads pass to GetDefaultValue. One takes the default-value metadata as
 * an argument; the other reads it from the trait's own metadata. The strategy chooses the source.
 * Predefined uses a configured value, the select list's default options, or an auto-sequence
 * label. Retained copies this trait's string values from the most recently updated record of the
 * same type. Any other strategy returns an empty list.
 */
using Galsanex.Storage.Model.Query;
using Newtonsoft.Json;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.Storage.Model.MetaData;

public static class DefaultValueExtensions
{
    public static async Task<IReadOnlyList<string>> GetDefaultValues(this RecordTypeTrait recordTypeTrait, DefaultValueMetaData defaultValueMetaData,
    IDataStorage dataStorage)
    {
        return await GetDefaultValue(recordTypeTrait, defaultValueMetaData, dataStorage);
    }//GetDefaultValues()

    public static async Task<IReadOnlyList<string>> GetDefaultValues(this RecordTypeTrait recordTypeTrait, IDataStorage dataStorage)
    {
        var defaultValueMetaData = recordTypeTrait.Trait.MetaData.DefaultValue;
        return await GetDefaultValue(recordTypeTrait, defaultValueMetaData, dataStorage);
    }//GetDefaultValues()

    private static async Task<IReadOnlyList<string>> GetDefaultValue(RecordTypeTrait recordTypeTrait, DefaultValueMetaData? defaultValueMetaData, IDataStorage dataStorage)
    {
        if (dataStorage is null)
        {
            throw new ArgumentNullException(nameof(dataStorage));
        }

        // The null-conditional check also throws when recordTypeTrait itself is null, and it
        // reports the error under the name TraitId.
        if (string.IsNullOrEmpty(recordTypeTrait?.TraitId))
        {
            throw new ArgumentException("Value cannot be null or empty.", "TraitId");
        }

        if (defaultValueMetaData is null)
        {
            return Array.Empty<string>();
        }

        var traitId = recordTypeTrait.TraitId;

        // When no strategy is set, the code infers one: no DefaultValue and no AutoSequence gives
        // None, and anything else gives Predefined. For example, AutoSequence true with a null
        // DefaultValue gives Predefined.
        var strategy = defaultValueMetaData.Strategy ??
            (defaultValueMetaData.DefaultValue is null && defaultValueMetaData.AutoSequence != true ?
                DefaultValueStrategy.None :
                DefaultValueStrategy.Predefined);

        switch (strategy)
        {
            case DefaultValueStrategy.Predefined:
                var defaultValue = defaultValueMetaData.DefaultValue as string;

                var selectListOptions = recordTypeTrait.Trait.MetaData?.SelectListOptions;
                if (selectListOptions is not null)
                {
                    // For a select list, a non-empty default value must be a JSON string array,
                    // and all of its entries are returned. When the value is empty, the options
                    // flagged Default are returned instead. This branch returns before the
                    // auto-sequence step is reached.
                    if (defaultValue?.Length > 0)
                    {
                        return JsonConvert.DeserializeObject<string[]>(defaultValue);
                    }
                    else
                    {
                        var items = await SelectListOptions.FindListItems(dataStorage, string.Empty, recordTypeTrait.Trait);
                        return items.Where(item => item.Default).Select(i => i.Id).ToArray();
                    }
                }//if::SelectList

                // Appends the next sequence number to the default value, or to the record type
                // name when the value is null. A stored sequence of 4 with the name Tree gives
                // "Tree 5", and no stored sequence gives 1. With an empty default, Trim turns " 5"
                // into "5".
                if (defaultValueMetaData.AutoSequence == true)
                {
                    var sequenceData = await recordTypeTrait.GetSequenceNumber(dataStorage);
                    var number = (sequenceData?.Value ?? 0) + 1;
                    defaultValue ??= recordTypeTrait.RecordType.Name;
                    defaultValue += $" {number}";
                    defaultValue = defaultValue.Trim();
                }//if::AUTO

                return !string.IsNullOrWhiteSpace(defaultValue) ?
                    [defaultValue] :
                    Array.Empty<string>();

            case DefaultValueStrategy.Retained:
                // Only the single most recently updated record of this record type is fetched.
                var response = await dataStorage.SearchRecords(new RecordQuery
                    {
                        RecordTypeFilters = [recordTypeTrait.RecordTypeId],
                        Limit = 1,
                        SortOption = SortOption.Updated,
                        Descending = true
                    }).ConfigureAwait(false);            

                var lastRecord = response.FirstOrDefault();
                if (lastRecord is null)
                {
                    return Array.Empty<string>();
                }

                IReadOnlyList<RecordData> recordData = await lastRecord.FetchRecordData().ConfigureAwait(false);
                // Only string data for this trait id is kept. Data of other types for the same
                // trait is ignored.
                var stringDatum = recordData.OfType<RecordData<StringTraitData>>().Where(d => d.Trait.Id == traitId).ToList();

                return stringDatum.Any() ? stringDatum.SelectMany(d => d.TraitData.Values).ToList() : Array.Empty<string>();
        }

        return Array.Empty<string>();
    }
}
