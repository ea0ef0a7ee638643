using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Galsanex.ViewModel;
using Galsanex.Properties;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.Workspaces;

using System.Runtime.CompilerServices;
using Humanizer;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.Model
{
    /// <summary>
    ///     ViewModel for a <see cref="Record"/> Model, including field data.
    /// </summary>
    public partial class RecordViewModel : ViewModelBase, IEquatable<RecordViewModel>
    {
        /// <summary>
        /// Gets the default record equality comparer.
        /// </summary>
        public static IEqualityComparer<RecordViewModel> RecordComparer { get; } = new RecordEqualityComparer();

        private bool _canBeSelected;

        private volatile AsyncRelayCommand? _commitCommand;

        private IReadOnlyCollection<RecordTypeTrait>? _recordTypeTraits;

        private IReadOnlyList<RecordData>? _cachedRecordData;

        private EventHandler? _updatedHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordViewModel" /> class.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="storage">The storage.</param>
        public RecordViewModel(Record record, IProjectStorage storage)
        {
            Record = record;
            // Key is taken once from the values at construction and does not follow later record
            // updates. UpdateKey recomputes it.
            Key = new RecordKey(record.LocalUpdated, record.Id);
            Storage = storage;
        }

        /// <summary>
        /// Occurs when [is selected changed].
        /// </summary>
        public event EventHandler? IsSelectedChanged;
        private bool _isSelected;

        /// <summary>
        /// Occurs when the record or its record type has been updated.
        /// </summary>
        public event EventHandler? Updated
        {
            add
            {
                // The record and record type are subscribed only while someone listens to Updated.
                // The first handler subscribes and removing the last one unsubscribes, so an
                // unwatched instance holds no handlers on the record.
                if (_updatedHandler == null)
                {
                    SubscribeToUpdates();
                }

                _updatedHandler += value;
            }
            remove
            {
                _updatedHandler -= value;

                if (_updatedHandler == null)
                {
                    UnsubscribeFromUpdates();
                }
            }
        }

        /// <summary>
        /// Subscribes to updates of the record and its record type.
        /// </summary>
        public void SubscribeToUpdates()
        {
            // Unsubscribing first means repeated calls leave a single subscription instead of
            // stacking handlers.
            UnsubscribeFromUpdates();
            Record.Updated += OnRecordUpdated;
            Record.RecordType.Updated += OnRecordTypeUpdated;
        }

        /// <summary>
        /// Unsubscribes from updates of the record and its record type.
        /// </summary>
        public void UnsubscribeFromUpdates()
        {
            Record.Updated -= OnRecordUpdated;
            Record.RecordType.Updated -= OnRecordTypeUpdated;
        }

        private void OnRecordTypeUpdated(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(RecordType));
            OnPropertyChanged(nameof(FormColor));
            OnPropertyChanged(nameof(FormAppIcon));
            OnPropertyChanged(nameof(FormName));
            OnPropertyChanged(nameof(FormParentId));
            OnPropertyChanged(nameof(StyleData));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Icon));
            RaiseUpdated();
        }

        private void OnRecordUpdated(object? sender, EventArgs e)
        {
            // After the record is disposed, its updates are ignored and nothing is refreshed or
            // raised.
            if (Record.IsDisposed)
            {
                return;
            }

            // The saved copy that raised the update (it shares this record's handlers) is the
            // record now; the record held here is no longer the stored one.
            Record = sender is Record { IsDisposed: false } saved ? saved : Record;

            // The row is reset before RowData change is raised, so bindings reading it see the
            // reset state.
            RowData?.ResetRow();
            // Going through the setter also raises Due and IsPastDue when the cache was filled.
            CachedRecordData = null;
            OnPropertyChanged(nameof(Record));
            OnPropertyChanged(nameof(RecordType));
            OnPropertyChanged(nameof(RowData));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(DisplayUpdated));
            OnPropertyChanged(nameof(RecordName));
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(IsPastDue));
            RaiseUpdated();
        }

        /// <summary>
        /// Raises the <see cref="Updated"/> event.
        /// </summary>
        protected virtual void RaiseUpdated()
        {
            _updatedHandler?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // This removes the record subscriptions even if Updated handlers remain.
            UnsubscribeFromUpdates();
        }

        /// <summary>
        /// Gets the application settings.
        /// </summary>
        public IAppSettings AppSettings => Storage.App.Ioc.Get<IAppSettings>();

        /// <summary>
        /// Gets a value indicating whether user can update this record.
        /// </summary>
        public bool CanBeSelected
        {
            get => _canBeSelected;
            set => SetProperty(ref _canBeSelected, value);
        }

        /// <summary>
        /// Gets the color.
        /// </summary>
        /// <value>
        /// The color.
        /// </value>
        public string? Color => Record.Color;

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        public ICommand? Command { get; set; }

        /// <summary>
        /// Gets the CommitCommand.
        /// </summary>
        /// <value>
        /// Commit command.
        /// </value>
        public ICommand CommitCommand => _commitCommand ?? (_commitCommand = new AsyncRelayCommand(CommitChanges));

        /// <summary>
        /// Gets a string representation of the create date for display to user.
        /// </summary>
        public string? DisplayCreated => LocalCreated == default ? null : LocalCreated.ToLocalTime().ToString("d");

        /// <summary>
        /// Gets a date/time that is depended on the sort option.
        /// </summary>
        public DateTime? DisplayDate => SortOption switch
        {
            Galsanex.Storage.SortOption.Created => LocalCreated.LocalDateTime,
            Galsanex.Storage.SortOption.Updated => LocalUpdated.LocalDateTime,
            Galsanex.Storage.SortOption.Name => RecordDate,
            _ => RecordDate
        };

        /// <summary>
        /// Gets a string representation of the update date for display to user.
        /// </summary>
        public string? DisplayUpdated => LocalUpdated.ToLocalTime().ToString("d");

        /// <summary>
        /// Gets the due date if the record is a task.
        /// </summary>
        public DateTime? Due
        {
            get
            {
                if (!IsTask)
                {
                    // Non-tasks have no due date; this returns null.
                    return default;
                }

                // Date-only dues become midnight of the UTC day, and other dues use local time.
                // Keep this in step with RecordDate, which applies the same rule.
                return IsDateOnly(Record.Date) ? Record.Date.UtcDateTime.Date : Record.Date.LocalDateTime;
            }
        }

        /// <summary>
        /// Gets the icon of the form (the record type).
        /// </summary>
        public AppIcon FormAppIcon => (AppIcon)FormIcon;

        /// <summary>
        /// Gets the color of the FormColor.  Which is also the color of the RecordType.
        /// </summary>
        public string FormColor => RecordType?.Color ?? "#000000";

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name => Record.Name;

        /// <summary>
        /// Gets a string representation of the Updated date adjusted for display based on the current application settings and culture.
        /// </summary>
        public string RecordDisplayDate => GetDisplayDate();

        /// <summary>
        /// Gets the record identifier.
        /// </summary>
        public string? RecordId => Record?.Id;

        /// <summary>
        /// Gets the name of the record.
        /// </summary>
        public string? RecordName => Record?.Name;

        /// <summary>
        /// Gets the icon of the form as a number.
        /// </summary>
        public int FormIcon => (int)RecordType.GetIcon();

        /// <summary>
        /// Gets the record type identifier.
        /// </summary>
        public string? RecordTypeId => RecordType?.Id ?? Record?.RecordTypeId;

        /// <summary>
        /// Gets the name of the FormName.  Which is also which is also the same as the RecordType.
        /// </summary>
        public string? FormName => RecordType?.Name;

        /// <summary>
        /// Gets the group parent identifier of the form.
        /// </summary>
        public string? FormParentId => RecordType?.GroupParentId;

        /// <summary>
        /// Gets a value indicating whether this <see cref="RecordViewModel" /> has trait data cached.
        /// </summary>
        public bool HasCachedTraitData => Record.CachedTraitData != null;

        /// <summary>
        /// Gets a value indicating whether this instance has trait data.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has trait data; otherwise, <c>false</c>.
        /// </value>
        public bool HasTraitData => CachedRecordData is not null;

        /// <summary>
        /// Gets the icon.
        /// </summary>
        public AppIcon Icon => Record.GetIcon();

        /// <summary>
        /// Gets a value indicating whether this <see cref="RecordViewModel" /> has been archived/completed (if a task record).
        /// </summary>
        public bool? IsComplete => IsTask ? Record.Archived ?? false : null;

        /// <summary>
        /// Gets a value indicating whether this task is past due.
        /// </summary>
        public bool IsPastDue
        {
            get
            {
                if (Due is not null)
                {
                    // For a date-only due, Due is midnight at the start of the day, so a day is
                    // added. Such a task therefore counts as past due only once its due day ends.
                    var dueTime = (IsDateOnly(Record.Date) ? Due.Value.AddDays(1) : Due.Value) - DateTime.Now;
                    // Comparing with false rather than using ! means a null IsComplete (a
                    // non-task) is never past due.
                    if (IsComplete == false && dueTime.TotalDays < 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is selected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    IsSelectedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is task.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is task; otherwise, <c>false</c>.
        /// </value>
        public bool IsTask => RecordType.MetaData?.IsTask ?? false;

        /// <summary>
        /// Gets a value indicating whether this instance's Updated DateTime is different from its Created DateTime.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this the Updated DateTime is different from the Created DateTime; otherwise, <c>false</c>.
        /// </value>
        public bool IsUpdatedDifferentFromCreated =>
            LocalCreated.LocalDateTime.Date != LocalUpdated.LocalDateTime.Date;

        /// <summary>
        /// Gets the key that identifies this instance.
        /// </summary>
        public RecordKey Key { get; private set; }

        /// <summary>
        /// Gets the creation <see cref="DateTimeOffset" /> of the entity in this device's local time.
        /// </summary>
        public DateTimeOffset LocalCreated => Record.LocalCreated;

        /// <summary>
        /// Gets the last update <see cref="DateTimeOffset" /> of the entity in this device's local time.
        /// </summary>
        public DateTimeOffset LocalUpdated => Record.LocalUpdated;

        /// <summary>
        /// Gets the Record with all the underlying data.
        /// </summary>
        public Record Record { get; private set; }

        /// <summary>
        /// Gets or sets the cached record data.
        /// </summary>
        public IReadOnlyList<RecordData>? CachedRecordData
        {
            get => _cachedRecordData;
            protected set
            {
                // Due and IsPastDue are raised with the cache change so views showing them refresh
                // once field data loads or is cleared.
                if (SetProperty(ref _cachedRecordData, value))
                {
                    OnPropertyChanged(nameof(Due));
                    OnPropertyChanged(nameof(IsPastDue));
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="RecordType"/> for this record.
        /// </summary>
        public RecordType RecordType => Record.RecordType;

        /// <summary>
        /// Gets the record date with any applicable adjustments (such as dates entered which are time-less get set to the current time-zone).
        /// </summary>
        public DateTime RecordDate
        {
            get
            {
                if (IsDateOnly(Record.Date))
                {
                    return Record.Date.ToUniversalTime().Date;
                }

                return Record.Date.LocalDateTime;
            }
        }

        /// <summary>
        /// Gets or sets the parent id of the record as it relates to the view that shows it (a common parent).
        /// </summary>
        public string? RelatedParentId { get; set; }

        /// <summary>
        /// Gets or sets the row data if this record is showing as a row in a list.
        /// </summary>
        /// <value>
        /// The row data.
        /// </value>
        public RecordRowData? RowData
        {
            get => _rowData;
            set
            {
                // Clearing to null bypasses SetProperty, so no change notification is raised for
                // RowData, RecordDate or ShowColumns.
                if (value == null)
                {
                    _rowData = null;
                    return;
                }

                if(SetProperty(ref _rowData, value))
                {
                    OnPropertyChanged(nameof(RecordDate));
                    OnPropertyChanged(nameof(ShowColumns));
                }
            }
        }

        /// <summary>
        /// Gets or sets a search string that may apply to this record if a search is active.
        /// </summary>
        public string? SearchString
        {
            get => _searchString;
            set => SetProperty(ref _searchString, value);
        }

        /// <summary>
        /// Gets show columns.
        /// </summary>
        public bool ShowColumns => RowData?.Headers != null && RowData.Headers.Count > 0;

        /// <summary>
        /// Gets or sets show highlighted.
        /// </summary>
        public bool ShowHighlighted
        {
            get => _showHighlighted;
            set => SetProperty(ref _showHighlighted, value);
        }

        /// <summary>
        /// Gets show updated info.
        /// </summary>
        public bool ShowUpdatedInfo => SortOption is not null && SortOption != Galsanex.Storage.SortOption.Default;

        /// <summary>
        /// Without a sort option, or with Unknown, no update info is shown.
        /// </summary>
        private RecordRowData? _rowData;

        private string? _searchString;

        private bool _showHighlighted;

        private (SortOption? SortOption, int? SortOrder) _sortInfo;

        /// <summary>
        /// Gets or sets sort info.
        /// </summary>
        public (SortOption? SortOption, int? SortOrder) SortInfo
        {
            get => _sortInfo;
            protected internal set => SetProperty(ref _sortInfo, value);
        }

        /// <summary>
        /// Gets the sort option.
        /// </summary>
        public SortOption? SortOption => SortInfo.SortOption ?? SearchQuery?.SortOption;

        /// <summary>
        /// Gets the storage.
        /// </summary>
        public IProjectStorage Storage { get; }

        /// <summary>
        /// Gets the active Style for the record.  RecordType's style by default, but will defer to Record's style if it exists.
        /// </summary>
        public StyleMetaData? StyleData => Record?.Style ?? RecordType.Style;

        /// <summary>
        /// Gets the time ago.
        /// </summary>
        public string? TimeAgo => DisplayDate?.Humanize();

        /// <summary>
        /// Gets or sets the search query that applies to this record.
        /// </summary>
        public RecordQuery? SearchQuery { get; internal set; }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this object.</param>
        /// <returns>
        /// True if the current object is equal to the <paramref name="obj">other</paramref> parameter; otherwise, false.
        /// </returns>
        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The runtime types must match exactly, so a derived instance is never equal to a base
            // one.
            if ((obj.GetType() != GetType()))
            {
                return false;
            }

            return Equals((RecordViewModel)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash comes from Key, which is built from LocalUpdated and Id. Calling UpdateKey
            // changes the hash, so do it only while the instance is not held in a hash-based set
            // or dictionary.
            return Key.GetHashCode();
        }

        /// <summary>
        /// Determine is this instance is equal to another of the same type.
        /// </summary>
        /// <param name="other">Other RecordViewModel.</param>
        /// <returns></returns>
        public bool Equals(RecordViewModel? other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Equality here compares Record and RowData. RecordComparer instead compares Record
            // and the cached data count, so the two can disagree.
            var result = Equals(Record, other.Record)
                && Equals(RowData, other.RowData);

            if (result)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the view model from model.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="storage">Project storage.</param>
        /// <returns>View model.</returns>
        public static RecordViewModel Create(Record record, IProjectStorage storage) => new RecordViewModel(record, storage);

        /// <summary>
        /// To the display date string.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns>String.</returns>
        public static string? ToDisplayDateString(DateTime? dateTime) => ToDisplayDateString(dateTime, DateTime.Now);

        /// <summary>
        /// To the display date string.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="now">The now.</param>
        /// <returns>String.</returns>
        public static string? ToDisplayDateString(DateTime? dateTime, DateTime now)
        {
            // Null, the default value and year 1 or earlier all mean "no date" and give null.
            if (dateTime is null || dateTime == default || dateTime.Value.Year <= 1)
            {
                return null;
            }

            // A value at exactly midnight is treated as timeless, even if a time of 00:00 was
            // entered.
            var isTimeless = dateTime == dateTime.Value.Date;

            // With now at noon, a value on the previous day at 00:00 gives the "yesterday" text.
            // At 15:30 it gives the "yesterday at" format with the short time.
            if (dateTime.Value.Date == now.Date.AddDays(-1))
            {
                return isTimeless ? StringResources.Date_Yesterday : string.Format(StringResources.Date_YesterdayAtFormat, dateTime.Value.ToString("t"));
            }

            if (dateTime.Value.Date == now.Date)
            {
                return isTimeless ? StringResources.Date_Today : dateTime.Value.ToString("t");
            }

            if (dateTime.Value.Date == now.Date.AddDays(1))
            {
                return isTimeless ? StringResources.Date_Tomorrow : string.Format(StringResources.Date_TomorrowAtFormat, dateTime.Value.ToString("t"));
            }

            // Within the current year the month-day pattern is used; other years get the short
            // date.
            return dateTime.Value.Year == now.Date.Year ? dateTime.Value.ToString("M") : dateTime.Value.ToString("d");
        }

        /// <summary>
        /// Gets the trait data in the form of a tuple.
        /// </summary>
        /// <returns>Tuple of trait, trait type, trait data, hide label flag, and display text.</returns>
        public IList<(Trait Trait, RecordTypeTrait TraitType, TraitDataBase Data, bool HideLabel, string? DisplayText)>? GetCachedTraitData()
        {
            var traitData = Record.CachedTraitData;

            if (traitData == null)
            {
                return null;
            }

            return traitData
                .Select(t => (t.Key.Trait, t.Key, t.Value, false, t.Value.DisplayText))
                .ToList();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return RecordName ?? base.ToString();
        }

        /// <summary>
        /// Gets record's cached trait data collection.
        /// </summary>
        /// <returns></returns>
        public async Task<IReadOnlyList<RecordData>?> GetTraitData()
        {
            if (CachedRecordData != null)
            {
                return CachedRecordData;
            }

            CachedRecordData = await Record.FetchRecordData()
                .ConfigureAwait(false);

            // This is raised explicitly because the setter stays silent when the fetch returns
            // null over a null cache. With ConfigureAwait(false), these notifications may fire off
            // the caller's context.
            OnPropertyChanged(nameof(CachedRecordData));

            OnPropertyChanged(nameof(RecordDisplayDate));

            return CachedRecordData;
        }

        /// <summary>
        /// Gets record's type's traits.
        /// </summary>
        /// <returns></returns>
        public async Task<IReadOnlyCollection<RecordTypeTrait>?> GetRecordTypeTraits()
        {
            if (_recordTypeTraits is { } result)
            {
                return result;
            }

            // A null result is not cached, so the next call fetches again.
            return _recordTypeTraits = await RecordType.FetchRecordTypeTraits()
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Invalidate the cached record data.
        /// </summary>

        public void InvalidateTraitData()
        {
            CachedRecordData = null;
        }

        /// <summary>
        /// Notifies the refresh.
        /// </summary>
        public async Task Refresh()
        {
            // Clearing the cache also raises Due and IsPastDue through the setter.
            if (CachedRecordData != null)
            {
                InvalidateTraitData();
            }

            if (RowData != null && RowData.IsRowLoaded)
            {
                // This must be read before ResetRow, which would discard which cells had loaded
                // data. Only then are the cells' view models reloaded after the row is rebuilt.
                var loadCellData = RowData.Cells.Any(c => c.ShowData && (c.ViewModel?.IsLoaded ?? false));

                RowData.ResetRow();
                await RowData.CreateRowAsync(false).ConfigureAwait(false);

                if (loadCellData)
                {
                    // Cells load one after another, not in parallel.
                    foreach (var cell in RowData.Cells)
                    {
                        await cell.LoadViewModelAsync()
                            .ConfigureAwait(false);
                    }
                }

                OnPropertyChanged(nameof(RowData));
            }

            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(StyleData));
        }

        /// <summary>
        /// Occurs when [deleted].
        /// </summary>
        public event EventHandler? Deleted;

        /// <summary>
        /// Occurs when [delete aborted].
        /// </summary>
        public event EventHandler? DeleteAborted;

        /// <summary>
        /// Notifies the deleted.
        /// </summary>
        public void NotifyDeleted()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Notifies the delete abort.
        /// </summary>
        public void NotifyDeleteAbort()
        {
            DeleteAborted?.Invoke(this, EventArgs.Empty);
        }

        internal void UpdateKey()
        {
            Key = new(Record?.LocalUpdated, RecordId);
        }

        private async Task CommitChanges()
        {
            // Lifted negation: for a non-task, IsComplete is null, so null is passed on instead of
            // true or false.
            var notCompleted = !IsComplete;

            await TryUpdateTaskComplete(notCompleted)
                .ConfigureAwait(false);
        }

        private Task ViewRecord()
        {
            // Raising IsComplete and IsPastDue again makes bindings re-read the stored completion
            // state rather than any pending toggle.
            CancelComplete();

            var workspace = new WorkspaceHostMessage(Record, default(WorkspaceType))
            {
                DefaultWorkspace = WorkspaceType.RecordViewer
            };

            return workspace.Show();
        }

        private void CancelComplete()
        {
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(IsPastDue));
        }

        /// <summary>
        /// Saves the completion of a task record. A record that is not a task, or no value
        /// (null), saves nothing and gives false.
        /// </summary>
        public async Task<bool> TryUpdateTaskComplete(bool? complete)
        {
            if (!IsTask || complete is null)
            {
                return false;
            }

            await SaveTaskCompletion(complete.Value)
                .ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Saves the task completion.
        /// </summary>
        /// <param name="complete">if set to <c>true</c> [complete].</param>
        /// <returns>Task.</returns>
        private async Task SaveTaskCompletion(bool complete)
        {
            // The with-expression builds a copy. The Record on this instance keeps its old
            // Archived value, and IsComplete still reads from that instance.
            var record = Record with
            {
                Archived = complete
            };

            await Storage.Update(record)
                .ConfigureAwait(false);

            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(IsPastDue));
        }

        private static bool IsDateOnly(DateTimeOffset dateTime)
        {
            // A date-only value is recognised by a millisecond of exactly 444 together with UTC
            // hour 0. Minutes and seconds are not checked. Such values are read by their UTC
            // calendar day, so the entered day does not move with the device's time zone. For
            // example, 00:00:00.444 UTC viewed at UTC-7 would be the previous evening in local
            // time, but the UTC date still gives the entered day.
            return dateTime.Millisecond == 444 && dateTime.UtcDateTime.Hour == 0;
        }

        private string GetDisplayDate()
        {
            return Record.DisplayDate;
        }

        private sealed class RecordEqualityComparer : IEqualityComparer<RecordViewModel>
        {
            public bool Equals(RecordViewModel? x, RecordViewModel? y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                if (Equals(x.Record, y.Record))
                {
                    // Two instances with no cached data both give null counts and compare equal.
                    // One cached and one uncached instance are unequal even for the same record.
                    var xl = x._cachedRecordData?.Count;
                    var yl = y._cachedRecordData?.Count;

                    return xl == yl;
                }

                return false;
            }

            public int GetHashCode(RecordViewModel obj)
            {
                // This hashes by Record only, which matches the Record check in Equals above.
                return obj.Record?.GetHashCode() ?? 0;
            }
        }
    }
}
