using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// Represents the step for creating a RecordTypeTrait condition
/// </summary>
public class AddRecordTypeConditionStep : EditRecordTypeConditionStep, IRecordTypeFilterGroup
{
    /// <summary>
    /// The loaded filters applied to the RecordTypeTrait.
    /// </summary>
    private List<AppliedConditionFilterViewModel>? _appliedFilters;

    /// <summary>
    /// Initializes a new instance of <see cref="AddRecordTypeConditionStep"/>
    /// </summary>
    /// <param name="host">The overall condition editor view model</param>
    public AddRecordTypeConditionStep(RecordTypeConditionEditorViewModel host) : base(host)
    {
        // The filter editor is resolved per step and pointed at the host's storage before Load
        // runs, since loading needs that storage.
        FilterEditorViewModel = App.Ioc.Get<TraitFilterEditorViewModel>();
        FilterEditorViewModel.TemplateStorage = host.Storage;

        ActionButtonText = Properties.StringResources.Conditions_ThenButton;
        HeaderText = host.Message.ConditionToEdit != null
            ? Properties.StringResources.Conditions_EditConditionalLogic
            : Properties.StringResources.Conditions_AddConditionalLogic;
    }

    /// <summary>
    /// The filter editor responsible for choosing the trait to apply a condition to.
    /// </summary>
    public TraitFilterEditorViewModel FilterEditorViewModel { get; }

    /// <inheritdoc />
    public RecordType RecordType => Host.RecordType;

    /// <inheritdoc />
    public IEnumerable<IEditableTraitFilter>? TraitFilterOptions { get; set; }

    /// <inheritdoc />
    public IList<IAppliedTraitFilter> GetAppliedTraitFilters() => _appliedFilters!.Cast<IAppliedTraitFilter>().ToArray();

    /// <summary>
    /// Retrieves the conditional filters currently applied in the metadata asynchronously.
    /// </summary>
    /// <param name="formConditionMetaData">The condition metadata.</param>
    /// <param name="logger">The logger that will be used to record errors, warnings, or info for debugging</param>
    /// <param name="storage">The storage to get data from</param>
    /// <param name="recordType">The template's RecordType that the filters apply to.</param>
    /// <returns>The loaded view models.</returns>
    public static async Task<List<AppliedConditionFilterViewModel>> LoadConditionFilters(
        ConditionalActionMetaData formConditionMetaData,
        ILogger logger, ITemplateStorage storage, RecordType recordType)
    {
        var filterViewModels = new List<AppliedConditionFilterViewModel>();
        if (formConditionMetaData.ConditionFilters is not null)
        {
            foreach (var filter in formConditionMetaData.ConditionFilters)
            {
                // A filter for another RecordType is only warned about, not skipped; its trait is
                // still looked up under the current RecordType id.
                if (filter.RecordTypeId != null && filter.RecordTypeId != recordType.Id)
                {
                    // This warning goes to the storage's logger, while the other messages here go
                    // to the logger passed in.
                    storage.Logger.LogWarning(
                        "Conditional logic was specified for a different RecordType ID");
                }

                var traits = (await storage.GetRecordTypeTraits(new RecordTraitQuery(filter.TraitId, recordType.Id)))
                    .ToArray();
                if (traits.Length == 0)
                {
                    logger.LogError("Failed to find recordType trait that matched condition filter");
                    // A filter whose trait can't be found is dropped, so the returned list can be
                    // shorter than ConditionFilters.
                    continue;
                }

                if (traits.Length > 1)
                {
                    logger.LogWarning(
                        $"Multiple recordType traits matched the condition filter on trait filter: {filter.DisplayName ?? filter.TraitId}");
                }

                // With several matches the first is used, so results depend on the order the
                // storage returns them in.
                var trait = traits.First();
                
                // The full filter array is passed so each view model can work out its position and
                // whether chain logic follows it.
                filterViewModels.Add(new AppliedConditionFilterViewModel(trait, filter, formConditionMetaData.ConditionFilters));
            }
        }

        return filterViewModels;
    }

    /// <inheritdoc />
    public override async Task Load()
    {
        var options = await Host.GetFieldOptions();
        // Hidden traits are left out so they can't be picked as condition fields.
        TraitFilterOptions = options.Where(f => !f.RecordTypeTrait.Hidden);
        var metaData = Host.FormConditionMetaData;

        if (metaData?.ConditionFilters != null)
        {
            _appliedFilters = await LoadConditionFilters(metaData, Logger, Storage, RecordType);
        }
        else
        {
            // An empty list is set so GetAppliedTraitFilters, which assumes the list exists, never
            // meets null after Load.
            _appliedFilters = new List<AppliedConditionFilterViewModel>();
        }

        await FilterEditorViewModel.Load(this, null);
    }

    /// <inheritdoc />
    protected override bool CanExecuteActionButton() => true;

    /// <inheritdoc />
    protected override async Task OnActionButtonClick()
    {
        if (FilterEditorViewModel.AppliedFilters?.Any(f => f.CurrentFilterControl is not null) != true)
        {
            await UserNotification.ShowNormal("Please select a trait", null);
            return;
        }

        // The editor clears every option's filters and then applies the filters built for the
        // chosen traits, so the new filters replace the earlier ones instead of being added
        // beside them.
        await FilterEditorViewModel.ApplyFilters();

        await Host.UpdateCurrentStep(new EditConditionalActionsStep(Host));
    }
}
