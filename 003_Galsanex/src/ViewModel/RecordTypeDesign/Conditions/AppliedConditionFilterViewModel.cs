using System.Collections.Generic;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// Represents a conditional filter that was previously applied.
/// </summary>
public class AppliedConditionFilterViewModel : ViewModelBase, IAppliedTraitFilter
{
    /// <summary>
    /// Constructs a new instance of <see cref="AppliedConditionFilterViewModel"/>
    /// </summary>
    /// <param name="recordTypeTrait">The naturally navigable model of the filtered RecordTypeTrait</param>
    /// <param name="traitFilter">The filter that was applied</param>
    /// <param name="allConditions">All conditional filters to calculate chain logic state</param>
    public AppliedConditionFilterViewModel(
        RecordTypeTrait recordTypeTrait,
        TraitFilter traitFilter,
        IList<TraitFilter> allConditions)
    {
        RecordTypeTrait = recordTypeTrait;
        TraitFilter = traitFilter;
        // IndexOf uses the filter type's equality, so for equal duplicates every copy gets the
        // first one's index; a filter not in the list gets -1.
        Index = allConditions.IndexOf(traitFilter);
        TotalConditions = allConditions.Count;
    }

    /// <summary>
    /// The index of this filter in the full list of filters.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// The total number of filters.
    /// </summary>
    public int TotalConditions { get; }

    /// <inheritdoc />
    public bool ShowChainLogic => TotalConditions > Index + 1;

    /// <inheritdoc />
    public string DisplayText => ShowChainLogic ? TraitFilter.DisplayName + " " + ChainLogicText : TraitFilter.DisplayName;

    /// <inheritdoc />
    public string ChainLogicText => TraitFilter.ChainLogic.ToString().ToLower();

    /// <inheritdoc />
    public TraitFilter TraitFilter { get; }

    /// <inheritdoc />
    public RecordTypeTrait RecordTypeTrait { get; }
}
