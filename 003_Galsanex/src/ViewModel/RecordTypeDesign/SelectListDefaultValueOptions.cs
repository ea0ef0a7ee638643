using System.Linq;
using Galsanex.Storage.Model.MetaData;
using Newtonsoft.Json;

namespace Galsanex.ViewModel.RecordTypeDesign;

/// <summary>
/// View model containing the logic for managing and allowing selection of the
/// default values for select lists based on their modified selection state
/// </summary>
public class SelectListDefaultValueOptions : DefaultValueMetaDataOptions
{
    /// <summary>
    /// Whether there are changes to the list selections that could affect the selected value
    /// </summary>
    private bool _hasChanges;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectListDefaultValueOptions"/> class.
    /// </summary>
    /// <param name="parent">The parent control that hosts the default value options</param>
    /// <param name="strategies">The list of potential default value strategies.</param>
    public SelectListDefaultValueOptions(ITraitConfiguration parent,
        params DefaultValueStrategy[] strategies) :
        base(parent, strategies)
    {
    }

    /// <inheritdoc />
    public override bool HasChanges => base.HasChanges || _hasChanges;

    /// <summary>
    /// Updates whether there are changes in the selection for the select list.
    /// </summary>
    /// <param name="hasChanges">Whether the list selection has changes</param>
    public void UpdateHasChanges(bool hasChanges)
    {
        _hasChanges = hasChanges;
        // This will allow the control to be reloaded
        OnPropertyChanged(nameof(HasChanges));
    }
    
    /// <inheritdoc />
    public override DefaultValueStrategyViewModel SelectedStrategy
    {
        get => base.SelectedStrategy;
        set
        {
            base.SelectedStrategy = value;
            // Only the first list control among the parent's edit controls is refreshed; with no
            // edit controls or no list control the strategy still changes but nothing is
            // invalidated.
            var listControl = Parent.EditControls?.OfType<SelectableListConfigurationControl>().FirstOrDefault();
            if (listControl is not null)
            {
                // The strategy is stored before invalidating so the list control recomputes its
                // default text and items against the new strategy.
                listControl.InvalidateDefaultText();
                listControl.InvalidateDefaultItems();
            }
        }
    }
    
    /// <inheritdoc />
    protected override object? GetDefaultValue()
    {
        var listControl = Parent.EditControls?.OfType<SelectableListConfigurationControl>().FirstOrDefault();
        var defaultItems = listControl?.ListItems
            ?.Where(i => i.Default)
            .Select(i => i.Id)
            .ToArray();

        // An empty selection yields null rather than "[]", so no default is stored; otherwise the
        // selected item ids are stored as a JSON array, e.g. two ids become a two-element array
        // string.
        return defaultItems is null or {Length: 0} ? null : JsonConvert.SerializeObject(defaultItems);
    }
}
