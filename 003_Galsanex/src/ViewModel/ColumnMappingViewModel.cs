/*
 * Represents one column choice inside a trait mapping. SelectedColumn is picked from
 * AvailableColumns, and the owning TraitMappingViewModel's Required flag decides whether an empty
 * choice is a validation error. The text "[ not mapped ]" counts the same as no selection.
 * UpdateAvailableColumns replaces the list of choices while keeping the current selection at its
 * front.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

public class ColumnMappingViewModel : ViewModelBase {
    private readonly TraitMappingViewModel _parent;
    private bool _isEnabled = true;
    private IReadOnlyList<string> _availableColumns;
    private string _selectedColumn;

    [IsMapped]
    public string SelectedColumn {
        get => _selectedColumn;
        set => SetProperty(ref _selectedColumn, value);
    }

    public IReadOnlyList<string> AvailableColumns {
        get => _availableColumns;
        private set => SetProperty(ref _availableColumns, value);
    }

    public bool IsEnabled {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>
    /// Null, whitespace or the exact text "[ not mapped ]" all count as unmapped. The comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    public bool HasSelectedColumn => !string.IsNullOrWhiteSpace(SelectedColumn) && !string.Equals(SelectedColumn, "[ not mapped ]");

    public ColumnMappingViewModel(TraitMappingViewModel parent, IEnumerable<string> availableColumns) {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        // The columns are copied into a new list, so later changes to the source sequence do not
        // show through. A null sequence throws.
        AvailableColumns = availableColumns.ToList();
    }

    sealed class IsMappedAttribute : ValidationAttribute {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext) {
            if (validationContext.ObjectInstance is not ColumnMappingViewModel viewModel) {
                return ValidationResult.Success;
            }

            // Fails only when the parent requires a mapping and nothing real is selected; an
            // optional mapping always passes.
            if (viewModel._parent.Required && !viewModel.HasSelectedColumn) {
                return validationContext.CreateValidationResult(Properties.StringResources.Import_ColumnMappingRequired);
            }
            return ValidationResult.Success;
        }
    }

    internal void UpdateAvailableColumns(IEnumerable<string> availableColumns) {
        // If a column is selected, add it to the top of the list even if it no longer exists in the available columns.  This allows us to
        // reset the list of columns without unintentionally clearing user selections.
        if (HasSelectedColumn) {
            availableColumns = new[] { SelectedColumn }.Concat(availableColumns);
        }

        // A new list is always assigned, so bindings are notified even when the contents are
        // unchanged.
        AvailableColumns = availableColumns.ToList();
    }
}
