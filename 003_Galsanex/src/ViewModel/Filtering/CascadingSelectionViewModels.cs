/*
 * Filter options for a cascading selection tree. One option stands for a fixed set of record ids,
 * and another lists the record types reached through a trait of a parent option. The nested option
 * builds its relational path by recursing up through parent nested options and appending each
 * trait link to the end of the chain. Selection changes in a nested option's children are sent to
 * its related trait option before the base handling runs.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Model;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Filtering;

public class RecordSelectionFilterOption : CascadingSelectionItem
{
    public string[] SelectedRecordIds { get; }

    /// <summary>
    /// Starts selected, and the text shows the id count: three ids fill the format with 3.
    /// </summary>
    public RecordSelectionFilterOption(IFilterOptionsViewModel host, string[] selectedRecordIds) : base(host,
        StringResources.Filter_RecordIds, AppIcon.SelectAll, "#5f5f5f", initialSelectionState: true)
    {
        Color = "#FFC107";
        SelectedRecordIds = selectedRecordIds;
        Text = string.Format(StringResources.Filter_FilteredRecordsFormat, selectedRecordIds.Length);
    }

    /// <summary>
    /// Any change of selection state clears the host's record selection filter, but only when the
    /// host is a FilterOptionsViewModel.
    /// </summary>
    protected override Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source,
        CascadingSelectionItem originator)
    {
        (Host as FilterOptionsViewModel)?.ClearRecordSelectionFilter();

        return base.OnIsSelectedChanged(previous, value, source, originator);
    }
}

public class NestedRecordTypeFilterOption : RecordTypeFilterOption
{
    public TraitFilterOption RelatedParent { get; }

    public NestedRecordTypeFilterOption(RecordType recordType, IDataStorage storage, AllRecordTypesFilterOption root,
        TraitFilterOption relatedParent) : base(recordType, storage, root)
    {
        RelatedParent = relatedParent;
        Icon = AppIcon.None;
        ShowRecordCount = false;
        IsSelectable = false;
        Text = string.Format(StringResources.Filter_NestedFieldsFormat, recordType.Name);
    }

    public override bool IsExplicitSelection => false;

    /// <summary>
    /// Recursion builds the path from the outermost trait inward. Example: A -(t1)-&gt; nested B
    /// -(t2)-&gt; nested C. C starts with t2, gets (t1, A) from B, walks to t1's tail and links t2,
    /// which gives (t1→t2, A). The starting type always comes from the first option that is not
    /// nested.
    /// </summary>
    public (RecordColumnPath path, RecordType startingType) GetTraitPath()
    {
        var nextPath = new RecordColumnPath(RelatedParent.Trait);
        if (RelatedParent.RecordTypeFilterOption is NestedRecordTypeFilterOption parent)
        {
            var upper = parent.GetTraitPath();
            var tail = upper.path;
            while (tail.Next != null)
            {
                tail = tail.Next;
            }
            tail.Next = nextPath;
            return upper;
        }

        return (nextPath, RelatedParent.RecordType);
    }

    public RelationalFilterPath GetRelationalPath()
    {
        var (path, type) = GetTraitPath();
        return new RelationalFilterPath(path.TraitPath, type.Id);
    }

    /// <summary>
    /// The related trait option is invalidated before the base handling runs.
    /// </summary>
    protected override async Task HandleChildIsSelectedChanged(object? sender, SelectionChangedEventArgs e)
    {
        await RelatedParent.InvalidateNestedFilterState(e);
        await base.HandleChildIsSelectedChanged(sender, e);
    }

    /// <summary>
    /// Child groups get the same RelatedParent, so they are nested options too.
    /// </summary>
    protected override Task<RecordTypeFilterOption> CreateRecordTypeGroupChild(RecordType childRecordType)
    {
        return Create(childRecordType, Storage, Root, null, RelatedParent);
    }
}
