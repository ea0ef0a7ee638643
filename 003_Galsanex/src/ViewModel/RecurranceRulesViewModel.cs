/*
 * Backs a recurrence editor for one date-time field of the record being edited. The constructor
 * restores any saved pattern and end date from the record and preselects the matching frequency
 * and interval option. The selected frequency option holds the interval, end date and summary
 * state, and this class re-raises their change notifications. An occurrence count is turned into
 * an end date once a start value exists. CommitSaveData writes the pattern to the record; OnSave
 * then waits for the record editor's Saved event before storing a copy of the record for each
 * repeat date.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ical.Net;
using Ical.Net.DataTypes;
using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.Query;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues.Editors;

namespace Galsanex.ViewModel;

public class RecurranceRulesViewModel : ViewModelBase
{
    public DateTimeTraitDataEditor TraitDataEditor { get; }
    
    private RelayCommand? _decrementOccurranceCommand;
    private RelayCommand? _incrementOccurranceCommand;
    private IList<RecurranceIntervalOption>? _intervalOptions;
    /// <summary>
    /// Holds a count only while it cannot yet become an end date, because no interval or no start
    /// value was available; it is null at all other times.
    /// </summary>
    private int? _occurrenceCount;
    private RecurrencePattern? _recurrancePattern;
    private RecurranceFrequencyOption? _selectedFrequency;

    public RecurranceRulesViewModel(DateTimeTraitDataEditor traitDataEditor)
    {
        TraitDataEditor = traitDataEditor;
        // The stored pattern and end date are read before the options are built, so the selection
        // below can restore them.
        RecurrancePattern = Record.GetRecurrancePattern();
        DateTime? recurranceEnd = Record.GetRecurranceEnd();

        // An hourly option is offered only when the editor supports a time of day; date-only
        // fields start at daily.
        if (TraitDataEditor.SupportsTime)
        {
            FrequencyOptions = new List<RecurranceFrequencyOption>
            {
                new RecurranceFrequencyOption(this, RecurrenceFrequency.None),
                new RecurranceFrequencyOption(this, FrequencyType.Hourly),
                new RecurranceFrequencyOption(this, FrequencyType.Daily),
                new RecurranceFrequencyOption(this, FrequencyType.Weekly),
                new RecurranceFrequencyOption(this, FrequencyType.Monthly),
                new RecurranceFrequencyOption(this, FrequencyType.Yearly)
            };
        }
        else
        {
            FrequencyOptions = new List<RecurranceFrequencyOption>
            {
                new RecurranceFrequencyOption(this, RecurrenceFrequency.None),
                new RecurranceFrequencyOption(this, FrequencyType.Daily),
                new RecurranceFrequencyOption(this, FrequencyType.Weekly),
                new RecurranceFrequencyOption(this, FrequencyType.Monthly),
                new RecurranceFrequencyOption(this, FrequencyType.Yearly)
            };
        }

        // A missing pattern and an explicit None pattern both select the first option, which is
        // None.
        if (RecurrancePattern is null || RecurrancePattern.Frequency == RecurrenceFrequency.None)
        {
            SelectedFrequency = FrequencyOptions.First();
        }
        else
        {
            // First throws if the saved frequency or interval has no matching option, so a stored
            // pattern must use one of the values listed above.
            SelectedFrequency = FrequencyOptions.First(f => f.FrequencyOption == RecurrancePattern!.Frequency);
            RecurranceIntervalOption interval = SelectedFrequency.IntervalOptions.First(i => i.Interval == RecurrancePattern!.Interval);
            interval.IsSelected = true;
            SelectedFrequency.EndDate = recurranceEnd;
        }

        // Start-date changes are watched so that a pending count can be applied and an end date
        // before the new start can be cleared.
        TraitDataEditor.PropertyChanged += OnTraitDataPropertyChanged;
    }

    public RecurrencePattern? RecurrancePattern
    {
        get => _recurrancePattern;
        set => SetProperty(ref _recurrancePattern, value);
    }

    public MutableRecord Record => TraitDataEditor.Parent.Record;
    public IList<RecurranceFrequencyOption> FrequencyOptions { get; }

    public IList<RecurranceIntervalOption>? IntervalOptions
    {
        get => _intervalOptions;
        set => SetProperty(ref _intervalOptions, value);
    }
    
    public RecurranceIntervalOption? SelectedInterval => SelectedFrequency?.SelectedInterval;

    public RecurranceFrequencyOption? SelectedFrequency
    {
        get => _selectedFrequency;
        set
        {
            var oldFrequency = _selectedFrequency;

            if (SetProperty(ref _selectedFrequency, value))
            {
                // Both the old and the new option raise IsSelected so that each one's selection
                // state in the view refreshes.
                oldFrequency?.RaisePropertyChanged(nameof(RecurranceFrequencyOption.IsSelected));
                value?.RaisePropertyChanged(nameof(RecurranceFrequencyOption.IsSelected));

                // Interval choices, end date, count and summary all belong to the selected
                // frequency option, so every dependent property is raised when it changes.
                IntervalOptions = value?.IntervalOptions;
                
                OnPropertyChanged(nameof(HasIntervalOptions));
                
                OnPropertyChanged(nameof(SelectedInterval));
                OnPropertyChanged(nameof(EndDate));
                OnPropertyChanged(nameof(OccurrenceCount));
                OnPropertyChanged(nameof(RecurranceSummaryText));
                TraitDataEditor.RaisePropertyChanged(nameof(TraitDataEditor.RecurrenceText));
            }
        }
    }

    public DateTime? EndDate
    {
        get => SelectedFrequency?.EndDate;
        // The setter assumes a frequency option is selected and writes the end date onto that
        // option.
        set => SelectedFrequency!.EndDate = value;
    }
    
    /// <summary>
    /// False when there are no interval options and also when the list is null, because the lifted
    /// comparison of null with 0 is false.
    /// </summary>
    public bool HasIntervalOptions => IntervalOptions?.Count > 0;

    /// <summary>
    /// Returns null for None; every other frequency fills its resource format with the selected
    /// option's until text.
    /// </summary>
    public string? RecurranceSummaryText
    {
        get
        {
            if (SelectedFrequency is null)
                return null;

            string? untilDisplayText = SelectedFrequency.UntilDisplayText;
            return SelectedFrequency.FrequencyOption switch
            {
                RecurrenceFrequency.None => null,
                FrequencyType.Hourly => string.Format(StringResources.Recurrence_SummaryHourlyFormat, untilDisplayText),
                FrequencyType.Daily => string.Format(StringResources.Recurrence_SummaryDailyFormat, untilDisplayText),
                FrequencyType.Weekly => string.Format(StringResources.Recurrence_SummaryWeeklyFormat, untilDisplayText),
                FrequencyType.Monthly => string.Format(StringResources.Recurrence_SummaryMonthlyFormat, untilDisplayText),
                FrequencyType.Yearly => string.Format(StringResources.Recurrence_SummaryYearlyFormat, untilDisplayText),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }

    public int OccurrenceCount
    {
        // The count comes from the start value and end date whenever both exist. Otherwise it
        // falls back to the pending count, and then to 1.
        get => GetComputedOccurrenceCount() ?? _occurrenceCount ?? 1;
        set
        {
            // SetProperty compares against the pending field, which is usually null, so setting
            // the same count again still recomputes the end date.
            if (SetProperty(ref _occurrenceCount, value) && SelectedInterval is not null)
            {
                if (TraitDataEditor.Value.HasValue)
                {
                    // The count is turned into an end date through the selected interval, and the
                    // pending field is cleared, so the getter from then on computes the count from
                    // that date. Without a start value the count stays pending.
                    EndDate = SelectedInterval.GetEndDate(TraitDataEditor.Value.Value.DateTime, value);
                    _occurrenceCount = null;
                }
            }
        } 
    }

    public RelayCommand IncrementOccurranceCommand => _incrementOccurranceCommand ??= new RelayCommand(IncrementOccurrance);

    public RelayCommand DecrementOccurranceCommand => _decrementOccurranceCommand ??= new RelayCommand(DecrementOccurrance);

    private void OnTraitDataPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes to the start value matter here; the property name is assumed not to be
        // null.
        if (!e.PropertyName!.Equals(nameof(DateTimeTraitDataEditor.Value)))
            return;

        if (_occurrenceCount != null)
        {
            // The field is cleared before the count is set again, so that SetProperty sees a
            // change and the count is turned into an end date against the new start.
            int pendingCount = _occurrenceCount.Value;
            _occurrenceCount = null;
            OccurrenceCount = pendingCount;
        }
        else if (TraitDataEditor.Value > EndDate)
        {
            Logger.LogWarning("End data {EndDate} is no longer valid since the start date has be changed to {StartDate}", EndDate, TraitDataEditor.Value);
            EndDate = null;
        }
        
        OnPropertyChanged(nameof(RecurranceSummaryText));
        SelectedFrequency?.RaisePropertyChanged(nameof(RecurranceFrequencyOption.UntilDisplayText));
        OnPropertyChanged(nameof(OccurrenceCount));
    }

    /// <summary>
    /// Add recurring date information to the current record being edited.
    /// </summary>
    public void CommitSaveData()
    {
        // With no interval, either None is selected or no interval is chosen, so nothing is
        // written to the record.
        if (SelectedInterval is null)
        {
            TraitDataEditor.Logger.LogDebug("No recurrance data to save");
            return;
        }

        // An end date is required because the pattern is written only together with a finite end.
        if (!EndDate.HasValue)
        {
            TraitDataEditor.Logger.LogError("Missing End Date. Forever recurrance is not supported.");
            return;
        }
        
        RecurrencePattern recurrencePattern = SelectedInterval.GetRecurrancePattern();
        Logger.LogDebug("Adding a recurrance pattern {RecurrancePattern} that ends {EndData}", recurrencePattern, EndDate);
        Record.AddRecurrancePattern(recurrencePattern);
        Record.AddRecurranceEnd(EndDate);
    }
    
    /// <summary>
    /// After the main button has saved, generate additional records.
    /// </summary>
    public void OnSave()
    {
        if (SelectedInterval is null)
            return;
        
        Logger.LogDebug("Waiting for final record save to create additional recurrances");
        
        // Subscribes to the record editor's Saved event so the copies are made only after the
        // original record is stored; the handler unsubscribes itself, and a commit repeated before
        // the save (each save commits the fields again) still leaves one subscription.
        var editor = (RecordValueEditor)TraitDataEditor.Parent;
        var recordEditor = (EditRecordViewModel)editor.RecordEditor;
        // Removing the handler before adding it keeps at most one subscription when OnSave runs
        // more than once before the save.
        recordEditor.Saved -= OnRecordSaved;
        recordEditor.Saved += OnRecordSaved;
    }

    /// <summary>
    /// This runs as async void from the event, so its exceptions are not returned to the caller;
    /// the copies themselves are saved through the handling task added to the event args.
    /// </summary>
    private async void OnRecordSaved(object? sender, HandledEventArgs e)
    {
        var editor = (RecordValueEditor)TraitDataEditor.Parent;
        var recordEditor = (EditRecordViewModel)editor.RecordEditor;
        recordEditor.Saved -= OnRecordSaved;
        
        if (SelectedFrequency is not null && SelectedFrequency.FrequencyOption != RecurrenceFrequency.None && TraitDataEditor.DateValue is not null)
        {
            if (EndDate is null)
            {
                await ToastNotification.ShowError(StringResources.Recurrence_CannotSaveForever);
                return;
            }
            
            // When an existing record is edited, the instances created earlier are found by the
            // trait data id in their metadata and deleted, except for the record itself. New
            // instances are then generated from the current pattern.
            if (recordEditor.IsEdit)
            {
                // Just delete recurring tasks if they were set.
                // Otherwise, when the record is edited, just update the same existing record and don't change anything.
                var storage = TraitDataEditor.Storage;
                var existingRecords = await storage.SearchRecords(new RecordQuery()
                {
                    MetaDataKeys = [TraitDataEditor.TraitData.Id]
                }).ConfigureAwait(false);

                Logger.LogError("Recurrance pattern is being edited for {RecordName} with {RecordCount} records",
                    recordEditor.Record.Name,
                    existingRecords.Count);

                foreach (var record in existingRecords)
                {
                    if (record?.Id != Record.Id)
                        await RecordDeletionManager.DeleteRecord(record!, storage).ConfigureAwait(false);
                }
            }
            
            // The start value is needed because every repeat date is generated from it up to the
            // end date.
            if (TraitDataEditor.Value is not { } value)
            {
                Logger.LogError("Cannot save recurrence because time value is not set");
                return;
            }
            
            IList<DateTime> dates = SelectedInterval!.GetRepeatDates(value.DateTime, EndDate.Value);

            if (dates?.Count > 0)
            {
                Logger.LogInformation("Saving {Count} {Interval} recurrances of '{Name}'",
                    dates.Count,
                    SelectedFrequency?.DisplayText,
                    recordEditor.Record.Name);

                // The copies are saved one at a time inside a handling task registered on the
                // event args, so the saving side can include this work in its handling of the
                // save.
                e.AddHandlingTask(async () =>
                {
                    foreach (var date in dates)
                    {
                        await SaveRecurringInstance(date);
                    }

                    Logger.LogDebug("Finished saving recurring tasks");
                });

                TraitDataEditor.App.TrackEvent("Recurrence");
            }
        }
    }

    private async Task SaveRecurringInstance(DateTime date)
    {
        // Each instance is a fresh copy of the record. Its own recurrence pattern and end are
        // cleared so the copy does not recur again, and it is linked back to the source field.
        var record = await Record.ToImmutableObject().Copy().ToEditableObject();
        record!.AddRecurranceEnd(null);
        record.AddRecurrancePattern(null);
        record.AddRecurranceSource(TraitDataEditor.TraitData.ToImmutableObject()); // Since a DateTimeTraitData can be used as both a StartTime and DueTime TraitData we need to track which one initially had the recurrance. 
    
        // Update the date
        var value = record.Data.Values.OfType<MutableDateTimeTraitData>().First(t => t.TraitId == TraitDataEditor.TraitData.TraitId);
        // Hourly dates keep their full time. For other frequencies only the calendar day is taken,
        // and the original time and offset are kept, so a 09:30 original lands at 09:30 on each
        // repeat day.
        if (SelectedFrequency!.FrequencyOption == FrequencyType.Hourly)
        {
            value.Value = new DateTimeOffset(date, value.Value.Offset);
        }
        else
        {
            value.Value = new DateTimeOffset(date.Year, date.Month, date.Day, value.Value.Hour, value.Value.Minute, value.Value.Second, value.Value.Millisecond, value.Value.Offset);
        }
        value.DisplayText = value.Value.ToString("d");

        // An archived original still yields unarchived copies for dates later than now, while
        // copies for past dates stay archived.
        if (record.Archived == true && date > DateTime.Now)
        {
            Logger.LogWarning("Although the originating record {TaskRecord} appears to be a completed task. The recurring date {Date} is in the future, so will not be marked as completed", Record, date);
            record.Archived = false;
        }
        
        string name = await record.ToImmutableObject().ComputeRecordName(TraitDataEditor.Storage);
        Logger.LogDebug("Saving cloned '{TaskTypeName}' Original: {OriginalName} Cloned: {Name}", Record.RecordType.Name, Record.Name, name);
        // A null computed name leaves the name that was copied from the original.
        if (name is not null)
            record.Name = name;
        record.Date = date;
        await TraitDataEditor.Storage.Upsert(record.ToImmutableObject()!);
    }

    private int? GetComputedOccurrenceCount()
    {
        if (TraitDataEditor.Value.HasValue)
        {
            if (EndDate.HasValue)
            {
                // Null when no interval is selected, so the getter then falls back to the pending
                // count or 1.
                return SelectedInterval?.GetOccurrenceCount(TraitDataEditor.Value.Value.DateTime, EndDate.Value);
            }
        }

        return null;
    }
    
    private void DecrementOccurrance()
    {
        // Values of 1 or less are reset to 1, so the count never drops below 1.
        if (OccurrenceCount > 1)
            OccurrenceCount--;
        else
            OccurrenceCount = 1;
    }

    private void IncrementOccurrance()
    {
        // The check runs before the increment, so the count stops at 101; for example 100 becomes
        // 101, and after that the command does nothing.
        if (OccurrenceCount <= 100)
            OccurrenceCount++;
    }

    /// <summary>
    /// Public so that code outside this class can raise notifications for properties of this view
    /// model.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
