using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.RecordTypeDesign.Conditions;

/// <summary>
/// Represents the filter option for a RecordTypeTrait used as a filter in conditional logic.
/// </summary>
public class ConditionalFilterOption : ViewModelBase, IEditableTraitFilter
{
    /// <summary>
    /// Field backing <see cref="Description"/>
    /// </summary>
    private string? _description;

    /// <summary>
    /// Initializes a new instance of <see cref="ConditionalFilterOption"/>
    /// </summary>
    /// <param name="recordTypeTrait">The trait the filter matches</param>
    /// <param name="recordType">The trait's associated RecordType</param>
    /// <param name="displayName">The display name of the trait</param>
    /// <param name="host">Reference to the host model</param>
    public ConditionalFilterOption(RecordTypeTrait recordTypeTrait, RecordType recordType, string displayName,
        IRecordTypeConditionHost host)
    {
        Host = host;
        RecordTypeTrait = recordTypeTrait;
        RecordType = recordType;
        TraitName = displayName;
    }

    /// <summary>
    /// Reference to the host model
    /// </summary>
    public IRecordTypeConditionHost Host { get; }

    /// <summary>
    /// Gets the display name of the trait.
    /// </summary>
    public string TraitName { get; }

    /// <summary>
    /// Gets or sets a plain language description of the conditional action taken by the
    /// chosen match.
    /// </summary>
    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <inheritdoc />
    public Task ClearAppliedFilters()
    {
        // With no filters there is nothing to remove and the metadata is left unchanged.
        if (Host.FormConditionMetaData.ConditionFilters == null)
        {
            return Task.CompletedTask;
        }

        var updatedFilters = new List<TraitFilter>();
        foreach (var filter in Host.FormConditionMetaData.ConditionFilters)
        {
            // A filter is kept unless both its RecordType id and trait id match this option, so
            // filters for other traits survive.
            if (filter.RecordTypeId != RecordTypeTrait.RecordTypeId ||
                filter.TraitId != RecordTypeTrait.TraitId)
            {
                updatedFilters.Add(filter);
            }
        }

        // The metadata is a record, so a modified copy is assigned back to the host rather than
        // changed in place.
        Host.FormConditionMetaData = Host.FormConditionMetaData with {ConditionFilters = updatedFilters.ToArray()};

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ApplyFilters(params TraitFilter[] filters)
    {
        // Existing filters are kept and the new ones go after them, which sets their chain order.
        var updatedFilters = Host.FormConditionMetaData.ConditionFilters?.ToList() ?? new List<TraitFilter>();
        updatedFilters.AddRange(filters);

        Host.FormConditionMetaData = Host.FormConditionMetaData with
        {
            ConditionFilters = updatedFilters.Distinct().ToArray()
        };

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public RecordTypeTrait RecordTypeTrait { get; }

    /// <inheritdoc />
    public RecordType RecordType { get; }
}
