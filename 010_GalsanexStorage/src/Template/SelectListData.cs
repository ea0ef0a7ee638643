using System.Collections.Generic;
using Newtonsoft.Json;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Storage.Template;

/// <summary>
/// A select list value of a trait (<see cref="Value"/>) and the template data it is stored as
/// (<see cref="Data"/>): type SelectableValue, the trait's id, the item's id as reserved name and
/// the item in the metadata.
/// </summary>
public record SelectListData
{
    public SelectListData(SelectListItem item, Trait trait)
    {
        Value = item;
        Data = new TemplateData(TemplateDataType.SelectableValue, ItemMetaData.From(item), trait.Id, id: GenerateId(item.Id, trait.Id))
        {
            ReservedName = item.Id
        };
    }

    internal SelectListData(TemplateData data)
    {
        Data = data;
        Value = (data.MetaData as ItemMetaData)?.ToItem() ?? new SelectListItem(data.ReservedName, data.ReservedName);
    }

    public TemplateData Data { get; init; }

    /// <summary>
    /// Stores the template data of this value.
    /// </summary>
    public Task Insert(IDataStorage storage) => storage.Insert(Data);

    /// <summary>
    /// Stores the template data of this value in a template storage.
    /// </summary>
    public Task Insert(ITemplateStorage storage) => storage.Insert(Data);

    /// <summary>
    /// Writes the changed value over its stored template data.
    /// </summary>
    public Task Update(ITemplateStorage storage) => storage.Update(Data);

    /// <summary>
    /// Removes the stored template data of this value.
    /// </summary>
    public Task Delete(ITemplateStorage storage) => storage.Delete(Data);

    public SelectListItem Value { get; init; }

    /// <summary>
    /// The template data id of item <paramref name="itemId"/> of trait <paramref name="traitId"/>.
    /// </summary>
    public static string GenerateId(string itemId, string traitId) => traitId + "_" + itemId;

    /// <summary>
    /// Reads template data metadata back as the select list item it holds, when it holds one
    /// (templates keep the metadata as plain JSON).
    /// </summary>
    internal sealed class MetaDataConverter : JsonConverter<MetaDataBase>
    {
        public override bool CanWrite => false;

        public override MetaDataBase ReadJson(JsonReader reader, Type objectType, MetaDataBase existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var json = Newtonsoft.Json.Linq.JToken.Load(reader);
            if (json is not Newtonsoft.Json.Linq.JObject item)
            {
                return null;
            }

            return item.ContainsKey("text") ? item.ToObject<ItemMetaData>(serializer) : item.ToObject<MetaDataBase>(serializer);
        }

        public override void WriteJson(JsonWriter writer, MetaDataBase value, JsonSerializer serializer) => throw new NotSupportedException();
    }

    /// <summary>
    /// The stored form of a <see cref="SelectListItem"/>.
    /// </summary>
    public record ItemMetaData : MetaDataBase
    {
        [JsonProperty("id")]
        public string Id { get; init; }

        [JsonProperty("text")]
        public string Text { get; init; }

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public string Color { get; init; }

        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public int? Icon { get; init; }

        [JsonProperty("default", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Default { get; init; }

        [JsonProperty("attributes", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> AdditionalAttributes { get; init; }

        public static ItemMetaData From(SelectListItem item) => new()
        {
            Id = item.Id, Text = item.Text, Color = item.Color, Icon = item.Icon, Default = item.Default, AdditionalAttributes = item.AdditionalAttributes
        };

        public SelectListItem ToItem() => new(Id, Text)
        {
            Color = Color, Icon = Icon, Default = Default, AdditionalAttributes = AdditionalAttributes
        };
    }
}
