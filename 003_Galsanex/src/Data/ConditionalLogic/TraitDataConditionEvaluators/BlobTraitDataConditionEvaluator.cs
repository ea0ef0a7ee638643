/*
 * Lets blob trait data be filtered by giving the base class only its display text, so every
 * comparison follows the base text rules on that text.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public class BlobTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableBlobTraitData>
    {
        public BlobTraitDataConditionEvaluator(MutableBlobTraitData traitData, LorroMex.Logging.ILogger logger) : base (traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            // With a null display text, Equal is true only when the compare value is also null.
            return _traitData.DisplayText;
        }
    }
}
