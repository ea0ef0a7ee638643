/*
 * Defines trait metadata as an immutable record whose optional parts are left out of JSON when
 * null, with value equality that compares its two arrays element by element. A generic entity base
 * keeps metadata of type T as a raw JSON string under "metaData" and converts it to T or to a
 * dictionary on request. Equality and hashing for the entity use that exact string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Datasync.Client.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.MetaData;

public record TraitMetaData : MetaDataBase
{
    [JsonProperty("keys", NullValueHandling = NullValueHandling.Ignore)]
    public CustomKey[] CustomKeys { get; init; }

    [JsonProperty("date", NullValueHandling = NullValueHandling.Ignore)]
    public DateTraitMetaData DateMetaData { get; init; }

    [JsonProperty("decimal", NullValueHandling = NullValueHandling.Ignore)]
    public DecimalTraitMetaData DecimalMetaData { get; init; }

    [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
    public DefaultValueMetaData DefaultValue { get; init; }

    [JsonProperty("exportName", NullValueHandling = NullValueHandling.Ignore)]
    public string ExportName { get; init; }

    [JsonProperty("input", NullValueHandling = NullValueHandling.Ignore)]
    public InputScope? InputScope { get; init; }

    [JsonProperty("multiValue", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsMultiValue { get; init; }

    [JsonProperty("numeric", NullValueHandling = NullValueHandling.Ignore)]
    public NumericTraitMetaData NumericMetaData { get; init; }

    [JsonProperty("relation", NullValueHandling = NullValueHandling.Ignore)]
    public RelationshipMetaData RelationshipMetaData { get; init; }

    [JsonProperty("selectableValues", NullValueHandling = NullValueHandling.Ignore)]
    public string[] SelectableValues { get; init; }

    [JsonProperty("listOptions", NullValueHandling = NullValueHandling.Ignore)]
    public SelectListOptions SelectListOptions { get; init; }

    public int? Icon { get; init; }

    public string Abbreviation { get; init; }

    /// <summary>
    /// Checks the base members first, so a base mismatch ends the comparison early. Arrays are
    /// compared by content, and every other member is compared with ==.
    /// </summary>
    public virtual bool Equals(TraitMetaData other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // True when both arrays are the same reference, including both null. False when only one
        // is null, so null and an empty array do not match. Otherwise the elements are compared in
        // order with their default equality.
        bool customKeysMatch()
        {
            if (CustomKeys == other.CustomKeys)
            {
                return true;
            }

            if (CustomKeys is not null)
            {
                if (other.CustomKeys is not null)
                {
                    return CustomKeys.SequenceEqual(other.CustomKeys);
                }
            }

            return false;
        }

        bool selectableValuesMatch()
        {
            if (SelectableValues == other.SelectableValues)
            {
                return true;
            }

            if (SelectableValues is not null)
            {
                if (other.SelectableValues is not null)
                {
                    return SelectableValues.SequenceEqual(other.SelectableValues);
                }
            }

            return false;
        }

        return base.Equals(other) &&
               customKeysMatch() &&
               DateMetaData == other.DateMetaData &&
               DecimalMetaData == other.DecimalMetaData &&
               DefaultValue == other.DefaultValue &&
               ExportName == other.ExportName &&
               InputScope == other.InputScope &&
               IsMultiValue == other.IsMultiValue &&
               NumericMetaData == other.NumericMetaData &&
               RelationshipMetaData == other.RelationshipMetaData &&
               selectableValuesMatch() &&
               SelectListOptions == other.SelectListOptions &&
               Icon == other.Icon &&
               Abbreviation == other.Abbreviation;
    }

    /// <summary>
    /// Folds each member into the base hash with the factor 397, keeping the same member order as
    /// Equals. Arrays are hashed by content so that content-equal arrays agree with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = base.GetHashCode();
        hashCode = (hashCode * 397) ^ GetArrayHashCodeOrZero(CustomKeys);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(DateMetaData);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(DecimalMetaData);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(DefaultValue);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(ExportName);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(InputScope);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(IsMultiValue);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(NumericMetaData);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(RelationshipMetaData);
        hashCode = (hashCode * 397) ^ GetArrayHashCodeOrZero(SelectableValues);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(SelectListOptions);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(Icon);
        hashCode = (hashCode * 397) ^ GetHashCodeOrZero(Abbreviation);

        return hashCode;
    }

    /// <summary>
    /// Copy constructor used by `with` expressions. The arrays and nested objects are shared with
    /// the original, not cloned.
    /// </summary>
    protected TraitMetaData(TraitMetaData original) : base(original)
    {
        CustomKeys = original.CustomKeys;
        DateMetaData = original.DateMetaData;
        DecimalMetaData = original.DecimalMetaData;
        DefaultValue = original.DefaultValue;
        ExportName = original.ExportName;
        InputScope = original.InputScope;
        IsMultiValue = original.IsMultiValue;
        NumericMetaData = original.NumericMetaData;
        RelationshipMetaData = original.RelationshipMetaData;
        SelectableValues = original.SelectableValues;
        SelectListOptions = original.SelectListOptions;
        Icon = original.Icon;
        Abbreviation = original.Abbreviation;
    }

    public TraitMetaData()
    {
    }

    /// <summary>
    /// Maps null to 0 so that members which are absent still add a fixed value to the hash.
    /// </summary>
    internal static int GetHashCodeOrZero<T>(T obj)
    {
        if (obj == null)
        {
            return 0;
        }

        return obj.GetHashCode();
    }

    /// <summary>
    /// Combines element hashes in order. For [a, b] the result is ((0*397)^h(a))*397^h(b). Null
    /// elements count as 0, and both a null array and an empty array give 0.
    /// </summary>
    private static int GetArrayHashCodeOrZero<TElement>(TElement[] array)
    {
        if (array is null)
        {
            return 0;
        }

        var hash = 0;
        foreach (var item in array)
        {
            hash = unchecked((hash * 397) ^ GetHashCodeOrZero(item));
        }

        return hash;
    }
}

/// <summary>
/// Entity base that stores metadata of type T as serialized JSON text rather than as an object.
/// </summary>
abstract record GalsanexEntityWithMetaData<T> : GalsanexEntity, IEquatable<GalsanexEntityWithMetaData<T>>
    where T : MetaDataBase
{
    private string _metaDataString;

    protected GalsanexEntityWithMetaData(GalsanexDataType EntityType, string OwnedById = null) : base(EntityType,
        OwnedById)
    {
    }

    /// <summary>
    /// JsonStringConverter handles this string under the "metaData" key, and the property is also
    /// how the field is filled on deserialization.
    /// </summary>
    [JsonProperty("metaData")]
    [JsonConverter(typeof(JsonStringConverter))]
    protected internal string MetaDataString
    {
        get => _metaDataString;
        set => _metaDataString = value;
    }

    /// <summary>
    /// Reads the stored JSON into a plain dictionary without needing T. Returns null when no
    /// metadata is stored.
    /// </summary>
    public IReadOnlyDictionary<string, object> DeserializeMetaDataDictionary()
    {
        if (MetaDataString is not null)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(MetaDataString, JsonSerializeHelper.SerializerSettings);
        }

        return null;
    }

    /// <summary>
    /// A null metaData clears the stored string.
    /// </summary>
    protected void SerializeMetaData(MetaDataBase metaData)
    {
        MetaDataString = metaData?.Serialize();
    }

    /// <summary>
    /// Returns default, which is null for a reference T, when no metadata is stored.
    /// </summary>
    public T DeserializeMetaData()
    {
        if (MetaDataString is not null)
        {
            return MetaDataBase.Deserialize<T>(MetaDataString);
        }

        return default;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = base.GetHashCode();
            // Mixes the metadata string into the base hash. Inside unchecked the multiplication
            // wraps on overflow, and a null string hashes to 0.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_metaDataString);
            return hashCode;
        }
    }

    /// <summary>
    /// The same reference ends the check at once. Otherwise both the base members and the exact
    /// metadata text must match, so equivalent JSON written differently is not equal.
    /// </summary>
    public virtual bool Equals(GalsanexEntityWithMetaData<T> other)
    {
        return ReferenceEquals(this, other) || base.Equals(other) &&
            EqualityComparer<string>.Default.Equals(_metaDataString, other._metaDataString);
    }

    /// <summary>
    /// Copies the raw metadata string, so a `with` copy starts with the same serialized metadata.
    /// </summary>
    protected GalsanexEntityWithMetaData(GalsanexEntityWithMetaData<T> original) : base(original)
    {
        _metaDataString = original._metaDataString;
    }

    /// <summary>
    /// Deconstructs to the two base values that were passed to the protected constructor.
    /// </summary>
    public void Deconstruct(out GalsanexDataType EntityType, out string OwnedById)
    {
        EntityType = base.EntityType;
        OwnedById = base.OwnedById;
    }
}
