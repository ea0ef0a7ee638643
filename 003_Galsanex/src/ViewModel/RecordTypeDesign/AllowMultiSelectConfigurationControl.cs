/*
 * Edits whether a trait's select list allows several selections at once. The constructor seeds the
 * flag from the stored select-list options. Each real change re-raises HasChanges and asks the
 * first sibling SelectableListConfigurationControl to invalidate its default items, but only if
 * that control shows its set-default button. CommitChanges settles the edit mode, then writes an
 * updated copy of the options back into the trait metadata.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Properties;

namespace Galsanex.ViewModel.RecordTypeDesign;

public class AllowMultiSelectConfigurationControl : EditControlViewModel
{
    private bool _isMultiSelect;

    public AllowMultiSelectConfigurationControl(ITraitConfiguration trait)
        : base(trait, StringResources.Config_AllowMultiSelect)
    {
        var data = Trait.MetaData?.SelectListOptions;
        if (data != null)
        {
            // A missing stored value leaves the flag at its default of false.
            if (data.IsMultiSelect.HasValue)
                IsMultiSelect = data.IsMultiSelect.Value;
        }
    }

    public bool IsMultiSelect
    {
        get => _isMultiSelect;
        set
        {
            // SetProperty returns true only when the value really changed, so sibling refresh is
            // skipped on repeated sets.
            if (SetProperty(ref _isMultiSelect, value))
            {
                OnPropertyChanged(nameof(HasChanges));
                //update select list default items
                var selectListControls = Parent.EditControls?.OfType<SelectableListConfigurationControl>();
                var selectControl = selectListControls?.FirstOrDefault();
                if (selectControl is {ShowSetDefaultButton: true})
                    selectControl.InvalidateDefaultItems();
            }
        }
    }

    /// <summary>
    /// A null stored flag never equals true or false, so HasChanges stays true until a value has
    /// been committed.
    /// </summary>
    public override bool HasChanges => IsMultiSelect != Trait?.MetaData?.SelectListOptions?.IsMultiSelect;

    public override async Task CommitChanges()
    {
        await DetermineEditMode(unshareIfRecordTypeTraitOnly: true);

        var listMetaData = Trait.MetaData?.SelectListOptions ?? new SelectListOptions();
        // The record copy keeps every other option field and replaces only IsMultiSelect.
        listMetaData = listMetaData with {IsMultiSelect = IsMultiSelect};

        Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with {SelectListOptions = listMetaData};
    }
}
