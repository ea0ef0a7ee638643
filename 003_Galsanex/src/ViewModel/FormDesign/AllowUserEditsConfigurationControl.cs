/*
 * Edits whether users may add or delete select-list items for a trait. The constructor loads the
 * stored values, HasChanges compares against them, and CommitChanges writes both back through
 * copied metadata records.
 */
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.FormDesign;

public class AllowUserEditsConfigurationControl : EditControlViewModel
{
    private bool _userCanAdd;
    private bool _userCanDelete;

    public AllowUserEditsConfigurationControl(ITraitConfiguration trait) 
        : base(trait, "User Editable")
    {
        // UserCanAdd defaults to true when nothing is stored; UserCanDelete defaults to false.
        _userCanAdd = true;

        SelectListOptions listOptions = Trait.MetaData?.SelectListOptions;
        if (listOptions != null)
        {
            if (listOptions.UserCanAdd.HasValue)
                UserCanAdd = listOptions.UserCanAdd.Value;
            if (listOptions.UserCanDelete.HasValue)
                UserCanDelete = listOptions.UserCanDelete.Value;
        }
    }

    public bool UserCanAdd
    {
        get => _userCanAdd;
        set => Set(ref _userCanAdd, value);
    }
        
    public bool UserCanDelete
    {
        get => _userCanDelete;
        set => Set(ref _userCanDelete, value);
    }

    public override bool HasChanges
    {
        get
        {
            SelectListOptions selectListOptions = RecordTypeTrait.Trait.MetaData?.SelectListOptions;
            // With no stored options, any state counts as a change.
            if (selectListOptions == null)
                return true;
                
            // A stored null UserCanAdd differs from any bool, so it counts as a change even though
            // the control shows true for it.
            if(selectListOptions.UserCanAdd != UserCanAdd)
                return true;

            // A stored null UserCanDelete matches the default false. Stored null with false
            // returns false, while stored null with true, or stored true with false, returns true.
            if (selectListOptions.UserCanDelete != UserCanDelete)
                return selectListOptions.UserCanDelete.HasValue || UserCanDelete;

                
            return false;
        }
    }

    public override async Task CommitChanges()
    {
        await DetermineEditMode(true);

        // select list options
        var listOptions = (Trait.MetaData?.SelectListOptions
                           ?? new SelectListOptions()) with { UserCanAdd = UserCanAdd, UserCanDelete = UserCanDelete };

        // Copies keep every other option; only UserCanAdd and UserCanDelete are written here.
        Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with { SelectListOptions = listOptions };
    }
}
