using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations; using System.ComponentModel; using DataType = Galsanex.Storage.Model.DataType;
using System.Linq;
using System.Reactive.Linq;
using DorneBex.DataSync.IO.Import; using Galsanex.Data.Import;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Galsanex.ViewModel;
public partial class ImportableFieldTraitMapViewModel : ViewModelBase
{
    private const string NotMapped = "[ Not Mapped ]";

    [ObservableProperty]
    [DorneBex.Core.ReactivePropertyAttribute]
    [NotifyDataErrorInfo]
    [IsValid]
    private ImportableFieldViewModel? _selectedField;

    [ObservableProperty]
    [DorneBex.Core.ReactivePropertyAttribute]
    [NotifyDataErrorInfo]
    [IsValid]
    private IList<ImportableFieldViewModel>? _selectedFields;

    [ObservableProperty]
    public partial string? HelpText { get; private set; }

    /// <summary>
    /// Shared by SelectedField and SelectedFields, so each check first decides which member matters
    /// for the current mode; the other one always passes.
    /// </summary>
    private sealed class IsValidAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            if (validationContext.ObjectInstance is not ImportableFieldTraitMapViewModel vm)
            {
                return ValidationResult.Success;
            }

            // Optional attributes never report errors, whatever is selected.
            if (!vm.Required)
            {
                return ValidationResult.Success;
            }

            if (vm.AllowMultipleSources)
            {
                if (validationContext.MemberName == nameof(SelectedField))
                {
                    return ValidationResult.Success;
                }

                int? potentialSelectedFieldCount = vm.SelectedFields?.Count;
                // A null list gives a null count, which also fails "is not > 0", so null and empty
                // both count as unmapped. Any chosen item named as the not-mapped placeholder also
                // fails.
                if (potentialSelectedFieldCount is not > 0
                    || vm.SelectedFields!.Any(f => f.Field.MatchesName(NotMapped)))
                {
                    return validationContext.CreateValidationResult(Properties.StringResources.Import_SourceFieldMappingRequired);
                }
            }
            else
            {
                if (validationContext.MemberName == nameof(SelectedFields))
                {
                    return ValidationResult.Success;
                }

                // The placeholder counts as no selection, so picking "[ Not Mapped ]" on a
                // required attribute is reported as an error, just like null.
                if (vm.SelectedField is null || vm.SelectedField.Field.MatchesName(NotMapped))
                {
                    return validationContext.CreateValidationResult(Properties.StringResources.Import_SourceFieldMappingRequired);
                }
            }

            return ValidationResult.Success;
        }
    }

    /// <summary>
    /// A single-source map lists the not-mapped entry first, so the mapping can be cleared; a
    /// multi-source map lists only the fields.
    /// </summary>
    public ImportableFieldTraitMapViewModel(IReadOnlyList<ImportableFieldViewModel> sourceFields, RecordTypeTrait recordTypeTrait)
    {
        RecordTypeTrait = recordTypeTrait;
        var trait = recordTypeTrait.Trait!;
        TraitName = trait.Name;
        // The attribute named together with the record type it belongs to.
        FullTraitName = recordTypeTrait.RecordType is { } recordType ? $"{recordType.Name} - {trait.Name}" : trait.Name;
        TraitType = trait.DataType.ToString();
        Required = recordTypeTrait.Required;
        HelpText = trait.Description;
        AllowMultipleSources = DoesTraitSupportMultipleSelection(trait, sourceFields);
        SourceFields = AllowMultipleSources ? sourceFields : sourceFields.Prepend(NotMappedFallbackSingleItem).ToList();
    }

    public bool AllowMultipleSources { get; }
    public RecordTypeTrait RecordTypeTrait { get; }
    public string FullTraitName { get; }
    public string TraitType { get; }
    public bool Required { get; }

    public IReadOnlyList<ImportableFieldViewModel> SourceFields { get; }
    public string? TraitName { get; }

    private static bool DoesTraitSupportMultipleSelection(Trait trait, IReadOnlyList<ImportableFieldViewModel> sourceFields)
    {
        // In cases where multiple booleans are available, should allow multiple boolean fields
        int booleanCount = sourceFields.Count(f => f.Field.DataType == DataType.Bool);
        // Several Boolean columns can feed one Boolean attribute, so more than one Boolean source
        // enables multi-select when the target type is Boolean.
        if (trait.DataType == DataType.Bool && booleanCount > 1)
        {
            return true;
        }

        // In case where a multi-value list is the target trait,
        // and list values are available in source fields, should allow selection of those list fields to help populate the list
        if (trait.IsListTrait() && sourceFields.Count(f => f.Field.DataType == trait.DataType) > 1)
        {
            return true;
        }

        // A point can be read from separate latitude, longitude and altitude columns
        if (trait.DataType == DataType.GeoSpatial && trait.ValueType == (int)GeoSpatialValueTypes.Point
            && sourceFields.Count(f => MappedImportablePoint.MatchesParseableField(f.Field)) > 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the currently selected fields from either the single-select or multi-select property.
    /// </summary>
    public IReadOnlyList<ImportableField> GetSelectedFields()
    {
        // Reads only the property for the current mode; the other one is ignored even if it holds
        // a value.
        if (AllowMultipleSources)
        {
            if (SelectedFields is null || SelectedFields.Count == 0)
            {
                return [];
            }
            return SelectedFields.Select(vm => vm.Field).ToList();
        }

        if (SelectedField is null)
        {
            return [];
        }
        return new List<ImportableField> { SelectedField.Field };
    }

    /// <summary>
    /// Updates the selected field in the view model, works only for single-source fields.
    /// </summary>
    public void UpdateSelectedField(ImportableField? field)
    {
        // Matches by reference to the wrapped field; a field not in SourceFields, or null, clears
        // the selection.
        SelectedField = SourceFields.FirstOrDefault(sf => sf.Field == field);
    }

    /// <summary>
    /// Updates the selected fields in the view model, works only for multi-source fields such as lists or boolean traits.
    /// </summary>
    public void UpdateSelectedFields(IReadOnlyList<ImportableField?> fields)
    {
        // Fields with no match in SourceFields are dropped, so the result can be shorter than the
        // input, or empty.
        SelectedFields = fields
            .Select(f => SourceFields.FirstOrDefault(sf => sf.Field == f))
            .Where(f => f is not null)
            .ToList()!;
    }

    /// <summary>
    /// Shared placeholder entry; its name is what validation treats as unmapped.
    /// </summary>
    public static readonly ImportableFieldViewModel NotMappedFallbackSingleItem =
        new(new(
            NotMapped,
            NotMapped,
            DataType.Bool,
            null,
            string.Empty));

    /// <summary>
    /// StartWith emits the current value first, so a subscriber gets the present selection before
    /// any change.
    /// </summary>
    public IObservable<ImportableFieldViewModel?> SelectedFieldObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(SelectedField))
            .Select(_ => SelectedField)
            .StartWith(SelectedField);

    public IObservable<IList<ImportableFieldViewModel>?> SelectedFieldsObservable =>
        this.ObservePropertyChanged()
            .Where(x => x.PropertyName == nameof(SelectedFields))
            .Select(_ => SelectedFields)
            .StartWith(SelectedFields);

    private void ResetSelectedField(ImportableFieldViewModel? _)
    {
        SelectedField = null;
    }
}
