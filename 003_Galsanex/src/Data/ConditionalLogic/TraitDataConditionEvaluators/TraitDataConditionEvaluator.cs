/*
 * Holds the shared filter evaluation for trait data. The generic class stores the trait, its typed
 * data and a logger for subclasses. The non-generic class compares a display string, supplied by
 * the subclass, with the filter's compare value. Typed evaluators either rely on this text
 * comparison entirely or handle some comparisons themselves and pass the rest back to it. A null
 * result means this comparison produced no answer.
 */
using System;
using System.Linq;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public abstract class TraitDataConditionEvaluator<T> : TraitDataConditionEvaluator where T : IMutableTraitData
    {
        protected Trait _trait;
        protected T _traitData;
        protected LorroMex.Logging.ILogger _logger;
        public TraitDataConditionEvaluator(Trait trait, T traitData, LorroMex.Logging.ILogger logger)
        {
            _trait = trait;
            _traitData = traitData;
            _logger = logger;
        }
    }

    public abstract class TraitDataConditionEvaluator
    {
        protected abstract string GetDisplayValue();

        public virtual bool? InternalEvaluateCondition(TraitFilter filter)
        {
            var value = GetDisplayValue();

            switch(filter.Comparison)
            {
                case Comparison.Equal:
                    // The comparison is case-insensitive through ToLower, and two nulls compare
                    // equal, so a null display value matches a null compare value.
                    return value?.ToLower() == (filter.GetCompareValue())?.ToString().ToLower();
                case Comparison.GreaterThan:
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    var greaterThanVal = Convert.ToDouble(value);
                    var comparisonVal = Convert.ToDouble(filter.GetCompareValue());
                    return greaterThanVal > comparisonVal;
                case Comparison.LessThan:
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    var lessThanVal = Convert.ToDouble(value);
                    var comparisonVal2 = Convert.ToDouble(filter.GetCompareValue());
                    return lessThanVal < comparisonVal2;
                case Comparison.GreaterThanOrEqual:
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    var geThanVal = Convert.ToDouble(value);
                    var comparisonVal3 = Convert.ToDouble(filter.GetCompareValue());
                    return geThanVal >= comparisonVal3;
                case Comparison.LessThanOrEqual:
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    var leThanVal = Convert.ToDouble(value);
                    var comparisonVal4= Convert.ToDouble(filter.GetCompareValue());
                    return leThanVal <= comparisonVal4;
                case Comparison.Contains:
                    // A null display value contains nothing. A null compare value becomes the
                    // empty string, which any non-null text contains. Example: "Red Oak" contains
                    // "oak".
                    return value?.ToLower().Contains((filter.GetCompareValue())?.ToString().ToLower() ?? string.Empty) ?? false;
                case Comparison.DoesNotContain:
                    return value == null || !value.ToLower().Contains((filter.GetCompareValue())?.ToString().ToLower() ?? string.Empty);
                case Comparison.IsNotNullOrEmpty:
                    // Whitespace-only text such as "  " counts as empty for both null checks.
                    return !string.IsNullOrWhiteSpace(value);
                case Comparison.IsNullOrEmpty:
                    return string.IsNullOrWhiteSpace(value);
                case Comparison.NotEqual:
                    return value?.ToLower() != (filter.GetCompareValue())?.ToString().ToLower();
                case Comparison.Between:
                    // Between throws here instead of returning null, so a subclass that wants to
                    // support it has to handle it itself.
                    throw new NotSupportedException("Default between comparison is not supported");
            }

            // Comparisons not listed above end here with no result.
            return null;
        }
    }
}
