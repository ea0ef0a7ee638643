/*
 * Evaluates filter conditions against a boolean trait value. The filter value is first turned into
 * a bool, from a real boolean or from one of several text forms, and then compared directly with
 * the stored value. When that conversion throws, the error is logged and the base class compares
 * the display label as text instead. Comparisons not handled here go to the same text comparison.
 */
using System;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.ConditionalLogic.TraitDataConditionEvaluators
{
    public class BoolTraitDataConditionEvaluator : TraitDataConditionEvaluator<MutableBoolTraitData>
    {
        public BoolTraitDataConditionEvaluator(MutableBoolTraitData traitData, LorroMex.Logging.ILogger logger) : base(traitData.Trait, traitData, logger)
        {
           
        }

        protected override string GetDisplayValue()
        {
            var selectableValues = _trait.MetaData?.SelectableValues;
            var trueValue = "Yes";
            var falseValue = "No";

            // Custom labels are used when at least two selectable values exist; otherwise "Yes"
            // and "No" are kept. Index 0 is the false label and index 1 the true
            // label.
            if(selectableValues != null && selectableValues.Length >= 2)
            {
                falseValue = selectableValues[0];
                trueValue = selectableValues[1];
            }

            // Example: with SelectableValues ["Off", "On"], a true value displays as "On"; with
            // fewer than two labels it displays as "Yes".
            return _traitData.Value ? trueValue : falseValue;
        }

        public override bool? InternalEvaluateCondition(TraitFilter filter)
        {
            try
            {
                // Stays null when the filter has no value, so Equal then gives false and NotEqual
                // gives true for either stored value.
                bool? knownValue = null;

                if(filter.Value != null)
                {
                    if (filter.Value is bool boolVal)
                    {
                        knownValue = boolVal;
                    }
                    else
                    {
                        // Text is lowercased first, so "TRUE" and "T" match too; anything else
                        // goes to Convert.ToBoolean, which throws for text such as "yes".
                        switch (filter.Value?.ToString().ToLowerInvariant())
                        {
                            case "1":
                            case "true":
                            case "t":
                                knownValue = true;
                                break;
                            case "0":
                            case "false":
                            case "f":
                                knownValue = false;
                                break;
                            default:
                                knownValue = Convert.ToBoolean(filter.Value);
                                break;
                        }
                    }
                }

                var value = _traitData.Value;

                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.Contains:
                        return knownValue == value;
                    case Comparison.NotEqual:
                    case Comparison.DoesNotContain:
                        return knownValue != value;
                    // A false value counts as empty, so the stored bool is itself the answer.
                    case Comparison.IsNotNullOrEmpty:
                        return _traitData.Value;
                    case Comparison.IsNullOrEmpty:
                        return !_traitData.Value;
                }
            }
            catch(Exception ex)
            {
                // Example: "Yes" throws in Convert.ToBoolean, is logged here, and the base then
                // matches it case-insensitively against the default "Yes" label, giving true for a
                // true value.
                _logger.Warn($"Failed to convert filter {filter.DisplayName} value {filter.Value} to bool" + Environment.NewLine + ex.Message);
            }

            return base.InternalEvaluateCondition(filter);
        }
    }
}
