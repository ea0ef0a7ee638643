/*
 * Edits two flags on a trait's select-list options: whether users may add items and whether they
 * may delete them. Both start from the stored options when present, and CommitChanges settles the
 * edit mode before writing a copied options record back into the trait metadata.
 */
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Properties;

namespace Galsanex.ViewModel.RecordTypeDesign;

public class AllowUserEditsConfigurationControl : EditControlViewModel
{
    private bool _userCanAdd;
    private bool _userCanDelete;

    public AllowUserEditsConfigurationControl(ITraitConfiguration trait)
        : base(trait, StringResources.Config_UserEditable)
    {
        // UserCanAdd and UserCanDelete are read from the stored options.
        var data = Trait.MetaData?.SelectListOptions;
        if (data != null)
        {
            if (data.UserCanAdd.HasValue)
                UserCanAdd = data.UserCanAdd.Value;
            if (data.UserCanDelete.HasValue)
                UserCanDelete = data.UserCanDelete.Value;
        }
    }

    public bool UserCanAdd
    {
        get => _userCanAdd;
        set => SetProperty(ref _userCanAdd, value);
    }

    public bool UserCanDelete
    {
        get => _userCanDelete;
        set => SetProperty(ref _userCanDelete, value);
    }

    public override bool HasChanges
    {
        // Missing options always count as a change. UserCanAdd is compared as a nullable value,
        // but a null UserCanDelete reads as false. Example: stored {UserCanAdd=null,
        // UserCanDelete=null} with both flags false gives true through UserCanAdd alone.
        get => RecordTypeTrait.Trait.MetaData?.SelectListOptions is not { } listMetaData
               || listMetaData.UserCanAdd != UserCanAdd
               || (listMetaData.UserCanDelete ?? false) != UserCanDelete;
    }

    public override async Task CommitChanges()
    {
        await DetermineEditMode(unshareIfRecordTypeTraitOnly: true);

        // Only UserCanAdd and UserCanDelete are replaced; other option fields carry over through the record copy.
        var traitMetaData = Trait.MetaData?.SelectListOptions ?? new SelectListOptions();
        traitMetaData = traitMetaData with {UserCanAdd = UserCanAdd, UserCanDelete = UserCanDelete};

        // The outer metadata is copied as well, and is created fresh when the trait has none.
        Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with {SelectListOptions = traitMetaData};
    }
}
