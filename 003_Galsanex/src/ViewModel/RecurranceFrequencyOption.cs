/*
 * Models one selectable recurrence frequency within a RecurranceRulesViewModel parent: the
 * frequency, a fixed list of interval choices, and an end date that is either set by the user or
 * computed as a per-frequency default. Which frequency is selected is stored in the parent, so
 * IsSelected only compares against and writes Parent.SelectedFrequency. Interval options report
 * their selection through PropertyChanged. This class keeps at most one of them selected and then
 * refreshes the parent's interval, summary and occurrence-count bindings. UntilDisplayText
 * combines the end date, the start value held by the parent's TraitDataEditor, and an occurrence
 * count from the selected interval into localized text.
 */
using CommunityToolkit.Mvvm.Input;
using Ical.Net;
using Ical.Net.DataTypes;
using JetBrains.Annotations;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Galsanex.ViewModel;

/// <summary>
/// Represents a frequency option a <see cref="RecurranceRulesViewModel"/>.
/// </summary>
public class RecurranceFrequencyOption : ViewModelBase
{
    /// <summary>
    /// Gets a value indicating the recurrence parent of this option.
    /// </summary>
    [NotNull]
    public RecurranceRulesViewModel Parent { get; }

    /// <summary>
    /// Gets the frequency type represented by this option.
    /// </summary>
    public FrequencyType FrequencyOption { get; }

    /// <summary>
    /// Gets a value indicating the options available to choose the repeat interval for this option.
    /// </summary>
    [CanBeNull]
    public IList<RecurranceIntervalOption> IntervalOptions { get; }

    public string DisplayText { get; }

    /// <summary>
    /// The value is derived from the parent. Setting false does nothing, so an option is deselected
    /// only when another option makes itself the parent's selection.
    /// </summary>
    public bool IsSelected
    {
        get => Parent.SelectedFrequency == this;
        set
        {
            if (value)
            {
                Parent.SelectedFrequency = this;
            }
        }
    }

    /// <summary>
    /// This is null for None, which has no interval list. For every other frequency the constructor
    /// selects the first interval, so it is normally non-null.
    /// </summary>
    [CanBeNull]
    public RecurranceIntervalOption SelectedInterval => this.IntervalOptions?.FirstOrDefault(i => i.IsSelected);

    /// <summary>
    /// The command is created on first access and reused afterwards.
    /// </summary>
    private RelayCommand _selectCommand;

    /// <summary>
    /// Gets a command the selects this option.
    /// </summary>
    public RelayCommand SelectCommand => _selectCommand ?? (_selectCommand = new RelayCommand(Select));

    /// <summary>
    /// A null here means the user has not chosen an end, so the getter recomputes a default from
    /// the current start each time and the default moves with the start.
    /// </summary>
    private DateTime? _endDate;
    /// <summary>
    /// Gets and sets a value indicating the end date for this recurrance frequency.
    /// </summary>
    public DateTime? EndDate
    {
        get => _endDate ?? this.GetDefaultEndDate();
        set
        {
            // UntilDisplayText is raised only when the stored value actually changes, while the
            // parent notifications below fire on every set, even for an equal value.
            if (SetProperty(ref _endDate, value))
            {
                OnPropertyChanged(nameof(UntilDisplayText));
            }
            Parent.RaisePropertyChanged(nameof(Parent.RecurranceSummaryText));
            Parent.TraitDataEditor.RaisePropertyChanged(nameof(Parent.TraitDataEditor.RecurrenceText));
            Parent.RaisePropertyChanged(nameof(EndDate));
            Parent.RaisePropertyChanged(nameof(Parent.OccurrenceCount));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the end date of this option is a default end date or one set by the user.
    /// </summary>
    public bool IsDefaultEndDate => _endDate == null;

    public string UntilDisplayText
    {
        get
        {
            // With a default end, the text names the default span instead of a date. The spans
            // match GetDefaultEndDate: Daily adds 7 days (shown as one week), Weekly one month,
            // Monthly one year, and Yearly five years.
            if (IsDefaultEndDate && this.FrequencyOption != RecurrenceFrequency.None)
            {
                return this.FrequencyOption switch
                {
                    FrequencyType.Hourly => FormatDefaultUntil(1, Properties.StringResources.Recurrence_Hour),
                    FrequencyType.Daily => FormatDefaultUntil(1, Properties.StringResources.Recurrence_Week),
                    FrequencyType.Weekly => FormatDefaultUntil(1, Properties.StringResources.Recurrence_Month),
                    FrequencyType.Monthly => FormatDefaultUntil(1, Properties.StringResources.Recurrence_Year),
                    FrequencyType.Yearly => FormatDefaultUntil(5, Properties.StringResources.Recurrence_Years),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }
            // With no user date this is reached only for None, whose default end is null.
            if (EndDate == null)
            {
                return Properties.StringResources.Recurrence_EndNotSet;
            }
            // The count is null when there is no start, or when no interval is selected and the
            // parent has no count either.
            var occurances = this.GetOccurrenceCount();
            var endTime = this.EndDate.Value.ToString("t", CultureInfo.CurrentCulture);
            // For an hourly rule that ends on the start's day, only the end time is shown. For
            // example, a start at 09:00, an end at 17:00 and a 2-hour interval give 8/2 + 1 = 5
            // occurrences.
            if (FrequencyOption == FrequencyType.Hourly
                && this.EndDate.Value.Date == Parent.TraitDataEditor.Value?.Date)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    occurances == 1
                        ? Properties.StringResources.Recurrence_TimeUntilTimeFormat
                        : Properties.StringResources.Recurrence_TimesUntilTimeFormat,
                    occurances,
                    endTime);
            }
            // If an hourly rule crosses into another day, the month-day form ("M") is added before
            // the time.
            if (FrequencyOption == FrequencyType.Hourly && Parent.TraitDataEditor.Value != null)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    occurances == 1
                        ? Properties.StringResources.Recurrence_TimeUntilDateTimeFormat
                        : Properties.StringResources.Recurrence_TimesUntilDateTimeFormat,
                    occurances,
                    this.EndDate.Value.ToString("M", CultureInfo.CurrentCulture),
                    endTime);
            }
            // Without a count there is either no start, giving the start-missing text, or no
            // usable interval, giving just the short date.
            if (occurances == null)
            {
                return Parent.TraitDataEditor.Value == null
                    ? Properties.StringResources.Recurrence_StartNotSet
                    : this.EndDate?.ToString("d");
            }
            return occurances == 1
                ? string.Format(Properties.StringResources.Recurrence_OccurrenceSingularFormat, this.EndDate?.ToString("d"))
                : string.Format(Properties.StringResources.Recurrence_OccurrencePluralFormat, this.EndDate?.ToString("d"), occurances);
        }
    }

    public bool SupportsTime => FrequencyOption == FrequencyType.Hourly;

    /// <summary>
    /// Every frequency except None gets its display text and a fixed interval list: 1–6, 8 and 12
    /// for hourly, and 1–6 for the others. None leaves IntervalOptions null, and any other value
    /// throws.
    /// </summary>
    public RecurranceFrequencyOption(RecurranceRulesViewModel parent, FrequencyType frequencyOption)
    {
        this.Parent = parent;
        this.FrequencyOption = frequencyOption;
        switch (frequencyOption)
        {
            case RecurrenceFrequency.None:
                this.DisplayText = Properties.StringResources.Recurrence_None;
                break;
            case FrequencyType.Hourly:
                this.DisplayText = Properties.StringResources.Recurrence_Hourly;
                this.IntervalOptions = [
                    new RecurranceIntervalOption(FrequencyOption, 1),
                    new RecurranceIntervalOption(FrequencyOption, 2),
                    new RecurranceIntervalOption(FrequencyOption, 3),
                    new RecurranceIntervalOption(FrequencyOption, 4),
                    new RecurranceIntervalOption(FrequencyOption, 5),
                    new RecurranceIntervalOption(FrequencyOption, 6),
                    new RecurranceIntervalOption(FrequencyOption, 8),
                    new RecurranceIntervalOption(FrequencyOption, 12)
                ];
                break;
            case FrequencyType.Daily:
                DisplayText = Properties.StringResources.Recurrence_Daily;
                IntervalOptions = [
                    new RecurranceIntervalOption(FrequencyOption, 1),
                    new RecurranceIntervalOption(FrequencyOption, 2),
                    new RecurranceIntervalOption(FrequencyOption, 3),
                    new RecurranceIntervalOption(FrequencyOption, 4),
                    new RecurranceIntervalOption(FrequencyOption, 5),
                    new RecurranceIntervalOption(FrequencyOption, 6)
                ];
                break;
            case FrequencyType.Weekly:
                this.DisplayText = Properties.StringResources.Recurrence_Weekly;
                this.IntervalOptions = [
                    new RecurranceIntervalOption(FrequencyOption, 1),
                    new RecurranceIntervalOption(FrequencyOption, 2),
                    new RecurranceIntervalOption(FrequencyOption, 3),
                    new RecurranceIntervalOption(FrequencyOption, 4),
                    new RecurranceIntervalOption(FrequencyOption, 5),
                    new RecurranceIntervalOption(FrequencyOption, 6)
                ];
                break;
            case FrequencyType.Monthly:
                this.DisplayText = Properties.StringResources.Recurrence_Monthly;
                this.IntervalOptions = [
                    new RecurranceIntervalOption(FrequencyOption, 1),
                    new RecurranceIntervalOption(FrequencyOption, 2),
                    new RecurranceIntervalOption(FrequencyOption, 3),
                    new RecurranceIntervalOption(FrequencyOption, 4),
                    new RecurranceIntervalOption(FrequencyOption, 5),
                    new RecurranceIntervalOption(FrequencyOption, 6)
                ];
                break;
            case FrequencyType.Yearly:
                this.DisplayText = Properties.StringResources.Recurrence_Yearly;
                this.IntervalOptions = [
                    new RecurranceIntervalOption(FrequencyOption, 1),
                    new RecurranceIntervalOption(FrequencyOption, 2),
                    new RecurranceIntervalOption(FrequencyOption, 3),
                    new RecurranceIntervalOption(FrequencyOption, 4),
                    new RecurranceIntervalOption(FrequencyOption, 5),
                    new RecurranceIntervalOption(FrequencyOption, 6)
                ];
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(frequencyOption), frequencyOption, null);
        }

        // Subscribing before the first interval is selected makes that selection go through
        // WhenIntervalOptionPropertyChanged, so the parent is already notified during construction
        // and must be usable at that point.
        if (IntervalOptions != null)
        {
            foreach (var intervalOption in IntervalOptions)
            {
                intervalOption.PropertyChanged += WhenIntervalOptionPropertyChanged;
            }
            IntervalOptions.First().IsSelected = true;
        }
    }

    private static string FormatDefaultUntil(int count, [NotNull] string period) => string.Format(
        CultureInfo.CurrentCulture,
        Properties.StringResources.Recurrence_DefaultUntilFormat,
        count,
        period);

    /// <summary>
    /// Hourly defaults to one hour after the start and stays null when there is no start; the others count
    /// from the start or, failing that, the current time.
    /// </summary>
    private DateTime? GetDefaultEndDate()
    {
        // For Weekly, AddMonths clamps to the month's length, so a start on 31 January gives an
        // end on 28 or 29 February.
        var start = this.Parent.TraitDataEditor.DateValue ?? DateTime.Now;
        return this.FrequencyOption switch
        {
            RecurrenceFrequency.None => null,
            FrequencyType.Hourly => this.Parent.TraitDataEditor.DateValue?.AddHours(1),
            FrequencyType.Daily => start.AddDays(7),
            FrequencyType.Weekly => start.AddMonths(1),
            FrequencyType.Monthly => start.AddYears(1),
            FrequencyType.Yearly => start.AddYears(5),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Returns null without a start or end. EndDate is read through its getter, so default ends are
    /// counted too. The selected interval does the counting, and the parent's OccurrenceCount is
    /// used only when no interval is selected.
    /// </summary>
    private int? GetOccurrenceCount()
    {
        if (Parent.TraitDataEditor.Value == null || EndDate == null)
        {
            return null;
        }
        return SelectedInterval?.GetOccurrenceCount(Parent.TraitDataEditor.Value.Value.DateTime, (DateTime)EndDate) ?? Parent.OccurrenceCount;
    }

    private void Select() => IsSelected = true;

    /// <summary>
    /// Selecting one interval clears all the others. Each cleared option raises IsSelected again
    /// into this handler, but with IsSelected false, so the loop is skipped and only the parent
    /// notifications repeat.
    /// </summary>
    private void WhenIntervalOptionPropertyChanged(
        object sender,
        PropertyChangedEventArgs e)
    {
        var intervalOption = (RecurranceIntervalOption)sender;
        if (e.PropertyName.Equals(nameof(RecurranceIntervalOption.IsSelected)) && intervalOption.IsSelected)
        {
            foreach (var option in IntervalOptions)
            {
                if (option != intervalOption)
                {
                    option.IsSelected = false;
                }
            }
        }
        Parent.RaisePropertyChanged(nameof(Parent.SelectedInterval));
        Parent.RaisePropertyChanged(nameof(Parent.RecurranceSummaryText));
        Parent.RaisePropertyChanged(nameof(Parent.OccurrenceCount));
        OnPropertyChanged(nameof(UntilDisplayText));
    }

    /// <summary>
    /// Lets the parent refresh bindings on this option, since OnPropertyChanged itself is not
    /// public.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
