using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Helpers;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// A filter, which is part of a TraitQuery.
    /// </summary>
    public record TraitFilter(string TraitId, object? Value = null) : ITraitFilter
    {
        /// <summary>
        /// Metadata key whose entry holds a Unix-millisecond time, stored as a string; its presence
        /// marks this filter as a relative date filter.
        /// </summary>
        public const string RelativeDateKey = "relDate";
        public const string TraitNameKey = "t-name";
        const string ValueTypeKey = "value-type";
        const string DisplayValueType = "display";

        string? _displayName;
        bool? _isDisplayValue = null;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? RecordTypeId { get; set; } = null!;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        internal string FormId
        {
            set
            {
                // Write-only, so a payload that carries FormId fills RecordTypeId in normalized
                // form; a null value clears RecordTypeId.
                RecordTypeId = value != null ? JsonSerializeHelper.NormalizeId(value, false, false) : null;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string>? MetaData { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsActive { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsDisplayValue
        {
            get
            {
                // A "value-type" of "display" in metadata wins over the setter and also latches
                // the field to true, so it stays true if the metadata entry is later removed.
                if (MetaData?.ContainsKey(ValueTypeKey) == true && MetaData[ValueTypeKey] == DisplayValueType)
                {
                    _isDisplayValue = true;
                    return _isDisplayValue;
                }
                return _isDisplayValue;
            }
            set => _isDisplayValue = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DataType? TraitDataType { get; set; }

        public Comparison Comparison { get; set; }
        public LogicOperator ChainLogic { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public LogicOperator? NestedLogic { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IReadOnlyList<TraitFilter>? NestedFilters { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? DisplayName
        {
            get
            {
                // A relative date filter always builds its name from the metadata and ignores any
                // name that was set; it needs both the date entry and the trait name entry.
                if (MetaData?.ContainsKey(RelativeDateKey) == true && MetaData.ContainsKey(TraitNameKey))
                {
                    DateTimeOffset startTime = GetRelativeAdjustedTime();
                    var traitName = MetaData[TraitNameKey];
                    // Exactly one nested filter is read as the end of a range, for example "Due
                    // 1/5/2024-1/9/2024".
                    if (NestedFilters?.Count == 1)
                    {
                        DateTimeOffset endTime = NestedFilters.First().GetRelativeAdjustedTime();
                        return $"{traitName} {startTime:d}-{endTime:d}";
                    }
                    else if (Comparison == Comparison.GreaterThan || Comparison == Comparison.GreaterThanOrEqual)
                    {
                        return $"{traitName} > {startTime:d}";
                    }
                    // Every comparison other than the two greater-than forms, including equality,
                    // renders with "<".
                    return $"{traitName} < {startTime:d}";
                }
                return _displayName;
            }
            set => _displayName = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public RelationalFilterPath? RelationalPath { get; set; }

        /// <summary>
        /// Gets the value that should be used in a query.
        /// If using a relative date filter, this returns the adjusted value, rather than the original value found in the Value.
        /// </summary>
        /// <returns></returns>
        public virtual object? GetCompareValue()
        {
            if (MetaData?.ContainsKey(RelativeDateKey) == true)
            {
                // Adjust the date for the *- case
                try
                {
                    // If the value or the stored time cannot be converted, this falls through and
                    // returns the raw Value.
                    var adjustedTime = GetRelativeAdjustedTime();
                    return adjustedTime.ToUnixTimeMilliseconds();
                }
                catch (Exception) { }
            }
            return Value;
        }

        private DateTimeOffset GetRelativeAdjustedTime()
        {
            // Value and the stored time are both read as Unix milliseconds. A null MetaData
            // converts to 0, which is the epoch, but a missing key throws, so callers check for
            // the key first.
            DateTimeOffset givenTime = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(Value));

            DateTimeOffset modifiedTime = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(MetaData?[RelativeDateKey]));

            var adjustedDate = givenTime.AdjustToRelativeDate(modifiedTime);
            return adjustedDate;
        }

        public void AddRelativeDateMetaData(DateTimeOffset? relativeDateTime = null)
        {
            MetaData ??= new Dictionary<string, string>();
            // Dictionary.Add throws if the key is already there, so calling this twice on one
            // filter fails. The time defaults to now.
            MetaData.Add(RelativeDateKey, (relativeDateTime ?? DateTimeOffset.Now).ToUnixTimeMilliseconds().ToString());
        }

        /// <summary>
        /// Retrieves the Value as the specified type.
        /// Note that not every value is a primitive type, so casting the Value directly may not 
        /// work.  An example of this is a DocumentTaitData value, which could be a Guid or a
        /// JObject with the properties RecordTypeId and RecordId.
        /// </summary>
        /// <typeparam name="T">The type of value to retrieve</typeparam>
        /// <returns>The casted value or default(T) if the value cannot be cast</returns>
        public T? GetValue<T>()
        {
            switch (this.Value)
            {
                // A direct type match wins. A JObject is converted by Json.NET, or gives default
                // when it cannot be. A non-empty array and any other type give default.
                case T castValue:
                    return castValue;
                case JObject obj:
                    try
                    {
                        return obj.ToObject<T>();
                    }
                    catch (JsonException)
                    {
                        return default;
                    }
                    catch (ArgumentException)
                    {
                        return default;
                    }
                case JArray array:
                    if (array.Count == 0)
                    {
                        return array.Value<T>();
                    }

                    break;
                default:
                    break;
            }

            return default;
        }
    }
}
