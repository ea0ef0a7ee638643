/*
 * Stores geospatial trait values in the TraitData base, with GeoValue exposing the current value
 * and ValueType the trait's value type. The single-value constructor wraps one GeospatialValue
 * into the array form, while the internal constructor wraps an existing entity with its storage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Datasync.Client.Query;

using Newtonsoft.Json;

using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData
{
    public record GeoSpatialTraitData : TraitData<GeospatialValue>
	{
		protected override Type EqualityContract => typeof(GeoSpatialTraitData);

		public GeoSpatialTraitData(Trait trait, string displayText, string id, params GeospatialValue[] values)
			: base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, values, displayText, id), trait)
		{ }

		public GeoSpatialTraitData(Trait trait, GeospatialValue value, string displayText = null, string id = null)
			: this(trait, displayText, id, new[] { value })
		{ }

        internal GeoSpatialTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage storage)
			: base(traitData, trait, storage)
        {
		}

		/// <summary>
		/// Gets the JSON formatted geospatial geoJson associated with this data
		/// </summary>
		public GeospatialValue GeoValue => this.Value;

		/// <summary>
		/// Gets the logic type of the geospatial data
		/// </summary>
		public GeoSpatialValueTypes? ValueType => (GeoSpatialValueTypes?)Trait.ValueType;

		/// <summary>
		/// Yields GeoValue as the only item, whatever number of values the entity was created with,
		/// and a null GeoValue still gives one null item.
		/// </summary>
		protected internal override IEnumerable GetDeserializedValues() => Enumerable.Repeat(GeoValue, 1);

	}
}
