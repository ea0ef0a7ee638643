/*
 * Lets geospatial trait data be filtered through the base class's text comparisons. It uses the
 * display text when present, and otherwise the stored value's ToString output.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public class GeoSpatialTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableGeospatialTraitData>
    {
        public GeoSpatialTraitDataConditionEvaluator(MutableGeospatialTraitData traitData, LorroMex.Logging.ILogger logger) : base(traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            return _traitData.DisplayText ?? _traitData.Value.ToString();
        }
    }
}
