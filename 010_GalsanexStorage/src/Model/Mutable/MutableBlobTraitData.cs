/*
 * Mutable form of blob trait data holding byte-array values; CreateNewImmutableObject builds a
 * BlobTraitData from the current Trait, Id, DisplayText and Values.
 */
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.Mutable
{
    public record MutableBlobTraitData : MutableTraitData<BlobTraitData, byte[]>
    {
        public MutableBlobTraitData(BlobTraitData original) : base(original)
        {
        }

        /// <summary>
        /// Each params entry is one blob, so several byte arrays can be passed.
        /// </summary>
        public MutableBlobTraitData(Trait trait, string displayText, params byte[][] value) : base(trait, displayText, value)
        {
        }

        public BlobValueTypes? ValueType => (BlobValueTypes?)Trait.ValueType;

        protected override BlobTraitData CreateNewImmutableObject() =>
            new(Trait, Id, DisplayText, Values);
    }
}
