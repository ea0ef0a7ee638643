using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.Filtering;

public class DateTraitFilterControl : TraitFilterControlViewModel
{
    private DateTimeOffset? _maxValue;
    private DateTimeOffset? _minValue;
    private bool _relativeDate;

    public DateTraitMetaData Meta { get; }
    
    public DateTimeOffset? MinValue
    {
        get => _minValue;
        set
        {
            // Only a real change of the value notifies MinDate and rechecks validity, so setting
            // the same value is silent.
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

    private bool IsDateAndTime => Trait.ValueType.GetValueOrDefault() == 2;

    /// <summary>
    /// A range is valid only if at least one bound is set. A comparison with a null bound is false,
    /// so a one-sided range such as min only passes; min 5th and max 3rd fails.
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
