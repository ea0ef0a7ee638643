using System.Collections.Generic;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData;

public record SelectListItem
{
    /// <summary>
    /// The ID comes from the text, so two items with the same text get the same ID; InsertListItem
    /// decides what happens on such a clash.
    /// </summary>
    public SelectListItem(string text) : this(GenerateSelectListItemId(text), text)
    {
    }

    [JsonConstructor]
    public SelectListItem(string id, string text)
    {
        this.Id = id;
        this.Text = text;
    }

    /// <summary>
    ///     Additional data to associate with the select list item.
    /// </summary>
    [JsonProperty("attributes")]
    public Dictionary<string, string>? AdditionalAttributes { get; init; }

    /// <summary>
    ///     An HTML color in the format "#RRGGBB"
    /// </summary>
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public string? Color { get; init; }

    /// <summary>
    ///     The ID of the MaterialIcons icon associated with this select list item.
    /// </summary>
    [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
    public int? Icon { get; init; }

    /// <summary>
    ///     The ID of the select list item.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; init; }

    /// <summary>
    ///     The text to display for the select list item.
    /// </summary>
    [JsonProperty("text")]
    public string Text { get; init; }

    /// <summary>
    ///     If true, then the current item is the default option for a template.
    /// </summary>
    [JsonProperty("default", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool Default { get; init; }

    /// <summary>
    ///     Provides an ID for a select list item, based on the text (if provided) or a random string of
    ///     characters.
    /// </summary>
    /// <remarks>
    ///     The ID is a life-cycle invariant and can therefore be saved directly in the database to be re-
    ///     associated with the select list item.
    /// </remarks>
    public static string GenerateSelectListItemId(string? text)
    {
        // When normalizing gives no ID, a random GalsanexId.New(6) is used instead, so that item's
        // ID no longer follows its text.
        return JsonSerializeHelper.NormalizeId(text, false, true)
            ?? GalsanexId.New(6);
    }

    /// <summary>
    /// Returns a copy and leaves this item as it is; a color already set is kept.
    /// </summary>
    public Galsanex.Storage.Template.SelectListData ToSelectListData(Trait trait) => new(this, trait);

    public SelectListItem GenerateColor()
    {
        string color = SelectListOptions.GenerateColorForItem(this);
        return this with { Color = color };
    }
}
