using System;
using System.Globalization;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitValueTypes;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
///     The editor model for a single date, or date and time, held in a <see cref="DateTimeTraitData" />.
///     On the num pad the date is typed one part at a time: month (2 digits), day (2) and year (4).
/// </summary>
public class DateTimeTraitDataEditor : TraitDataEditor<MutableDateTimeTraitData>
{
    private DateTimeOffset? _value;
    private string _month = string.Empty;
    private string _day = string.Empty;
    private string _year = string.Empty;
    private bool _isMonthSelected;
    private bool _isDaySelected;
    private bool _isYearSelected;
    private RecurranceRulesViewModel? _recurranceViewModel;

    public static TraitDataEditor Create(IRecordValueEditor parent, DateTimeTraitData? existing)
    {
        var data = existing is not null ? new MutableDateTimeTraitData(existing) : new MutableDateTimeTraitData(parent.Trait);

        // A range keeps start and end in one trait data; every other date kind edits one value.
        return (DateTimeValueTypes)(parent.Trait.ValueType ?? 0) == DateTimeValueTypes.DateRange
            ? new DateRangeTraitDataEditor(parent, data)
            : new DateTimeTraitDataEditor(parent, data);
    }

    public DateTimeTraitDataEditor(IRecordValueEditor host, MutableDateTimeTraitData traitData) : base(host, traitData)
    {
        Meta = host.RecordTypeTrait?.GetDateMetaData() ?? Trait.MetaData?.DateMetaData;

        // A stored value wins; a new field defaults to now only when the trait asks for it.
        if (traitData.ValuesCount > 0)
        {
            Value = traitData.Values[0];
        }
        else if (Meta?.DefaultDateType is DateTraitDefaultType.Now or DateTraitDefaultType.Current)
        {
            Value = DateTimeOffset.Now;
        }

        // The record's date field is the one the subsections follow.
        if (Meta?.IsRecordDate == true && host.RecordEditor is EditRecordViewModel recordEditor)
        {
            recordEditor.SetFormDateField(this);
        }
    }

    public DateTraitMetaData? Meta { get; }

    public bool SupportsTime => (DateTimeValueTypes)(Trait.ValueType ?? 0) == DateTimeValueTypes.DateAndTime;

    public DateTimeOffset? Value
    {
        get => _value;
        set
        {
            if (!SetProperty(ref _value, value))
                return;

            // The typed parts and the shown text follow the value.
            _month = value?.ToString("MM", CultureInfo.InvariantCulture) ?? string.Empty;
            _day = value?.ToString("dd", CultureInfo.InvariantCulture) ?? string.Empty;
            _year = value?.ToString("yyyy", CultureInfo.InvariantCulture) ?? string.Empty;
            DisplayValue = value?.ToString(SupportsTime ? "g" : "d");
            OnPropertyChanged(nameof(DateValue));
            OnPropertyChanged(nameof(Time));
            OnPropertyChanged(nameof(Month));
            OnPropertyChanged(nameof(Day));
            OnPropertyChanged(nameof(Year));
            OnPropertyChanged(nameof(MonthInvalid));
            OnPropertyChanged(nameof(DayInvalid));
            OnPropertyChanged(nameof(YearInvalid));
        }
    }

    /// <summary>
    ///     The local calendar date of the value; setting it keeps the time of day.
    /// </summary>
    public DateTime? DateValue
    {
        get => Value?.LocalDateTime.Date;
        set => SetValue(value is null ? null : new DateTimeOffset(value.Value.Date + (Time ?? TimeSpan.Zero)));
    }

    /// <summary>
    ///     The local time of day of the value; setting it keeps the date (today when there is none).
    /// </summary>
    public TimeSpan? Time
    {
        get => Value?.LocalDateTime.TimeOfDay;
        set => SetValue(value is null ? null : new DateTimeOffset((DateValue ?? DateTime.Today) + value.Value));
    }

    public DateTime MinDate => Meta?.MinDate?.LocalDateTime ?? (Meta?.PreventPastDate == true ? DateTime.Today : new DateTime(1900, 1, 1));

    public DateTime MaxDate => Meta?.MaxDate?.LocalDateTime ?? (Meta?.AllowFutureDate == false ? DateTime.Today.AddDays(1).AddTicks(-1) : new DateTime(2100, 12, 31));

    public string Month => _month;
    public string Day => _day;
    public string Year => _year;

    public bool MonthInvalid => !int.TryParse(_month, out var month) || month is < 1 or > 12;

    public bool DayInvalid => !int.TryParse(_day, out var day) || day < 1
                              || day > (!MonthInvalid && !YearInvalid ? DateTime.DaysInMonth(int.Parse(_year), int.Parse(_month)) : 31);

    public bool YearInvalid => _year.Length != 4 || !int.TryParse(_year, out var year) || year < 1;

    public bool IsMonthSelected
    {
        get => _isMonthSelected;
        set => SelectComponent(ref _isMonthSelected, value);
    }

    public bool IsDaySelected
    {
        get => _isDaySelected;
        set => SelectComponent(ref _isDaySelected, value);
    }

    public bool IsYearSelected
    {
        get => _isYearSelected;
        set => SelectComponent(ref _isYearSelected, value);
    }

    public bool HasDateComponentSelected => IsMonthSelected || IsDaySelected || IsYearSelected;

    public RecurranceRulesViewModel RecurranceViewModel => _recurranceViewModel ??= new RecurranceRulesViewModel(this);

    public string? RecurrenceText => _recurranceViewModel?.RecurranceSummaryText;

    public override bool HasValue => Value.HasValue;

    public override object? GetRawValue() => Value;

    /// <summary>
    ///     Sets the value. The record's date field passes a new value on to the subsections unless
    ///     updateSubsections is false (as when the value came from the parent record).
    /// </summary>
    public void SetValue(DateTimeOffset? value, bool updateSubsections = true)
    {
        Value = value;

        if (updateSubsections && Meta?.IsRecordDate == true && Parent?.RecordEditor is EditRecordViewModel recordEditor)
        {
            recordEditor.UpdateFormDateOnSubsections(this);
        }
    }

    public override async Task<bool> HandleNumPadKey(NumPadKey key)
    {
        var digit = (int)key;
        if (!HasDateComponentSelected || digit is < 0 or > 9 && key != NumPadKey.BackSpace)
            return await base.HandleNumPadKey(key);

        if (key == NumPadKey.BackSpace)
        {
            if (IsMonthSelected && _month.Length > 0) _month = _month[..^1];
            else if (IsDaySelected && _day.Length > 0) _day = _day[..^1];
            else if (IsYearSelected && _year.Length > 0) _year = _year[..^1];
        }
        // A full part starts again, so typing over "12" begins a new month.
        else if (IsMonthSelected)
        {
            _month = (_month.Length >= 2 ? string.Empty : _month) + digit;
            if (_month.Length == 2) IsDaySelected = true;
        }
        else if (IsDaySelected)
        {
            _day = (_day.Length >= 2 ? string.Empty : _day) + digit;
            if (_day.Length == 2) IsYearSelected = true;
        }
        else
        {
            _year = (_year.Length >= 4 ? string.Empty : _year) + digit;
        }

        OnPropertyChanged(nameof(Month));
        OnPropertyChanged(nameof(Day));
        OnPropertyChanged(nameof(Year));
        OnPropertyChanged(nameof(MonthInvalid));
        OnPropertyChanged(nameof(DayInvalid));
        OnPropertyChanged(nameof(YearInvalid));

        // Once all three parts make a valid date it becomes the value, keeping the time of day.
        if (!MonthInvalid && !DayInvalid && !YearInvalid)
        {
            var date = new DateTime(int.Parse(_year), int.Parse(_month), int.Parse(_day));
            SetValue(new DateTimeOffset(date + (Time ?? TimeSpan.Zero)));
            if (IsYearSelected && _year.Length == 4)
            {
                IsYearSelected = false;
                await GoNext();
            }
        }

        return true;
    }

    protected internal override bool CommitToTraitData()
    {
        // An empty optional date is cleared and marked for deletion; an empty required one keeps
        // whatever was stored.
        if (Value is null)
        {
            if (!RecordTypeTrait.Required)
            {
                TraitData.Values = Array.Empty<DateTimeOffset>();
                MarkForDelete();
            }

            return false;
        }

        TraitData.Values = new[] { Value.Value };

        // A repeat set on the field is stored in the record's metadata, and its copies are made
        // once the record is saved.
        _recurranceViewModel?.CommitSaveData();
        _recurranceViewModel?.OnSave();
        return true;
    }

    private void SelectComponent(ref bool field, bool value)
    {
        if (field == value)
            return;

        // Only one part of the date is typed into at a time.
        if (value)
        {
            _isMonthSelected = _isDaySelected = _isYearSelected = false;
        }

        field = value;
        OnPropertyChanged(nameof(IsMonthSelected));
        OnPropertyChanged(nameof(IsDaySelected));
        OnPropertyChanged(nameof(IsYearSelected));
        OnPropertyChanged(nameof(HasDateComponentSelected));
    }
}
