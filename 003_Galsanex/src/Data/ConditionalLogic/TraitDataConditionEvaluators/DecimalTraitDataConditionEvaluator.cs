using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public class DecimalTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableDecimalTraitData>
    {
        /// <summary>
        /// Uses only the base string rules, so ordering comparisons parse the display string back
        /// to a double.
        /// </summary>
        public DecimalTraitDataConditionEvaluator(MutableDecimalTraitData traitData, LorroMex.Logging.ILogger logger) : base(traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            return _traitData.Value.ToString();
        }
    }
}
