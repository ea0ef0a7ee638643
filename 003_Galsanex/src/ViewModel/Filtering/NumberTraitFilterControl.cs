/*
 * Filter editor for numeric traits. It holds two nullable bounds as doubles, and MinValue and
 * MaxValue mirror them as text in the current UI culture. The selected comparison decides which
 * inputs and labels are shown. Each bound change and each comparison change runs Invalidate, which
 * sets IsValid. GetTraitFilter maps the state to a TraitFilter, and the constructor reads a saved
 * range back from the form that GetTraitFilter produces.
 */
using System.Globalization;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.Logic;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Filtering;

public class NumberTraitFilterControl : TraitFilterControlViewModel
{
    private bool _showFirstValue = true;
    private double? _firstValue;
    private string _firstValueLabel;
    private double? _secondValue;
    private string _secondValueLabel;
    private bool _showSecondValue;

    public NumberTraitFilterControl(
        IProjectStorage storage,
        RecordTypeTrait recordTypeTrait,
        TraitFilter? existingFilter) :
        base(storage, recordTypeTrait, existingFilter)
    {
        // Starts invalid, and stays so until a bound or comparison change runs Invalidate.
        IsValid = false;

        if (existingFilter is not null)
        {
            // Nested filters mark a saved range. The max is read only from the first nested
            // filter, and if Value is null neither bound is restored.
            if (existingFilter.NestedFilters?.Count > 0)
            {
                SelectComparison(Comparison.Between);

                if (existingFilter.Value is not null)
                {
                    FirstValue = Convert.ToDouble(existingFilter.Value);

                    var first = existingFilter.NestedFilters.FirstOrDefault();
                    if (first is not null)
                    {
                        SecondValue = Convert.ToDouble(first.Value);
                        ShowSecondValue = true;
                    }
                }
            }
            else if (existingFilter.Value is not null)
            {
                FirstValue = existingFilter.GetValue<double>();
            }
        }
        else
        {
            // A new filter starts as a Between range labelled min and max.
            FirstValueLabel = StringResources.Filter_MinValue;
            SecondValueLabel = StringResources.Filter_MaxValue;
            SelectComparison(Comparison.Between);
        }
    }

    /// <summary>
    /// Text that does not parse only clears IsValid and leaves FirstValue unchanged, so an empty
    /// box cannot reset the bound to null. With NumberStyles.Any, "1,5" parses as 1.5 in a culture
    /// that uses a comma as the decimal separator.
    /// </summary>
    public string? MinValue
    {
        get => FirstValue?.ToString(CultureInfo.CurrentUICulture);
        set
        {
            if (double.TryParse(value, NumberStyles.Any,
                    CultureInfo.CurrentUICulture, out var newValue))
            {
                FirstValue = newValue;
            }
            else
            {
                IsValid = false;
            }
        }
    }

    public string? MaxValue
    {
        get => SecondValue?.ToString(CultureInfo.CurrentUICulture);
        set
        {
            if (double.TryParse(value, NumberStyles.Any,
                    CultureInfo.CurrentUICulture, out var newValue))
            {
                SecondValue = newValue;
            }
            else
            {
                IsValid = false;
            }
        }
    }

    /// <summary>
    /// SetProperty returns true only when the value changes. Then validation runs, and the text
    /// mirror is notified.
    /// </summary>
    public double? FirstValue
    {
        get => _firstValue;
        set
        {
            if (SetProperty(ref _firstValue, value))
            {
                Invalidate();

                // not a model property, but the getter actually returns different data from SetProperty
                OnPropertyChanged(nameof(MinValue));
            }
        }
    }

    public double? SecondValue
    {
        get => _secondValue;
        set
        {
            if (SetProperty(ref _secondValue, value))
            {
                Invalidate();

                // not a model property, but the getter actually returns different data from SetProperty
                OnPropertyChanged(nameof(MaxValue));
            }
        }
    }

    public string FirstValueLabel
    {
        get => _firstValueLabel;
        set => SetProperty(ref _firstValueLabel, value);
    }

    public string SecondValueLabel
    {
        get => _secondValueLabel;
        set => SetProperty(ref _secondValueLabel, value);
    }

    public bool ShowSecondValue
    {
        get => _showSecondValue;
        set => SetProperty(ref _showSecondValue, value);
    }

    public bool ShowFirstValue
    {
        get => _showFirstValue;
        set => SetProperty(ref _showFirstValue, value);
    }

    /// <summary>
    /// Only the containment comparisons are refused, and any other value is left to the base.
    /// </summary>
    protected override bool IsSupportedComparison(Comparison comparison)
    {
        switch (comparison)
        {
            case Comparison.Equal:
                return true;
            case Comparison.LessThan:
            case Comparison.LessThanOrEqual:
            case Comparison.GreaterThan:
            case Comparison.GreaterThanOrEqual:
                return true;

            case Comparison.DoesNotContain:
            case Comparison.Contains:
                return false;

            case Comparison.IsNotNullOrEmpty:
                return true;
            case Comparison.IsNullOrEmpty:
                return true;

            case Comparison.NotEqual:
                return true;
            case Comparison.Between:
                return true;

            default:
                return base.IsSupportedComparison(comparison);
        }
    }

    /// <summary>
    /// Presence comparisons hide both inputs. Validity is checked again at the end because
    /// Invalidate depends on the comparison.
    /// </summary>
    protected override void SetSelectedComparison(ComparisonTypeViewModel? value)
    {
        base.SetSelectedComparison(value);

        switch (value?.Comparison)
        {
            case Comparison.Between:
                ShowSecondValue = true;
                ShowFirstValue = true;
                FirstValueLabel = StringResources.Filter_MinValue;
                SecondValueLabel = StringResources.Filter_MaxValue;
                break;
            case Comparison.LessThan:
            case Comparison.LessThanOrEqual:
            case Comparison.GreaterThan:
            case Comparison.GreaterThanOrEqual:
            case Comparison.Equal:
            case Comparison.NotEqual:
                FirstValueLabel = StringResources.Value;
                ShowSecondValue = false;
                ShowFirstValue = true;
                break;
            case Comparison.IsNotNullOrEmpty:
            case Comparison.IsNullOrEmpty:
                ShowFirstValue = false;
                ShowSecondValue = false;
                break;
        }

        Invalidate();
    }

    /// <summary>
    /// Presence comparisons carry no value. Anything other than a complete range uses FirstValue
    /// alone.
    /// </summary>
    public override TraitFilter GetTraitFilter()
    {
        if (SelectedComparison?.Comparison is Comparison.IsNotNullOrEmpty or Comparison.IsNullOrEmpty)
        {
            return CreateTraitFilter(null, string.Empty);
        }

        // A Between with no max falls here too and is saved as FirstValue alone.
        if (SelectedComparison?.Comparison != Comparison.Between || SecondValue is null)
        {
            return CreateTraitFilter(FirstValue, MinValue);
        }

        if (FirstValue is null)
        {
            // A range with only a max becomes a single bound. Max 5 gives "< 5".
            return CreateTraitFilter(SecondValue, MaxValue) with { Comparison = Comparison.LessThan };
        }

        // A range is the minimum in Value and the maximum in the one nested filter (the form the
        // constructor reads back), both bounds exclusive and joined by AND.
        TraitFilter filter = CreateTraitFilter(FirstValue, $"{MinValue}-{MaxValue}", new object?[] { SecondValue });
        // Min 2 and max 5 give Value 2 with GreaterThan, the text "2-5", and one nested LessThan
        // 5.
        return filter with
        {
            Comparison = Comparison.GreaterThan,
            NestedLogic = LogicOperator.And,
            NestedFilters = [filter.NestedFilters![0] with { Comparison = Comparison.LessThan, ChainLogic = LogicOperator.And }],
        };
    }

    /// <summary>
    /// Rules: presence checks are always valid. A missing min is valid only when a shown max
    /// exists, as in a max-only range. A min above a shown max is invalid, so min 7 with max 3
    /// fails. A max in a hidden box is ignored.
    /// </summary>
    private void Invalidate()
    {
        if (SelectedComparison?.Comparison is Comparison.IsNotNullOrEmpty or Comparison.IsNullOrEmpty)
        {
            IsValid = true;
            return;
        }

        if (FirstValue is null && (SecondValue is null || !ShowSecondValue))
        {
            IsValid = false;
        }
        else if (FirstValue > SecondValue && FirstValue is not null && SecondValue is not null && ShowSecondValue)
        {
            IsValid = false;
        }
        else
        {
            IsValid = true;
        }
    }
}
