/*
 * Mutable form of attachment trait data, built from an existing AttachmentTraitData or from a
 * trait, display text and attachment values, with ValueType cast from the trait's value type.
 */
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.Mutable
{
    public record MutableAttachmentTraitData : MutableTraitData<AttachmentTraitData, AttachmentInfo>
    {
        public MutableAttachmentTraitData(AttachmentTraitData original) : base(original)
        {
        }

        public MutableAttachmentTraitData(Trait trait, string displayText, params AttachmentInfo[] value) : base(trait, displayText, value)
        {
        }

        /// <summary>
        /// Thia attachment's value type, based on the trait.
        /// </summary>
        public AttachmentValueTypes? ValueType => (AttachmentValueTypes?)Trait.ValueType;

        /// <summary>
        /// Builds the immutable AttachmentTraitData from the current Trait, DisplayText, Id and
        /// Values.
        /// </summary>
        protected override AttachmentTraitData CreateNewImmutableObject() =>
            new(Trait, DisplayText, Id, Values);
    }
}
