/*
 * Keeps the list of source columns mapped to one record-type trait for an import, and keeps each
 * mapping's column choices in step. Mappings form a chain: AddMapping disables the last mapping
 * and offers the new one the last one's choices minus its pick. Choosing NotMapped in a mapping
 * removes it, or clears it when it is the only one. Each SelectedColumn change flows through
 * OnPropertyChanged into Invalidate, which recomputes AvailableColumns, refreshes the commands and
 * each mapping's list, and revalidates ColumnMappings against IsMapped. GetMappings turns the
 * chosen columns into trait and column pairs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel;

public class TraitMappingViewModel : ViewModelBase
{
    /// <summary>
    /// Matches columns through EqualsIgnoreCase; Invalidate passes it to Except so a column picked
    /// in any mapping drops out of the available list.
    /// </summary>
    private static readonly IEqualityComparer<string> ColumnComparer = EqualityComparer.Create<string>(
        (string? a, string? b) => a.EqualsIgnoreCase(b));

    /// <summary>
    /// Sentinel entry placed first in a mapping's choices; picking it unmaps that mapping, and
    /// GetMappings skips it.
    /// </summary>
    public const string NotMapped = "[ not mapped ]";
    private readonly IReadOnlyList<string> _allColumns;
    private AsyncRelayCommand<string>? _addMappingCommand;
    private IReadOnlyCollection<string> _availableColumns;
    private AsyncRelayCommand? _removeMappingCommand;

    public bool AddMappingAllowed => CanAddMapping();

    public AsyncRelayCommand<string> AddMappingCommand =>
        _addMappingCommand ??= new AsyncRelayCommand<string>(column =>
        {
            AddMapping(column);
            return Task.CompletedTask;
        }, _ => CanAddMapping());

    public IReadOnlyCollection<string> AvailableColumns
    {
        get => _availableColumns;
        set => SetProperty(ref _availableColumns, value);
    }

    /// <summary>
    ///     Gets the collection maintaining all added <see cref="ColumnMappingViewModel"/> items.
    /// </summary>
    [IsMapped]
    public ObservableCollection<ColumnMappingViewModel> ColumnMappings { get; }

    /// <summary>
    ///     Gets the <see cref="RecordTypeTrait"/> being managed by this view model.
    /// </summary>
    public RecordTypeTrait? RecordTypeTrait { get; }

    /// <summary>
    /// True only when the first mapping reports a selected column; later mappings are not looked
    /// at, and the IsMapped check relies on this.
    /// </summary>
    public bool HasMappings => ColumnMappings.FirstOrDefault()?.HasSelectedColumn == true;

    private bool _includeInImport;

    public bool IncludeInImport
    {
        get => _includeInImport;
        set
        {
            // SetProperty returns true only on a real change, so the warning fires when a required
            // trait is switched off. Its OK action switches it back on, which re-enters this
            // setter but shows nothing because the value is now true.
            if (SetProperty(ref _includeInImport, value) &&
                Required &&
                !IncludeInImport)
            {
                UserNotification.ShowWarning(
                        string.Format(StringResources.TraitMapping_FieldRequiredFormat, TraitName),
                        StringResources.TraitMapping_FieldIsRequired,
                        NotificationAction.ForAction(() =>
                        {
                            IncludeInImport = true;
                        }, StringResources.OK))
                    .SafeFireAndForget();
            }
        }
    }

    public AsyncRelayCommand RemoveMappingCommand =>
        _removeMappingCommand ??= new AsyncRelayCommand(RemoveMapping, CanRemoveMapping);

    /// <summary>
    ///     Gets whether or not this trait is required to be mapped.
    /// </summary>
    public bool Required { get; }

    public string TraitName { get; }

    /// <summary>
    /// Returns null when adding is not allowed or no column remains to offer. A column passed in is
    /// first replaced by its spelling in AvailableColumns, or by null if it is not there, in which
    /// case nothing is preselected on the new mapping.
    /// </summary>
    public ColumnMappingViewModel? AddMapping(string? column)
    {
        if (!CanAddMapping())
        {
            return null;
        }

        if (!string.IsNullOrEmpty(column))
        {
            column = AvailableColumns.FirstOrDefault(c => c.EqualsIgnoreCase(column));
        }

        var previous = ColumnMappings.LastOrDefault();
        List<string> availableColumns;
        if (previous is not null)
        {
            previous.IsEnabled = false;
            // The new mapping's choices are the previous mapping's choices minus what it picked;
            // if the previous one offers ["[ not mapped ]", "Name", "Email"] with "Name" picked,
            // the new one gets ["[ not mapped ]", "Email"].
            availableColumns = previous.AvailableColumns.ToList();
            // Remove the same item from the source list.
            var columnMatch = availableColumns.FirstOrDefault(c => c.EqualsIgnoreCase(previous.SelectedColumn));
            availableColumns.Remove(columnMatch);
        }
        else
        {
            availableColumns = AvailableColumns.ToList();
        }

        if (availableColumns.Count > 0)
        {
            // If only the sentinel is left, e.g. ["[ not mapped ]"] after removing "Name",
            // CreateColumnMappingViewModel returns null and nothing is added.
            var mapping = CreateColumnMappingViewModel(availableColumns, null);
            if (mapping is not null)
            {
                ColumnMappings.Add(mapping);
                IncludeInImport = true;
                if (column is not null)
                {
                    // Setting the column only after the Add means any change notification it
                    // raises finds the mapping already in ColumnMappings.
                    mapping.SelectedColumn = column;
                }

                // Runs even when no column was given, so AvailableColumns, the commands and
                // validation reflect the new mapping.
                Invalidate();
                return mapping;
            }
        }

        return null;
    }

    /// <summary>
    /// Gates both the Add command and AddMappingAllowed. With mappings present, the last one needs
    /// a selected column and more than one choice. A null AvailableColumns makes the lifted
    /// comparison false, so it does not block adding.
    /// </summary>
    public bool CanAddMapping()
    {
        if (ColumnMappings.Count == 0)
        {
            // We're not mapped, so we can add a mapping no matter what.
            return true;
        }

        // Disable the Add Mapping button if the last mapping does not have a column selected or
        // does NOT have at least one additional available column to select.
        if (!string.IsNullOrEmpty(ColumnMappings.LastOrDefault()?.SelectedColumn) &&
            !(ColumnMappings.LastOrDefault()?.AvailableColumns?.Count <= 1))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Creates mappings for each <see cref="ColumnMappingViewModel"/> with a selected column.
    /// </summary>
    /// <returns>
    ///     A list of a Tuple documenting each <see cref="RecordTypeTrait"/> and source column.
    /// </returns>
    public IEnumerable<(RecordTypeTrait, string)> GetMappings()
    {
        var result = new List<(RecordTypeTrait, string)>();
        foreach (var columnMapping in ColumnMappings)
        {
            // Empty selections and the sentinel are skipped, so a sole cleared mapping yields an
            // empty list; every kept pair uses the same RecordTypeTrait.
            if (!string.IsNullOrEmpty(columnMapping.SelectedColumn) && columnMapping.SelectedColumn != NotMapped)
            {
                result.Add(new(RecordTypeTrait!, columnMapping.SelectedColumn!));
            }
        }

        return result;
    }

    /// <summary>
    /// The last remaining mapping is never removed through the command; it can only be cleared
    /// through RemoveColumnMapping.
    /// </summary>
    private bool CanRemoveMapping()
    {
        if (ColumnMappings.Count > 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prepends the sentinel when missing; a list that already holds it and nothing else gives
    /// null, which AddMapping treats as nothing to add. IncludeInImport is switched off here only
    /// when a trait is passed, the trait is optional and the new view model starts with no
    /// selection. The subscription routes every mapping's selection changes into OnPropertyChanged.
    /// </summary>
    private ColumnMappingViewModel? CreateColumnMappingViewModel(IEnumerable<string> availableColumns, RecordTypeTrait? recordTypeTrait)
    {
        // Create a list so it can have NotMapped added.
        var columns = availableColumns.ToList();
        if (!columns.Contains(NotMapped))
        {
            columns.Insert(0, NotMapped);
        }
        else if (columns.Count <= 1)
        {
            return null;
        }

        var viewModel = new ColumnMappingViewModel(this, columns);
        if (recordTypeTrait != null && viewModel.SelectedColumn is null && !Required)
        {
            IncludeInImport = false;
        }

        viewModel.PropertyChanged += OnPropertyChanged;
        return viewModel;
    }

    /// <summary>
    ///     Updates the viewmodel when a new column mapping has been added.
    /// </summary>
    private void Invalidate()
    {
        // Columns still free: all columns minus those picked in any mapping, with blanks dropped.
        // Except also yields each column once, so ["Name", "Email", "Phone", "Email"] with "Name"
        // picked gives ["Email", "Phone"].
        var avail = _allColumns.Except(
                ColumnMappings.Select(m => m.SelectedColumn),
                ColumnComparer)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToList();
        AvailableColumns = avail;

        // NOTE: this is used to update first combobox, which maybe should be newly selected
        var contextualAvailableColumns = new[] { NotMapped }.Concat(avail);

        OnPropertyChanged(nameof(HasMappings));
        OnPropertyChanged(nameof(AddMappingAllowed));
        _addMappingCommand.InvalidateCanExecute();
        _removeMappingCommand.InvalidateCanExecute();

        // For a required trait the first mapping gets the list without the sentinel, so NotMapped
        // is not offered there; the other mappings get the sentinel list.
        if (Required)
        {
            // NOTE: this is used to update first combobox, which maybe can be unselected
            var firstAvail = avail;

            var firstColumn = ColumnMappings.FirstOrDefault();
            if (firstColumn is not null)
            {
                firstColumn.UpdateAvailableColumns(firstAvail);
            }

            ColumnMappings.Skip(1).ForEach(c => c.UpdateAvailableColumns(contextualAvailableColumns));
        }
        else
        {
            ColumnMappings.ForEach(c => c.UpdateAvailableColumns(contextualAvailableColumns));
        }

        // Runs the IsMapped check on ColumnMappings, which fails while a required trait's first
        // mapping has no selected column.
        base.ValidateProperty(ColumnMappings, nameof(ColumnMappings));
    }

    /// <summary>
    /// Reacts only to SelectedColumn changes from mapping view models. Picking the sentinel removes
    /// or clears that mapping; picking a real column while it is the only mapping turns the trait
    /// on for import. Invalidate then runs in every case that gets past the two early returns.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ColumnMappingViewModel vm)
        {
            return;
        }

        if (e.PropertyName != nameof(vm.SelectedColumn))
        {
            return;
        }

        if (vm.SelectedColumn == NotMapped)
        {
            RemoveColumnMapping(vm);
        }
        else if (ColumnMappings.Count == 1 && !string.IsNullOrEmpty(vm.SelectedColumn))
        {
            IncludeInImport = true;
        }

        Invalidate();
    }

    /// <summary>
    /// With several mappings the given one is removed and the new last mapping is re-enabled,
    /// undoing the disable from AddMapping. A sole mapping is kept and cleared instead; turning
    /// IncludeInImport off there brings up the warning for a required trait.
    /// </summary>
    private void RemoveColumnMapping(ColumnMappingViewModel vm)
    {
        if (ColumnMappings.Count > 1)
        {
            ColumnMappings.Remove(vm);
            var previous = ColumnMappings.Last();
            previous.IsEnabled = true;
        }
        else
        {
            IncludeInImport = false;
            vm.SelectedColumn = null;
        }
    }

    /// <summary>
    /// Backs RemoveMappingCommand and removes the last mapping; the CanRemoveMapping check leaves a
    /// sole mapping alone.
    /// </summary>
    private Task RemoveMapping()
    {
        if (CanRemoveMapping())
        {
            RemoveColumnMapping(ColumnMappings.Last());
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Attached to ColumnMappings; passes when the object being validated is not this view model,
    /// and fails with the required message when Required is set and HasMappings is false.
    /// </summary>
    private sealed class IsMappedAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (validationContext.ObjectInstance is not TraitMappingViewModel vm)
            {
                return ValidationResult.Success;
            }

            if (vm.Required && !vm.HasMappings)
            {
                return validationContext.CreateValidationResult(
                    StringResources.Import_ColumnMappingRequired);
            }

            return ValidationResult.Success;
        }
    }
}
