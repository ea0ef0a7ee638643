/*
 * Evaluates filter conditions on string trait data. For select-list strings, Equal, Contains,
 * NotEqual and DoesNotContain are answered by membership in the Values collection. Every other
 * case compares DisplayText, or Value when DisplayText is null, through the base class's text
 * rules.
 */
using System;
using System.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    internal class StringTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableStringTraitData>
    {
        public StringTraitDataConditionEvaluator(MutableStringTraitData traitData, LorroMex.Logging.ILogger logger) : base(traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            return _traitData.DisplayText ?? _traitData.Value;
        }

        public override bool? InternalEvaluateCondition(TraitFilter filter)
        {
            if(_traitData.StringType == StringValueTypes.SelectList)
            {
                try
                {
                    // Convert.ToString turns non-string filter values such as numbers into text;
                    // no lowercasing is applied, unlike in the base text comparison.
                    var compareValue = filter.Value == null ? null : Convert.ToString(filter.Value);

                    switch(filter.Comparison)
                    {
                        case Comparison.Equal:
                        case Comparison.Contains:
                            // Example: with Values ["A", "B"], the filter value "B" gives true for
                            // Equal and false for NotEqual.
                            return _traitData.Values.Contains(compareValue);
                        case Comparison.NotEqual:
                        case Comparison.DoesNotContain:
                            return !_traitData.Values.Contains(compareValue);
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the base text comparison on the display value decides the
                    // result.
                    _logger.Warn($"Failed to evaluate select list filter {filter.DisplayName} value {filter.Value}" + Environment.NewLine + ex.Message);
                }
            }

            return base.InternalEvaluateCondition(filter);
        }
    }
}
