/*
 * Edits a date range as two date editors: the start shares the trait's data, the end gets a
 * separate value, and committing writes both back as a two-element array. Until a date component
 * is selected, num pad digits are read as a day count that sets the range from now or from the
 * existing end or start; otherwise keys go to whichever date is focused or still incomplete.
 * DisplayValue is a compact length such as 30d or 1.4y, recomputed whenever either date's display
 * changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

/// <summary>
///     The editor model for a date range held in a <see cref="DateTimeTraitData" />
/// </summary>
public class DateRangeTraitDataEditor : TraitDataEditor<MutableDateTimeTraitData>
{
    public DateRangeTraitDataEditor(IRecordValueEditor host, MutableDateTimeTraitData dateTimeTraitData) : base(host,
        dateTimeTraitData)
    {
        StartDate = new DateTimeTraitDataEditor(host, dateTimeTraitData);
        EndDate = new DateTimeTraitDataEditor(host, new MutableDateTimeTraitData(Trait, null));

        // A past-only field displayed as time ago hides the end date, and without a stored second
        // value the end defaults to now, so the range reads as a duration up to the present.
        if (StartDate.Meta is { AllowFutureDate: false, DisplayAsTimeAgo: true })
        {
            DisplayEndDate = false;
            if (dateTimeTraitData.ValuesCount <= 1)
                EndDate.Value = DateTimeOffset.Now;
        }

        // Both child editors skip their own load; OnLoadAsync here fills the end from the second
        // stored value.
        StartDate.SkipLoad();
        EndDate.SkipLoad();
        StartDate.PropertyChanged += OnPropertyChanged;
        EndDate.PropertyChanged += OnPropertyChanged;
    }

    public bool DisplayEndDate { get; set; } = true;

    public DateTimeTraitDataEditor StartDate { get; }

    public DateTimeTraitDataEditor EndDate { get; }

    public override bool HasValue => StartDate.HasValue;
    public bool? EndFocused { get; set; }

    /// <inheritdoc />
    public override object GetRawValue() => TraitData?.Values;

    public override async Task<bool> HandleNumPadKey(NumPadKey key)
    {
        // With no date component selected on either date, keys type a day count instead.
        if (!EndDate.HasDateComponentSelected && !StartDate.HasDateComponentSelected)
            return await ParseKeyAsDays(key);


        if (EndFocused != null)
            return EndFocused.Value
                ? await EndDate.HandleNumPadKey(key)
                : await StartDate.HandleNumPadKey(key);

        // Without an explicit focus, keys go to the end once the start has display text and no
        // invalid day, month or year.
        if (StartDate.DisplayValue != null && !StartDate.DayInvalid && !StartDate.MonthInvalid &&
            !StartDate.YearInvalid)
            return await EndDate.HandleNumPadKey(key);
        return await StartDate.HandleNumPadKey(key);
    }

    private async Task<bool> ParseKeyAsDays(NumPadKey key)
    {
        if (key == NumPadKey.Delete)
        {
            EndDate.Value = null;
            return true;
        }

        // The typed count is rebuilt from the display text: four or more characters, e.g. 125d or
        // 1.4y, start over from 0, and the d suffix is dropped.
        var newValue = DisplayValue ?? "0";

        if (newValue.Length >= 4)
            newValue = "0";
        if (newValue.Contains("d"))
            newValue = newValue.Replace("d", string.Empty);

        if (key == NumPadKey.BackSpace)
        {
            // Backspace shortens the count and recomputes the range, e.g. 125 becomes 12; at one
            // digit it clears the end date instead.
            if (newValue.Length > 1)
            {
                newValue = newValue.Substring(0, newValue.Length - 1);
                if (int.TryParse(newValue, out var backspaceNumber)) UpdateValueFromDays(backspaceNumber);
            }
            else
            {
                EndDate.Value = null;
            }

            return true;
        }

        // The key is cast to its numeric value and only 0 to 9 count as digits; other keys go to
        // the base handler.
        var digit = (int)key;
        if (digit < 0 || digit > 9)
            return await base.HandleNumPadKey(key);

        if (int.TryParse(newValue, out _))
        {
            // Appending a digit, e.g. 12 plus 5, gives 125 days and shows 125d, which reaches four
            // characters and calls GoNext.
            newValue += digit.ToString();

            if (int.TryParse(newValue, out var intValue))
                UpdateValueFromDays(intValue);
            else
                DisplayValue = newValue + "d";

            if (DisplayValue?.Length >= 4)
                await GoNext();
            return true;
        }

        return await base.HandleNumPadKey(key);
    }

    private void UpdateValueFromDays(int days)
    {
        DateTimeOffset endDate, startDate;
        var timeSpan = TimeSpan.FromDays(days);

        // If only allow past dates, or the endDate is not in the future, then subtract time from endDate
        if (StartDate.Meta is { AllowFutureDate: false } || EndDate.Value <= DateTimeOffset.Now)
        {
            endDate = EndDate.Value != null ? EndDate.Value.GetValueOrDefault() : DateTimeOffset.Now;
            // E.g. 30 days on a past-only field with no end runs from now minus 30 days to now.
            startDate = endDate.Subtract(timeSpan);
        }
        else // Add time to startDate
        {
            startDate = StartDate.Value != null ? StartDate.Value.GetValueOrDefault() : DateTimeOffset.Now;
            endDate = startDate.Add(timeSpan);
        }

        EndDate.SetValue(endDate);
        StartDate.SetValue(startDate);

        InvalidateDisplayValue();
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(DisplayValue))) InvalidateDisplayValue();
    }

    private void InvalidateDisplayValue()
    {
        if (EndDate.Value != null && StartDate.Value != null)
        {
            var span = EndDate.Value.Value - StartDate.Value.Value;
            // Under one day shows 0d, under 400 days the truncated day count, otherwise years to
            // one decimal, e.g. 500 days gives 1.4y.
            if (span.TotalDays < 1d)
                DisplayValue = "0d";
            else if (span.TotalDays < 400d)
                DisplayValue = ((int)span.TotalDays).ToString("N0") + "d";
            else
                DisplayValue = (span.TotalDays / 365d).ToString("N1") + "y";
        }
        else
        {
            DisplayValue = null;
        }
    }

    protected override async Task OnLoadAsync()
    {
        if (TraitData.ValuesCount > 1)
            EndDate.Value = TraitData.Values[1];
        InvalidateDisplayValue();
        await base.OnLoadAsync();
    }

    protected internal override bool CommitToTraitData()
    {
        // An incomplete range writes nothing and returns whether the data already exists in the
        // database.
        if (StartDate.Value == null || EndDate.Value == null) return ExistsInDatabase;
        TraitData.Values = new[] { StartDate.Value.Value, EndDate.Value.Value };
        return true;
    }
}
