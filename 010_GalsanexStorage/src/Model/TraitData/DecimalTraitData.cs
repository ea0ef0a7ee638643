/*
 * Keeps double trait values in the TraitData base with no conversion. The public constructors
 * create a new entity stamped with the current time, the shorter one passing a null id, while the
 * internal one wraps an existing entity with its storage.
 */
using System;

using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.TraitData
{
	public record DecimalTraitData : TraitData<Double>
    {
        protected override Type EqualityContract => typeof(DecimalTraitData);

        public DecimalTraitData(Trait trait, string id, string displayText = null, params Double[] value)
            : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, value, displayText, id), trait)
        { }
        public DecimalTraitData(Trait trait, string displayText = null, params Double[] value)
            : this(trait, null, displayText, value)
        { }

        internal DecimalTraitData(TraitDataEntity traitData, Trait trait, ICachedDataStorage storage)
            : base(traitData, trait, storage)
        { }

        public DecimalValueTypes? ValueType => (DecimalValueTypes?)Trait.ValueType;
	}
}
