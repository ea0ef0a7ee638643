/*
 * Exposes the stored number as text for the base class, which handles every comparison; for a
 * value of 42 and GreaterThan 10, it parses "42" back and returns true.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public class NumberTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableNumberTraitData>
    {
        public NumberTraitDataConditionEvaluator(MutableNumberTraitData traitData, LorroMex.Logging.ILogger logger) : base(traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            return _traitData.Value.ToString();
        }
    }
}
