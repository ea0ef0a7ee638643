/*
 * Represents one repeat interval for a frequency, such as every 3 days, and does the date
 * arithmetic for it. It provides a localized label, an iCal RecurrencePattern, an estimated
 * occurrence count between two dates, the dates at which the rule repeats, and the end reached
 * after a given count. Selection is a plain notifying flag, and the owning frequency option
 * listens to it to keep the choices exclusive.
 */
using CommunityToolkit.Mvvm.Input;
using Ical.Net;
using Ical.Net.DataTypes;
using JetBrains.Annotations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;

namespace Galsanex.ViewModel;

public class RecurranceIntervalOption(FrequencyType type, int interval) : ViewModelBase
{
    public FrequencyType Type { get; } = type;

    public int Interval { get; } = interval;

    /// <summary>
    /// Intervals of 1 or less take the singular unit and larger ones the plural. None has no label.
    /// </summary>
    public string DisplayText { get; } = interval <= 1
        ? type switch
        {
            RecurrenceFrequency.None => null,
            FrequencyType.Hourly => interval + " " + Properties.StringResources.Recurrence_Hour,
            FrequencyType.Daily => interval + " " + Properties.StringResources.Recurrence_Day,
            FrequencyType.Weekly => interval + " " + Properties.StringResources.Recurrence_Week,
            FrequencyType.Monthly => interval + " " + Properties.StringResources.Recurrence_Month,
            FrequencyType.Yearly => interval + " " + Properties.StringResources.Recurrence_Year,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        }
        : type switch
        {
            RecurrenceFrequency.None => null,
            FrequencyType.Hourly => interval + " " + Properties.StringResources.Recurrence_Hours,
            FrequencyType.Daily => interval + " " + Properties.StringResources.Recurrence_Days,
            FrequencyType.Weekly => interval + " " + Properties.StringResources.Recurrence_Weeks,
            FrequencyType.Monthly => interval + " " + Properties.StringResources.Recurrence_Months,
            FrequencyType.Yearly => interval + " " + Properties.StringResources.Recurrence_Years,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };

    private RelayCommand _selectCommand;
    public RelayCommand SelectCommand => _selectCommand ?? (_selectCommand = new RelayCommand(Select));

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// If the option is already selected, IsSelected is raised again because SetProperty would not
    /// notify for an unchanged value, so listeners still refresh.
    /// </summary>
    private void Select()
    {
        if (IsSelected)
        {
            OnPropertyChanged(nameof(IsSelected));
        }
        else
        {
            IsSelected = true;
        }
    }

    public RecurrencePattern GetRecurrancePattern() => new(Type, Interval);

    public int? GetOccurrenceCount(DateTime startDate, DateTime endDate)
    {
        // An end before the start becomes a zero span, which yields a count of 1.
        if (endDate < startDate)
        {
            endDate = startDate;
        }

        // Hourly uses the full time difference. The other frequencies compare calendar dates, so
        // the time of day is ignored.
        var totalTimeSpan = this.Type == FrequencyType.Hourly ? endDate - startDate : endDate.Date - startDate.Date;
        if (this.Type == RecurrenceFrequency.None)
        {
            return 0;
        }
        // Months count as 30 days and years as 365. The fraction is truncated and 1 is added for
        // the start itself. For example, Weekly with interval 2 over 20 days gives 20/7/2 ≈ 1.43,
        // so the count is 1 + 1 = 2.
        double occurances = this.Type switch
        {
            FrequencyType.Hourly => totalTimeSpan.TotalHours / this.Interval,
            FrequencyType.Daily => totalTimeSpan.TotalDays / this.Interval,
            FrequencyType.Weekly =>
                (totalTimeSpan.TotalDays / 7d) / this.Interval,
            FrequencyType.Monthly =>
                (totalTimeSpan.TotalDays / 30d) / this.Interval,
            FrequencyType.Yearly =>
                (totalTimeSpan.TotalDays / 365d) / this.Interval,
            _ => throw new ArgumentOutOfRangeException()
        };
        return (int)occurances + 1;
    }

    [NotNull]
    public IList<DateTime> GetRepeatDates(DateTime start, DateTime end)
    {
        // The start itself is not included, and the loop stops at the first date past the end. For
        // example, Daily with interval 2 from 1 to 6 January yields 3 and 5 January.
        var dates = new List<DateTime>();
        // Each date is measured from the start, so monthly steps keep the start's day where the month allows.
        for (var i = 1; ; i++)
        {
            var date = this.Type == FrequencyType.Monthly
                ? start.AddMonths(this.Interval * i)
                : start.AddTicks(this.GetIntervalTimeSpan(start).Ticks * i);
            if (date > end)
            {
                break;
            }
            dates.Add(date);
        }
        return dates;
    }

    /// <summary>
    /// Monthly is measured as the actual length of the next Interval months from start. Yearly is a
    /// fixed 365 days per step, not calendar years.
    /// </summary>
    private TimeSpan GetIntervalTimeSpan(DateTime start) => Type switch
    {
        FrequencyType.Hourly => TimeSpan.FromHours(Interval),
        FrequencyType.Daily => TimeSpan.FromDays(Interval),
        FrequencyType.Weekly => TimeSpan.FromDays(7 * Interval),
        FrequencyType.Monthly => start.AddMonths(Interval) - start,
        FrequencyType.Yearly => TimeSpan.FromDays(365 * Interval),
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// The count includes the start, so the end lies count − 1 intervals later. For example, Weekly
    /// with interval 2 and 3 occurrences ends 2 × 7 × 2 = 28 days after the start.
    /// </summary>
    public DateTime? GetEndDate(DateTime start, int occurrances)
    {
        occurrances--;
        return this.Type switch
        {
            RecurrenceFrequency.None => null,
            FrequencyType.Hourly => start.AddHours(this.Interval * occurrances),
            FrequencyType.Daily => start.AddDays(this.Interval * occurrances),
            FrequencyType.Weekly => start.AddDays(this.Interval * 7 * occurrances),
            FrequencyType.Monthly => start.AddMonths(this.Interval * occurrances),
            FrequencyType.Yearly => start.AddYears(this.Interval * occurrances),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
