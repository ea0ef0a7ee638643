/*
 * Edits a date range filter on one trait: the view binds MinDate and MaxDate, each change
 * revalidates the range, and GetTraitFilter turns the bounds into a TraitFilter. The constructor
 * reads an existing filter back into the same bounds, so loading and saving must agree on where
 * each bound is stored. For fields without a time part, saving widens the upper bound by one day.
 */
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.Logic;
using Galsanex.Model;

namespace Galsanex.ViewModel.Filtering;

public class DateTraitFilterControl : TraitFilterControlViewModel
{
    private DateTimeOffset? _maxValue;
    private DateTimeOffset? _minValue;
    private bool _relativeDate;

    public DateTraitMetaData Meta { get; }

    public DateTraitFilterControl(
        IProjectStorage storage,
        RecordTypeTrait recordTypeTrait,
        TraitFilter? existingFilter) :
        base(storage, recordTypeTrait, existingFilter)
    {
        Meta = recordTypeTrait.GetDateMetaData();
        // Starts invalid so an empty control cannot be applied; setting either bound calls
        // Invalidate, which recomputes this.
        IsValid = false;

        if (existingFilter is null)
        {
            return;
        }

        // The minimum is stored in Value and the maximum in the one nested filter; a lone maximum
        // is stored as a less-than filter. Dates are Unix milliseconds.
        RelativeDate = existingFilter.MetaData?.ContainsKey(TraitFilter.RelativeDateKey) == true;
        // A null Value leaves the first bound unset; otherwise the boxed value is converted to
        // Int64 milliseconds.
        DateTimeOffset? first = existingFilter.Value is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(existingFilter.Value));
        if (existingFilter.Comparison is Comparison.LessThan or Comparison.LessThanOrEqual)
        {
            MaxValue = first;
        }
        else
        {
            MinValue = first;
        }

        if (existingFilter.NestedFilters?.FirstOrDefault()?.Value is { } max)
        {
            MaxValue = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(max));
        }

        // Restoring the values marks the control edited; the loaded state counts as unedited.
        IsEdited = false;
    }
    
    public DateTimeOffset? MinValue
    {
        get => _minValue;
        set
        {
            if (SetProperty(ref _minValue, value))
            {
                OnPropertyChanged(nameof(MinDate));
                Invalidate();
            }
        }
    }

    public DateTimeOffset? MaxValue
    {
        get => _maxValue;
        set
        {
            if (SetProperty(ref _maxValue, value))
            {
                OnPropertyChanged(nameof(MaxDate));
                Invalidate();
            }
        }
    }

    /// <summary>
    /// The date-only views drop the time of day on read; a written DateTime becomes a
    /// DateTimeOffset by implicit conversion and then goes through MaxValue's setter.
    /// </summary>
    public DateTime? MaxDate
    {
        get => MaxValue?.Date;
        set => MaxValue = value;
    }

    public DateTime? MinDate
    {
        get => MinValue?.Date;
        set => MinValue = value;
    }

    public bool RelativeDate
    {
        get => _relativeDate;
        set => SetProperty(ref _relativeDate, value);
    }

    /// <summary>
    /// True only when the trait's value type is 2; a null value type counts as 0, so it is treated
    /// as date-only.
    /// </summary>
    private bool IsDateAndTime => Trait.ValueType.GetValueOrDefault() == 2;

    public override TraitFilter GetTraitFilter()
    {
        string Format(DateTimeOffset? date) => date is null ? string.Empty : IsDateAndTime ? date.Value.ToString("g") : date.Value.ToString("d");

        // A date without time includes the whole maximum day.
        DateTimeOffset? max = MaxValue is { } m && !IsDateAndTime ? new DateTimeOffset(m.Date.AddDays(1), m.Offset) : MaxValue;
        TraitFilter filter;
        if (MinValue is null)
        {
            filter = CreateTraitFilter(max?.ToUnixTimeMilliseconds(), Format(MaxValue)) with { Comparison = Comparison.LessThan, DisplayName = $"{Trait.Name} < {Format(MaxValue)}" };
        }
        else if (max is null)
        {
            filter = CreateTraitFilter(MinValue.Value.ToUnixTimeMilliseconds(), Format(MinValue)) with { Comparison = Comparison.GreaterThanOrEqual, DisplayName = $"{Trait.Name} > {Format(MinValue)}" };
        }
        else
        {
            // Example for a date-only field with both bounds on day D: the minimum is D at
            // midnight and the maximum becomes D+1 at midnight, giving D <= value < D+1, while the
            // display text still shows D-D from the unwidened MaxValue.
            filter = CreateTraitFilter(MinValue.Value.ToUnixTimeMilliseconds(), Format(MinValue), new object?[] { max.Value.ToUnixTimeMilliseconds() });
            // The nested filter built from the maximum is retyped to LessThan and joined with And,
            // so both bounds must hold.
            filter = filter with
            {
                Comparison = Comparison.GreaterThanOrEqual,
                NestedLogic = LogicOperator.And,
                NestedFilters = [filter.NestedFilters![0] with { Comparison = Comparison.LessThan, ChainLogic = LogicOperator.And }],
                DisplayName = $"{Trait.Name} {Format(MinValue)}-{Format(MaxValue)}",
            };
        }

        if (RelativeDate)
        {
            // A relative filter keeps the time it was made, so the range moves along with today.
            filter.MetaData = new Dictionary<string, string> { [TraitFilter.TraitNameKey] = Trait.Name };
            filter.AddRelativeDateMetaData();
            foreach (TraitFilter nested in filter.NestedFilters ?? [])
            {
                nested.AddRelativeDateMetaData();
            }
        }

        return filter;
    }

    /// <summary>
    /// Valid when at least one bound is set and the order holds; with only one bound set, the
    /// lifted comparison against null is false, so the range passes.
    /// </summary>
    private void Invalidate()
    {
        if (MinValue == null && MaxValue == null)
        {
            IsValid = false;
            return;
        }

        if (MinValue > MaxValue)
        {
            IsValid = false;
            return;
        }

        IsValid = true;
    }
}
