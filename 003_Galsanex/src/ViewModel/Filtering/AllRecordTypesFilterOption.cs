/*
 * Builds and manages the group filter option that stands for all record types, with one child
 * option per record type. Deselecting the group itself swaps the host's affixed filters for a
 * single sentinel record type and stashes the old list; reselecting puts the stashed list back.
 * Load fills the children once: from the affixed filters when there are real ones, otherwise from
 * the storage's root record types, narrowed to those tied to the host's origin record when one is
 * set. Children are naturally sorted by their text.
 */
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Filtering;

public class AllRecordTypesFilterOption : CascadingSelectionItem
{
    /// <summary>
    /// Id shared by the sentinel below, which is written into the affixed filters as the only entry
    /// to mean "show no record types".
    /// </summary>
    public const string NoRecordTypeId = "no__record__types__";

    /// <summary>
    /// Compared with == against affixed filter entries in this class.
    /// </summary>
    public static readonly RecordType NoRecordTypesFilter = new RecordType(NoRecordTypeId, 0, string.Empty, NoRecordTypeId);

    private List<RecordTypeFilterOption>? _recordTypeFilters;

    /// <summary>
    /// Affixed filters saved when the group was deselected through Self, so reselecting can restore
    /// them; null when nothing is pending.
    /// </summary>
    private IList<RecordType>? _previouslyAffixedFilters;

    public AllRecordTypesFilterOption(IFilterOptionsViewModel host, IDataStorage storage)
        : base(host, Properties.StringResources.RecordTypes, default(AppIcon), "#5f5f5f", true, null)
    {
        FilterOptions = host;
        Storage = storage;
        IsToggled = true;
        IsGroup = true;
        IsSelectable = true;
        DeselectedLabel = Properties.StringResources.Filter_AllRecordsHidden;
    }

    protected IFilterOptionsViewModel FilterOptions { get; }

    protected IDataStorage Storage { get; }

    /// <summary>
    /// Only a definite false counts as explicit; true and null do not.
    /// </summary>
    public override bool IsExplicitSelection => IsSelected == false;

    public IReadOnlyList<RecordTypeFilterOption>? RecordTypeFilterOptions => _recordTypeFilters;

    protected override async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source, CascadingSelectionItem originator)
    {
        await base.OnIsSelectedChanged(previous, value, source, originator);
        if (value == false)
        {
            // Sentinel already the sole affixed filter, so nothing is stashed again and the saved
            // list is not overwritten.
            if (this.FilterOptions.AffixedFormFilters?.Count == 1 && this.FilterOptions.AffixedFormFilters[0] == NoRecordTypesFilter)
            {
                Logger.LogDebug($"No record types filter already exists when {Text} was de-selected by {source} {originator}");
            }
            else if (source == SelectionChangeSource.Self)
            {
                Logger.LogDebug($"Adding explicit no-record-types filter after {Text} was explicitly de-selected by {source} {originator}");
                // Example: affixed [A, B] becomes [sentinel] here, and [A, B] is kept for
                // restoring.
                _previouslyAffixedFilters = this.FilterOptions.AffixedFormFilters;
                this.FilterOptions.AffixedFormFilters = new List<RecordType> { NoRecordTypesFilter };
            }
            else
            {
                // A deselect from any other source is undone, so only a Self change can turn the
                // whole group off.
                await this.SetIsSelected(true, SelectionChangeSource.Self, this);
            }
        }
        else if (_previouslyAffixedFilters != null || (this.FilterOptions.AffixedFormFilters?.Contains(NoRecordTypesFilter) ?? false))
        {
            // Any selection other than false restores the stash. If only the sentinel is present
            // and nothing was stashed, the affixed filters become null.
            this.FilterOptions.AffixedFormFilters = _previouslyAffixedFilters;
            _previouslyAffixedFilters = null;
        }
    }

    public async Task Load()
    {
        // Non-null children mean an earlier load ran, so later changes to the affixed filters do
        // not rebuild them.
        if (this.Children != null)
        {
            Logger.LogDebug("Record type children were loaded previously");
        }
        else
        {
            await SetChildren(await LoadRootRecordTypes());
        }
    }

    private async Task<ObservableCollection<CascadingSelectionItem>> LoadRootRecordTypes()
    {
        Logger.LogDebug("Loading all record type root level record types");

        List<RecordTypeFilterOption> temp = new List<RecordTypeFilterOption>();
        // The sentinel as first entry, or an empty list, falls through to loading from storage.
        if (FilterOptions.AffixedFormFilters != null && FilterOptions.AffixedFormFilters.Count > 0 && FilterOptions.AffixedFormFilters[0] != NoRecordTypesFilter)
        {
            // Convert free-standing RecordType objects to options and pass pinned status,
            // and store pinned objects for FilterOptions.AffixedFormFilters for re-saving
            List<RecordType> pinned = new List<RecordType>();
            foreach (RecordType free in FilterOptions.AffixedFormFilters)
            {
                // Null entries are skipped with the same warning as the sentinel.
                if (free == NoRecordTypesFilter || free == null)
                {
                    Logger.LogWarning("Cannot load filter option for 'no records' filter");
                    continue;
                }
                pinned.Add(free);
                // The true argument marks the option as pinned, where other options pass null.
                RecordTypeFilterOption affixed = await RecordTypeFilterOption.Create(pinned.Last(), Storage, this, true);
                temp.Add(affixed);
            }
            // The host list is replaced with the filtered copy only if some entry survived;
            // otherwise it is left as it was.
            if (pinned.Count > 0) FilterOptions.AffixedFormFilters = pinned;
        }
        else
        {
            IEnumerable<RecordType> rootRecordTypes = await Storage.GetRootRecordTypes();
            Record? relatedParent = FilterOptions.OriginRecordFilter;
            IReadOnlyCollection<RecordType>? relatedGroupParents = null;
            foreach (RecordType recordType in rootRecordTypes)
            {
                // Subsections are kept only when an origin record exists and its related types
                // include one with the same id.
                if (recordType.IsSubsection)
                {
                    if (relatedParent == null) continue;
                    relatedGroupParents = await FetchRelatedForms(relatedParent);
                    if (relatedGroupParents == null || relatedGroupParents.All(f => f.Id != recordType.Id)) continue;
                }
                // Fetched once when an origin record exists, for use by the check below.
                if (relatedParent != null && relatedGroupParents == null)
                {
                    relatedGroupParents = await FetchRelatedForms(relatedParent);
                }
                // Drops a root that is not itself related and has no related type as group parent,
                // unless Storage.IsDescendent returns true for some related type against it.
                if (relatedGroupParents != null && !relatedGroupParents.Contains(recordType) && relatedGroupParents.All(f => f.Id != recordType.GroupParentId))
                {
                    bool hasRelatedDescendent = false;
                    foreach (RecordType related in relatedGroupParents)
                    {
                        if (await Storage.IsDescendent(related, recordType.Id)) hasRelatedDescendent = true;
                    }
                    if (!hasRelatedDescendent) continue;
                }
                RecordTypeFilterOption option = await ToFormFilterOption(recordType);
                temp.Add(option);
            }
            // Adds related types that the loop above did not already cover.
            if (relatedGroupParents != null)
            {
                foreach (RecordType related in relatedGroupParents)
                {
                    bool isDescendent = false;
                    // Rebuilt on each pass, so related types added earlier in this loop are
                    // checked too.
                    RecordType[] added = temp.Select(f => f.RecordType).ToArray();
                    for (int i = 0; i < added.Length; i++)
                    {
                        if (await Storage.IsDescendent(related, added[i].Id))
                        {
                            isDescendent = true;
                            break;
                        }
                    }
                    if (isDescendent) continue;
                    temp.Add(await ToFormFilterOption(related));
                }
            }
        }

        // Assumes every option has text; the order applies to both branches above.
        temp.Sort((f1, f2) => NaturalSort.Compare(f1.Text!, f2.Text!));

        // Keeps the typed list for RecordTypeFilterOptions, and returns the same options as a
        // collection for SetChildren.
        this._recordTypeFilters = temp;
        return new ObservableCollection<CascadingSelectionItem>(temp);
    }

    private async Task<RecordTypeFilterOption> ToFormFilterOption(RecordType item)
    {
        return await RecordTypeFilterOption.Create(item, Storage, this, null);
    }

    private async Task<IReadOnlyCollection<RecordType>?> FetchRelatedForms(Record relatedParent)
        => await Storage.GetRelatedRecordTypes(relatedParent.RecordType);
}
