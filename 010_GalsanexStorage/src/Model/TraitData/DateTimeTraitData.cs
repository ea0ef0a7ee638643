/*
 * Converts date-time trait values to and from Unix milliseconds for the TraitData base. The public
 * constructors build a new entity stamped with the current time, while the internal one wraps an
 * existing entity and storage, whose JSON DeserializeValues reads back.
 */
using System;
using System.Linq;

using Microsoft.Datasync.Client.Query;

using Newtonsoft.Json;

using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData
{
	public record DateTimeTraitData : TraitData<DateTimeOffset>
    {
        protected override Type EqualityContract => typeof(DateTimeTraitData);

        public DateTimeTraitData(Trait trait, string displayText = null, params DateTimeOffset[] value)
            : this(trait, null, displayText, value)
        { }


        /// <summary>
        /// For Date traits each value is cut to midnight and converted implicitly as local time, so
        /// its milliseconds use the local offset, not the value's own.
        /// </summary>
        public DateTimeTraitData(Trait trait, string id, string displayText = null, params DateTimeOffset[] value)
            : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value.Select(d =>
                (trait.ValueType == (int)DateTimeValueTypes.Date) ? ((DateTimeOffset)d.Date).ToUnixTimeMilliseconds() : d.ToUnixTimeMilliseconds()
            ).ToArray(), displayText, id), trait)
		{
		}

        internal DateTimeTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage storage)
            : base(traitData, trait, storage)
        { }


        public DateTimeValueTypes? ValueType => (DateTimeValueTypes?)Trait.ValueType;
        protected override DateTimeOffset[] DeserializeValues(string valuesJson)
        {
            if (!string.IsNullOrEmpty(valuesJson))
            {
                // A JSON null gives an empty array, and every result has a zero offset, so 0
                // becomes 1970-01-01T00:00:00+00:00.
                return JsonConvert.DeserializeObject<long[]>(valuesJson)?.Select(DateTimeOffset.FromUnixTimeMilliseconds)?.ToArray() ?? Array.Empty<DateTimeOffset>();
            }
            return base.DeserializeValues(valuesJson);
		}
    }
}
