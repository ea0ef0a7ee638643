/*
 * Edits whether a trait's select list allows multiple selections. The constructor loads the stored
 * flag, and the setter raises HasChanges and asks the form's list configuration control to recheck
 * its default items. CommitChanges writes the flag back into copies of the trait's metadata
 * records.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.FormDesign;

public class AllowMultiSelectConfigurationControl : EditControlViewModel
{
    private bool _isMultiSelect;

    public AllowMultiSelectConfigurationControl(ITraitConfiguration trait) 
        : base(trait, "Allow Multi-Select")
    {
        SelectListOptions listOptions = Trait.MetaData?.SelectListOptions;
        if (listOptions != null)
        {
            if(listOptions.IsMultiSelect.HasValue)
                IsMultiSelect = listOptions.IsMultiSelect.Value;
        }
    }

    public bool IsMultiSelect
    {
        get => _isMultiSelect;
        set
        {
            if (Set(ref _isMultiSelect, value))
            {
                RaisePropertyChanged(nameof(HasChanges));

                // refresh lists validity
                if(Parent.EditControls?.OfType<SelectableListConfigurationControl>().FirstOrDefault() is { ShowSetDefaultButton: true } listControl)
                    listControl.InvalidateDefaultItems();
            }
        }
    }

    /// <summary>
    /// A stored null flag never equals a bool. With nothing stored, the default false still counts
    /// as a change, so committing writes an explicit value.
    /// </summary>
    public override bool HasChanges => IsMultiSelect != Trait?.MetaData?.SelectListOptions?.IsMultiSelect;

    public override async Task CommitChanges()
    {
        await DetermineEditMode(true);

        // select list options
        var listOptions = (Trait.MetaData?.SelectListOptions 
            ?? new SelectListOptions()) with { IsMultiSelect = IsMultiSelect };

        Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { SelectListOptions = listOptions };
    }
}
