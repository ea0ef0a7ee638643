/*
 * Mutable form of boolean trait data taking a single bool; CreateNewImmutableObject turns the
 * current Trait, Id, DisplayText and Value into a BoolTraitData.
 */
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Mutable
{
    public record MutableBoolTraitData : MutableTraitData<BoolTraitData, bool>
    {
        public MutableBoolTraitData(BoolTraitData original) : base(original)
        {
        }

        public MutableBoolTraitData(Trait trait, string displayText, bool value) : base(trait, displayText, value)
        {

        }

        protected override BoolTraitData CreateNewImmutableObject() =>
            new(Trait, Id, DisplayText, Value);
    }
}
