using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.RecordTypeDesign;

public class IsColoredConfigurationControl : EditControlViewModel
{
    private bool _isColored;

    public IsColoredConfigurationControl(ITraitConfiguration parent)
        : base(parent, "Is Colored")
    {
        var data = Trait.MetaData?.SelectListOptions;
        if (data != null)
        {
            if (data.SupportsColor.HasValue)
                IsColored = data.SupportsColor.Value;
        }
    }

    public bool IsColored
    {
        get => _isColored;
        set
        {
            if (SetProperty(ref _isColored, value))
            {
                //update select list items for color
                var selectListControls = Parent.EditControls?.OfType<SelectableListConfigurationControl>();
                var selectControl = selectListControls?.FirstOrDefault();
                if (selectControl != null)
                    selectControl.IsColored = value;
            }
        }
    }

    /// <summary>
    /// A null stored value differs from either bool, so a trait with nothing stored always reports
    /// a change.
    /// </summary>
    public override bool HasChanges =>
        Trait.MetaData?.SelectListOptions?.SupportsColor != IsColored;

    public override async Task CommitChanges()
    {
        await DetermineEditMode(unshareIfRecordTypeTraitOnly: true);

        // Existing options are copied with only SupportsColor replaced. Missing metadata objects
        // are created.
        var listMetaData = Trait.MetaData?.SelectListOptions ?? new SelectListOptions();
        listMetaData = listMetaData with {SupportsColor = IsColored};

        Trait.MetaData = (Trait.MetaData ?? new TraitMetaData()) with {SelectListOptions = listMetaData};
    }
}
