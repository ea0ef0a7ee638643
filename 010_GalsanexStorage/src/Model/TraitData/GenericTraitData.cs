/*
 * Holds trait values of any type as objects. The public constructor creates a new entity stamped
 * with the current time and no id, while the internal one wraps an existing entity, with storage
 * optional.
 */
using System;

using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model.TraitData
{
    public record GenericTraitData : TraitData<Object>
    {
        protected override Type EqualityContract => typeof(GenericTraitData);

        public GenericTraitData(Trait trait, string displayText = null, params object[] values) 
            : base(TraitDataEntity.Create(trait.Id, DateTimeOffset.Now, 0, trait.DataType, values, displayText), trait)
        { }

        internal GenericTraitData(TraitDataEntity entity, Trait trait, ICachedDataStorage storage = null)
            : base(entity, trait, storage)
        { }
    }
}
