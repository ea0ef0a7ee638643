/*
 * Reads and writes the choices of select-list traits, which storage keeps as TemplateData records
 * of type SelectableValue tied to a trait, and gives each choice a display color. Listing and
 * searching query storage and unwrap each record through ToSelectListData into a SelectListItem.
 * Lookup first tries the key built by SelectListData.GenerateId and then falls back to a
 * reserved-name query. Insertion checks the item's key before writing and handles a clash by
 * reusing the stored record, renaming the item or refusing. Colors come from a fixed palette
 * chosen by the text's hash unless the item already has one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model.MetaData;

public record SelectListOptions
{
    /// <summary>
    /// Fixed palette indexed by GenerateColorFromCode; changing its order or length changes the
    /// color of every item that has no saved Color.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<string> Colors { get; } = new List<string>
    {
        // Pastel Colors.
        // 100-color from Material Design - https://m2.material.io/design/color/the-color-system.html#tools-for-picking-colors
        "#CFD8DC", // Blue Grey 100
        "#ffcdd2", // Red 100
        "#F8BBD0", // Pink 100
        "#E1BEE7", // Purple 100
        "#D1C4E9", // DeepPurple 100
        "#C5CAE9", // Indigo 100
        "#BBDEFB", // Blue 100
        "#B3E5FC", // LightBlue 100
        "#B2EBF2", // Cyan 100
        "#B2DFDB", // Teal 100
        "#C8E6C9", // Green 100
        "#DCEDC8", // LightGreen 100
        "#F0F4C3", // Lime 100
        "#FFF9C4", // Yellow 100
        "#FFECB3", // Amber 100
        "#FFE0B2", // Orange 100
        "#FFCCBC", // DeepOrange 100
        "#D7CCC8", // Brown 100
        "#E0E0E0", // Gray 300
    };

    [JsonProperty("multi")]
    public bool? IsMultiSelect { get; init; }
    [JsonProperty("add")]
    public bool? UserCanAdd { get; init; }
    [JsonProperty("colored")]
    public bool? SupportsColor { get; init; }
    [JsonProperty("delete")]
    public bool? UserCanDelete { get; init; }

    /// <summary>
    /// An item's own non-empty Color wins; otherwise the color is chosen from the text's hash, so
    /// items with equal text get the same palette entry.
    /// </summary>
    public static string GenerateColorForItem(SelectListItem item)
    {
        if (!string.IsNullOrEmpty(item.Color))
        {
            return item.Color;
        }

        int hashCode = item.Text.GetHashCode();
        return GenerateColorFromCode(hashCode);
    }

    public static string GenerateColorFromCode(int hashCode)
    {
        // Example: a hash of -45 gives Math.Abs 45, and 45 % 19 palette entries is index 7, the
        // eighth color; Math.Abs throws OverflowException for int.MinValue.
        int colorIndex = Math.Abs(hashCode) % Colors.Count;
        return Colors[colorIndex];
    }

    public static async Task<IReadOnlyList<SelectListItem>> FindListItems(IDataStorage storage, string? searchText, Trait trait, int? limit = null)
    {
        // Null or empty search returns the normal option list, capped at the limit or else 100.
        if (string.IsNullOrEmpty(searchText))
        {
            return await GetListOptions(storage, trait, limit ?? 100);
        }

        // Storage filters on metadata containing the search text and applies the limit there, so
        // the text check below can leave fewer than limit items.
        IReadOnlyCollection<TemplateData> data = await storage.GetTemplateData(new TemplateDataQuery
        {
            TraitId = trait.Id,
            Type = TemplateDataType.SelectableValue,
            MetaDataContains = searchText,
            Limit = limit,
        });

        var result = new List<SelectListItem>();
        foreach (TemplateData datum in data)
        {
            SelectListData selectListData = datum.ToSelectListData();
            // Only matches in the display text are kept, compared ignoring case under the current
            // culture; a record that matched elsewhere in its metadata is dropped.
            if (selectListData.Value.Text.Contains(searchText, StringComparison.CurrentCultureIgnoreCase))
            {
                result.Add(selectListData.Value);
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the ID at position index of the trait data's values and resolves it within that trait.
    /// </summary>
    public static async Task<SelectListItem?> LookupListItem(IDataStorage storage, Model.TraitData.StringTraitData traitData, int index)
    {
        string id = traitData.Values[index];
        return await LookupListItem(storage, id, traitData.TraitId).ConfigureAwait(false);
    }

    public static async Task<SelectListItem?> LookupListItem(IDataStorage storage, string? id, string traitId)
    {
        SelectListData? datum = await LookupListData(storage, id, traitId).ConfigureAwait(false);

        return datum?.Value;
    }

    /// <summary>
    /// Tries a direct key lookup first; if nothing is stored under that key, queries for a record
    /// in the trait whose reserved name equals id, taking the first match, or null when there is
    /// none.
    /// </summary>
    public static async Task<SelectListData?> LookupListData(IDataStorage storage, string? id, string traitId)
    {
        var lookupId = SelectListData.GenerateId(id, traitId);
        TemplateData? savedData = await storage.LookupAsync<TemplateData>(lookupId).ConfigureAwait(false);
        if (savedData is not null)
        {
            return savedData.ToSelectListData();
        }

        IReadOnlyCollection<TemplateData> data = await storage.GetTemplateData(new TemplateDataQuery
        {
            TraitId = traitId,
            ReservedName = id,
        }).ConfigureAwait(false);

        return data.Count == 0
            ? null
            : data.First().ToSelectListData();
    }

    public static async Task<IReadOnlyList<SelectListItem>> GetListOptions(ITemplateStorage storage, Trait trait, int? limit = 100)
    {
        // Get options for select list
        IReadOnlyCollection<TemplateData> data = await storage.GetTemplateData(new TemplateDataQuery
        {
            Type = TemplateDataType.SelectableValue,
            TraitId = trait.Id!,
            Limit = limit,
            OrderBy = SortOption.Updated,
        }).ConfigureAwait(false);

        var result = new List<SelectListItem>();
        foreach (TemplateData datum in data)
        {
            SelectListData selectListData = datum.ToSelectListData();
            result.Add(selectListData.Value);
        }
    
        // Fewer items than limit means the whole list came back, so it is sorted by text; a full
        // page keeps the update order from storage. Example: limit 100 with 12 items sorts, 100
        // items does not. With a null limit the lifted comparison is false and nothing is sorted.
        if (result.Count < limit)
        {
            result.Sort((i1, i2) => string.Compare(i1.Text, i2.Text, StringComparison.CurrentCultureIgnoreCase));
        }
        return result;
    }

    /// <summary>
    /// On an ID clash: same text returns the stored data without inserting; different text appends
    /// GalsanexId.New(4) when allowIdToChange is set, otherwise throws DuplicateNameException.
    /// </summary>
    public static async Task<SelectListData> InsertListItem(SelectListItem item, IDataStorage dataStorage, Trait trait, bool allowIdToChange = false)
    {
        SelectListData data = item.ToSelectListData(trait);
        // If the key is reported in use but LookupListData finds no record, control falls through
        // and the item is inserted under its original ID.
        bool idInUse = await data.Data.IdExistsInStorage(dataStorage);
        if (idInUse)
        {
            dataStorage.Logger.Warn($"Select list item ID {item.Id} already exists.");
            SelectListData? previouslySavedData = await LookupListData(dataStorage, item.Id, trait.Id);
            if (previouslySavedData?.Value.Text == item.Text)
            {
                dataStorage.Logger.Warn($"The select list item matching {item.Text} already exists in the storage");
                // We are updating the item, the user isn't adding an item, but editing it.
                return previouslySavedData;
            }

            if (previouslySavedData is not null)
            {
                if (allowIdToChange)
                {
                    var newItem = item with { Id = item.Id + GalsanexId.New(4) };
                    data = newItem.ToSelectListData(trait);
                    dataStorage.Logger.Warn($"Changed select list item {item.Text} with ID {item.Id} to {data.Value.Id} to avoid collision with {previouslySavedData.Value.Text}");
                }
                else
                {
                    throw new DuplicateNameException($"The select list item ID {item.Id} is already used for {previouslySavedData.Value.Text}, and cannot be inserted for {item.Text}. Change the ID before inserting.");
                }
            }
        }

        await data.Insert(dataStorage);
        return data;
    }
}
