/*
 * Evaluates filter conditions against a date-time trait. It reads the filter value as Unix epoch
 * milliseconds and compares the result with the stored value. The two null checks give fixed
 * answers. Any comparison not listed falls back to the base text comparison of the value's
 * ToString output.
 */
using System;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    internal class DateTimeTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableDateTimeTraitData>
    {
        public DateTimeTraitDataConditionEvaluator(MutableDateTimeTraitData traitData, LorroMex.Logging.ILogger logger) : base (traitData.Trait, traitData, logger)
        {

        }

        protected override string GetDisplayValue()
        {
            return _traitData.Value.ToString();
        }

        public override bool? InternalEvaluateCondition(TraitFilter filter)
        {
            DateTimeOffset? filterDate = null;

            if (filter.Value != null)
            {
                // Convert.ToInt64 accepts numbers and numeric strings, and exceptions it throws
                // are not caught here; for example, 86400000 becomes 1970-01-02 00:00:00 +00:00.
                var sinceEpoch = Convert.ToInt64(filter.Value);

                filterDate = DateTimeOffset.FromUnixTimeMilliseconds(sinceEpoch);
            }

            // A null filter value leaves filterDate null, and the lifted ordering operators then
            // return false.
            switch (filter.Comparison)
            {
                case Comparison.Equal:
                case Comparison.Contains:
                    return _traitData.Value == filterDate;
                case Comparison.NotEqual:
                case Comparison.DoesNotContain:
                    return _traitData.Value != filterDate;
                // These two cases give the same answer whatever the stored value is.
                case Comparison.IsNotNullOrEmpty:
                    var _ = _traitData.Value;
                    return true;
                case Comparison.IsNullOrEmpty:
                    _ = _traitData.Value;
                    return false;
                case Comparison.GreaterThan:
                    return _traitData.Value > filterDate;
                case Comparison.GreaterThanOrEqual:
                    return _traitData.Value >= filterDate;
                case Comparison.LessThan:
                    return _traitData.Value < filterDate;
                case Comparison.LessThanOrEqual:
                    return _traitData.Value <= filterDate;
            }


            return base.InternalEvaluateCondition(filter);
        }
    }
}
