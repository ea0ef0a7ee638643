/*
 * Wraps a record view model as one row of a selectable record list and keeps the row's cells,
 * select command and display text in step with the wrapped record. The constructor links the
 * record to the parent it was reached from, attaches row data and installs a select command. It
 * then listens for property changes on the record and its row data and raises them again as this
 * item's Cells, date, completion and name notifications. Load fills the row data asynchronously
 * and uses IsLoading to stop overlapping loads, while Update swaps in a newer record and keeps
 * loaded row data when the key matches. Equality and hashing rest on the record id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.Workspaces;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

/// <summary>
/// Carries one list item together with the Handled flag inherited from HandledEventArgs.
/// </summary>
public class FeedDataEventArgs(RecordListItemViewModel recordListItem) : HandledEventArgs
{
    public RecordListItemViewModel RecordListItem { get; } = recordListItem;
}

public class RecordListItemViewModel
    : ViewModelBase, IEquatable<RecordListItemViewModel>
{
    /// <summary>
    /// Read on selection to choose between toggling multi-selection and opening the record; set to
    /// null on dispose.
    /// </summary>
    private IMultiSelectableSearchResults? _parentViewModel;

    public RecordListItemViewModel(RecordViewModel result, Record? originatingParent,
        IMultiSelectableSearchResults parentViewModel, IReadOnlyList<RecordDataColumnHeader> headers)
        : base(result.Storage.Logger)
    {
        _parentViewModel = parentViewModel;
        _id = result.RecordId;
        Result = result;
        OriginatingParent = originatingParent;
        Headers = headers;
        Result.PropertyChanged += OnResultPropertyChanged;

        // Points the record at the parent it was reached from, writing only when the stored id
        // differs.
        if (originatingParent != null && Result.RelatedParentId != originatingParent.Id)
        {
            Result.RelatedParentId = originatingParent.Id;
        }

        // Existing row data is reused rather than replaced, and a warning is logged.
        if (Result.RowData == null)
        {
            Result.RowData = new RecordRowData(result, headers);
        }
        else
        {
            Logger.LogWarning("Row data already existed for {Name}", result.RecordName);
        }

        Result.RowData.PropertyChanged += OnRowDataPropertyChanged;

        if (Result.Command != null)
        {
            Logger.LogWarning("Overriding command that already existed on {Name}", result.RecordName);
        }

        // This one command instance is also given to each record passed to Update, so taps keep
        // reaching OnItemSelected.
        SelectCommand = new AsyncRelayCommand(OnItemSelected);
        Result.Command = SelectCommand;
    }

    /// <summary>
    /// Once wrapped, the record and its row data are disposed together with this item.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Result.RowData != null)
            {
                Result.RowData.Dispose();
                Result.RowData = null!;
            }

            Result.Dispose();
            _parentViewModel = null;
        }

        base.Dispose(disposing);
    }

    private async Task OnItemSelected()
    {
        if (Result.RelatedParentId == null && OriginatingParent != null)
        {
            Result.RelatedParentId = OriginatingParent.Id;
        }

        // While the parent list already has selected items, a tap toggles selection of a
        // selectable record. Otherwise, including when the parent was cleared by Dispose, it opens
        // the record in a workspace of the default type.
        if (_parentViewModel?.HasSelectedItems == true && Result.CanBeSelected)
        {
            Result.IsSelected = !Result.IsSelected;
        }
        else
        {
            var screenMsg = new WorkspaceHostMessage(Result.Record, default(WorkspaceType));
            await screenMsg.Show();
        }
    }

    /// <summary>
    /// Only Cells changes on the row data are passed on, under this item's own Cells name.
    /// </summary>
    void OnRowDataPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(Cells)))
        {
            OnPropertyChanged(nameof(Cells));
        }
    }

    private void OnResultPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Records whether cells were present while loaded, so that a later RowData swap leaving no
        // cells reloads the row instead of showing it empty. Example: a loaded row with 3 cells
        // gets replaced row data whose Cells is null, so _wasRowLoaded is true and Reload runs.
        if (IsLoaded)
        {
            _wasRowLoaded = RowData?.Cells?.Count > 0;
        }

        if (e.PropertyName.Equals(nameof(RowData)))
        {
            if (Cells == null && _wasRowLoaded)
            {
                // Not awaited; failures go to the logger.
                Reload().SafeFireAndForget(Logger);	
            }
            else
            {
                OnPropertyChanged(nameof(Cells));
            }
        }
        // Completion also changes the text built by DateSubtext.
        if (e.PropertyName.Equals(nameof(RecordViewModel.IsComplete)))
        {
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(DateSubtext));
        }
        if (e.PropertyName.Equals(nameof(RecordViewModel.RecordDate)))
        {
            OnPropertyChanged(nameof(DateSubtext));
        }
        if (e.PropertyName.Equals(nameof(RecordViewModel.DisplayDate)))
        {
            OnPropertyChanged(nameof(DateSubtext));
        }
        if (e.PropertyName.Equals(nameof(RecordViewModel.RecordName)) ||
            e.PropertyName.Equals(nameof(RecordViewModel.FormName)))
        {
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    private async Task Reload()
    {
        Logger.LogDebug("Re-loading row data because it was loaded previously");
        await Load(true);
    }

    /// <summary>
    /// Captured once in the constructor and used by GetHashCode, so the hash stays fixed when
    /// Update replaces Result.
    /// </summary>
    private readonly string _id;
    private bool _wasRowLoaded;
    public CommunityToolkit.Mvvm.Input.AsyncRelayCommand SelectCommand { get; }
    public RecordKey RecordKey => Result.Key;

    /// <summary>
    /// Returns false for null or the same instance and true once the record is swapped. If the new
    /// record lacks loaded row data and the old one has loaded data under the same key, that data
    /// is moved over so the row need not load again.
    /// </summary>
    public bool Update(RecordViewModel result)
    {
        if (result == null)
        {
            return false;
        }

        if (result == Result)
        {
            return false;
        }

        var existingResult = Result;
        
        if (result.RowData?.IsRowLoaded != true)
        {
            if (existingResult.RowData?.IsRowLoaded == true &&
                result.Key == existingResult.Key)
            {
                result.RowData = existingResult.RowData;
            }
            else
            {
                if (existingResult.RowData != null)
                {
                    existingResult.RowData.PropertyChanged -= OnRowDataPropertyChanged;
                }

                result.PropertyChanged += OnRowDataPropertyChanged;
            }
        }

        // Handlers move from the old record to the new one, so only the current record drives
        // notifications.
        existingResult.PropertyChanged -= OnResultPropertyChanged;
        result.Command = SelectCommand;

        Result = result;
        result.PropertyChanged += OnResultPropertyChanged;
        OnPropertyChanged(nameof(Result));

        return true;
    }

    public IReadOnlyList<RecordDataColumnHeader> Headers { get; }
    public RecordViewModel Result { get; private set; }

    public Record? OriginatingParent { get; }

    /// <summary>
    /// The setter ignores the assigned value: it runs the record's commit command and then raises
    /// the completion and date notifications.
    /// </summary>
    public bool IsComplete
    {
        get => Result.IsComplete == true;
        set
        {
            Result.CommitCommand?.Execute(null);
            OnPropertyChanged(nameof(DateSubtext));
            OnPropertyChanged(nameof(IsComplete));
        }
    }

    public RecordRowData? RowData => Result.RowData;

    /// <summary>
    /// Drops cells whose ShowData is false and moves attachment renderers after all others. OrderBy
    /// is a stable sort, so the other cells keep their existing order.
    /// </summary>
    public IEnumerable<RecordDataCellViewModel>? Cells =>
        RowData?.Cells?.Where(c => c.ShowData).OrderBy(x => x.ViewModel, Comparer<ITraitDataRenderer>.Create(GetSortOrder));

    /// <summary>
    /// Compares an attachment renderer with a non-attachment renderer as 1 and the reverse pair as
    /// -1, so attachments sort last. Two renderers of the same kind compare as 0.
    /// </summary>
    private static int GetSortOrder(ITraitDataRenderer a, ITraitDataRenderer b)
    {
        switch (a)
        {
            case ITraitDataRenderer<AttachmentTraitData>:
                if (b is ITraitDataRenderer<AttachmentTraitData>)
                {
                    return 0;
                }

                return 1;
            default:
                if (b is ITraitDataRenderer<AttachmentTraitData>)
                {
                    return -1;
                }

                return 0;
        }
    }

    public DateTime? Due => Result.Due;

    public bool HasDueDate => Due.HasValue;

    /// <summary>
    /// Update time of the first link trait whose values contain the originating parent's id. It is
    /// null when there is no cached data or no parent.
    /// </summary>
    public DateTimeOffset? RelationDate
    {
        get
        {
            if (Result?.CachedRecordData == null || OriginatingParent == null)
            {
                return null;
            }

            var relationDataValue = Result.CachedRecordData.OfType<RecordData<LinkTraitData>>()
                .FirstOrDefault(t => t.TraitData.Values.Any(v => v == OriginatingParent.Id));
            return relationDataValue?.TraitData.UpdatedAt;
        }
    }

    /// <summary>
    /// Falls back from the due date to the row's sort date and then to the relation date in local
    /// time. Example: with no due date and no row sort date, a relation date gives the order.
    /// </summary>
    public DateTime? SortDate => Due ?? RowData?.SortDate ?? RelationDate?.LocalDateTime;

    /// <summary>
    /// Without a due date, the record's display date is shown. With an overdue due date, each ":00"
    /// is removed before the past-due format is applied, so a time written as 5:00 reads as 5.
    /// </summary>
    public string DateSubtext
    {
        get
        {
            if (Due == null)
            {
                return RecordViewModel.ToDisplayDateString(Result.DisplayDate);
            }

            string text = RecordViewModel.ToDisplayDateString(Due);
            if (Result.IsPastDue)
            {
                text = string.Format(Properties.StringResources.RecordList_PastDueFormat, text.Replace(":00", string.Empty));
            }

            return text;
        }
    }

    /// <summary>
    /// A display date equal to the default DateTime counts as no date.
    /// </summary>
    public bool HasDate => Result?.DisplayDate.HasValue == true && Result.DisplayDate.Value != default;

    public bool HasSubText => DateSubtext != null;

    public bool IsTask => Result.IsTask;

    public bool IsLoaded => RowData?.IsRowLoaded ?? false;

    public enum DisplayNameType
    {
        RecordName,
        RecordTypeName
    }

    DisplayNameType? _displayType;
    public DisplayNameType? DisplayType
    {
        get => _displayType;
        set
        {
            if (SetProperty(ref _displayType, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    /// <summary>
    /// An explicit DisplayType selects one of the two names. Otherwise the form name is used,
    /// falling back to the record name when the form name is null.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (DisplayType.HasValue)
            {
                return DisplayType.Value switch
                {
                    DisplayNameType.RecordName => Result.RecordName,
                    DisplayNameType.RecordTypeName => Result.FormName,
                    _ => throw new ArgumentOutOfRangeException()
                };
            }

            return Result.FormName ?? Result.RecordName;
        }
    }

    AsyncRelayCommand? _deleteCommand;
    /// <summary>
    /// Created on first access.
    /// </summary>
    public ICommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete);

    private async Task Delete()
    {
        await RecordDeletionManager.PromptDelete(Result);
    }

    public bool Equals(RecordListItemViewModel? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Items are equal when their current records share a RecordId.
        return Result != null && other.Result != null && Equals(Result.RecordId, other.Result.RecordId);
    }

    bool _isLoading;

    /// <summary>
    /// With fetchCellViewModels set, the load also prepares each cell's view model and raises Cells
    /// on both the row data and this item.
    /// </summary>
    [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "The method doesn't await.")]
    public async Task Load(bool fetchCellViewModels = false)
    {
        var rowData = Result.RowData;
        // Row data built here is attached to the record only in the finally block.
        if (rowData == null)
        {
            Logger.LogDebug("Loading row data for {Name}", Result.RecordName);
            rowData = new RecordRowData(Result, Headers);
        }

        // A call made while a load is running returns at once, and its fetchCellViewModels
        // argument is not used.
        if (IsLoading)
        {
            Logger.LogDebug("Row data is already loading for {Name}", DisplayName);
            return;
        }

        IsLoading = true;
        try
        {
            if (rowData.IsRowLoaded)
            {
                Logger.LogDebug("{Name} was loaded previously", Result.RecordName);
            }
            else
            {
                await rowData.CreateRowAsync(fetchCellViewModels)
                    .ConfigureAwait(false);
            }

            if (fetchCellViewModels)
            {
                var cells = rowData.Cells;
                if (cells == null)
                {
                    Logger.LogWarning("Feed data cells coult not be loaded on {Name}", DisplayName);
                }
                else
                {
                    // Cells are loaded one after another, each awaited before the next.
                    foreach (var cell in cells)
                    {
                        await cell.LoadViewModelAsync()
                            .ConfigureAwait(false);
                    }
                }

                rowData.RaisePropertyChanged(nameof(RecordRowData.Cells));
                OnPropertyChanged(nameof(Cells));
            }
        }
        finally
        {
            // Runs even when CreateRowAsync throws, so the row data is attached and IsLoading is
            // reset. After a cell fetch, _wasRowLoaded is true even if no cells exist.
            Result.RowData = rowData;
            IsLoading = false;
            _wasRowLoaded = fetchCellViewModels || (rowData.Cells?.Count > 0);
            OnPropertyChanged(nameof(IsLoaded));
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Produces "FormName: RecordName".
    /// </summary>
    public override string ToString()
    {
        return Result.FormName + ": " + Result.RecordName;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact runtime type, so an instance of a subclass never equals a base
        // instance.
        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((RecordListItemViewModel)obj);
    }

    public override int GetHashCode()
    {
        return _id.GetHashCode();
    }

    public static bool operator ==(RecordListItemViewModel? left, RecordListItemViewModel? right)
    {
        // The static object.Equals handles nulls and identical references, then calls the Equals
        // override.
        return Equals(left, right);
    }

    public static bool operator !=(RecordListItemViewModel? left, RecordListItemViewModel? right)
    {
        return !Equals(left, right);
    }
}
