/*
 * Shows one filtered slice of the host editor's record-type traits (fields, tabs, relationships or
 * conditions) as a tab, and offers multi-select actions on the checked rows. When the host raises
 * AllRecordTypeTraitsChanged, the tab runs Update on the UI thread. Update builds the list on
 * first use and otherwise reconciles it in place against the host's current traits, keeping each
 * row's PropertyChanged subscription in step. A row's IsChecked change re-raises HasCheckedItems,
 * which toggles whether Deselect and Edit are visible. Move actions pass the checked rows to the
 * host, while edit and delete go to the rows themselves.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm; using Galsanex.Messaging;

namespace Galsanex.ViewModel;

public partial class EditRecordTypeTab : MenuItem<EditRecordTypeViewModel.Tabs>
{
    /// <summary>
    /// Stays null until RecordTypeTraits is read or Update runs, and stays null while the host has
    /// no traits; Update and the checked-count readers lock on this instance.
    /// </summary>
    private ObservableCollection<RecordTypeTraitItemViewModel>? _traitList;
    /// <summary>
    /// Kept as a field, like the edit item below, because OnPropertyChanged changes its visibility
    /// after construction.
    /// </summary>
    private readonly MenuItem _deselectItem;
    private readonly MenuItem _editItem;

    public EditRecordTypeTab(EditRecordTypeViewModel viewModel, EditRecordTypeViewModel.Tabs key, string displayName,
        AppIcon icon) : base(null, key, displayName, icon)
    {
        Host = viewModel;
        Host.AllRecordTypeTraitsChanged += AllRecordTypeTraitsChanged;
        _deselectItem = new MenuItem(OnDeselectClicked, StringResources.MultiSelect_Deselect, AppIcon.MultiSelectDeselect)
            { Color = WhiteColor };
        var moveUpItem = new MenuItem(MoveUpClicked, StringResources.MultiSelect_MoveUp, AppIcon.MultiSelectMoveUp)
            { Color = WhiteColor };
        var moveDownItem = new MenuItem(MoveDownClicked, StringResources.MultiSelect_MoveDown, AppIcon.MultiSelectMoveDown)
            { Color = WhiteColor };
        var moveTopItem = new MenuItem(MoveTopClicked, StringResources.MultiSelect_MoveTop, AppIcon.MultiSelectMoveTop)
            { Color = WhiteColor };
        var moveBottomItem =
            new MenuItem(MoveBottomClicked, StringResources.MultiSelect_MoveBottom, AppIcon.MultiSelectMoveBottom)
            { Color = WhiteColor };
        var deleteItem = new MenuItem(DeleteClicked, StringResources.MultiSelect_Delete, AppIcon.MultiSelectDelete)
            { Color = WhiteColor };
        _editItem = new MenuItem(EditClicked, StringResources.MultiSelect_Edit, AppIcon.MultiSelectEdit)
            { Color = WhiteColor };
        // The tab key picks which actions the multi-select bar offers, and in what order.
        switch (key)
        {
            case EditRecordTypeViewModel.Tabs.Fields:
                var fieldsActions = new List<IMenuItem>{moveUpItem, moveDownItem, deleteItem, _editItem, _deselectItem};
                if (Host.App.Platform == ApplicationPlatform.Desktop)
                {
                    // Inserting Bottom and then Top at the same index gives Up, Down, Top, Bottom,
                    // Delete, Edit, Deselect on desktop.
                    fieldsActions.Insert(2, moveBottomItem);
                    fieldsActions.Insert(2, moveTopItem);
                }
                MultiSelectOptions = fieldsActions;
                break;
            case EditRecordTypeViewModel.Tabs.Tabs:
                MultiSelectOptions = new List<IMenuItem> { moveUpItem, moveDownItem, _editItem, deleteItem, _deselectItem };
                break;
            case EditRecordTypeViewModel.Tabs.Relationships:
                MultiSelectOptions = new List<IMenuItem> { _editItem, deleteItem, _deselectItem };
                break;
            case EditRecordTypeViewModel.Tabs.Conditions:
                MultiSelectOptions = new List<IMenuItem> { deleteItem, _deselectItem };
                break;
            // Any other key gets only reordering, delete and deselect.
            default:
                MultiSelectOptions = new List<IMenuItem> { moveUpItem, moveDownItem, deleteItem, _deselectItem };
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // On the finalizer path only the base cleanup runs; the host is left untouched.
        if (!disposing)
        {
            return;
        }
        // Without this, the host keeps the tab referenced and keeps running its Update after
        // disposal.
        Host.AllRecordTypeTraitsChanged -= AllRecordTypeTraitsChanged;
    }

    private Task EditClicked(MenuItem arg)
    {
        // Edit acts only when exactly one row is checked; with zero or two checked it returns a
        // completed task and does nothing.
        var selected = _traitList!.Where(t => t.IsChecked).ToList();
        return selected.Count == 1 ? selected.First().EditRecordTypeTrait() : Task.CompletedTask;
    }
    
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(HasCheckedItems))
        {
            // Null when the list is not built yet; both comparisons below are then false, hiding
            // Deselect and Edit. Counted under the list's lock, as HasCheckedItems counts it, so an
            // Update running beside it never changes the list mid-count.
            var traitList = _traitList;
            int? selectedCount = null;
            if (traitList is not null)
            {
                lock (traitList)
                {
                    selectedCount = traitList.Count(t => t.IsChecked);
                }
            }
            _deselectItem.IsVisible = selectedCount > 0;
            // Shown only for a single checked row, the same rule EditClicked applies.
            _editItem.IsVisible = selectedCount == 1;
        }
    }

    private void OnDeselectClicked(MenuItem arg)
    {
        // Reading RecordTypeTraits builds the list if needed, and each cleared row raises
        // HasCheckedItems through OnRecordTypeTraitPropertyChanged.
        foreach (var recordTypeTrait in RecordTypeTraits)
        {
            recordTypeTrait.IsChecked = false;
        }
    }

    public EditRecordTypeViewModel Host { get; }
    public ITemplateStorage Storage => Host.Storage;

    /// <summary>
    /// If CreateObservableList returns null, nothing is cached and the next read tries again.
    /// </summary>
    public IEnumerable<RecordTypeTraitItemViewModel>? RecordTypeTraits => _traitList ??= CreateObservableList();
    public bool HasItems => RecordTypeTraits?.Any() == true;
    /// <summary>
    /// Unlike HasItems, this never builds the list, so it reads 0 before first use.
    /// </summary>
    public int TraitItemsCount => _traitList?.Count ?? 0;

    public bool HasCheckedItems
    {
        get
        {
            try
            {
                var traitList = _traitList;
                if (traitList is null)
                {
                    return false;
                }
                // Taking the same lock as Update keeps a reconcile from swapping rows during the
                // scan; any exception still falls back to false.
                lock (traitList)
                {
                    return traitList.Any(t => t.IsChecked);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public IList<IMenuItem> MultiSelectOptions { get; }

    public string EmptyListText => Key switch
    {
        EditRecordTypeViewModel.Tabs.Fields => StringResources.EditRecordType_NoFieldsConfigured,
        EditRecordTypeViewModel.Tabs.Tabs => StringResources.EditRecordType_NoTabsConfigured,
        EditRecordTypeViewModel.Tabs.Relationships => StringResources.EditRecordType_NoRelationshipsConfigured,
        EditRecordTypeViewModel.Tabs.Conditions => StringResources.EditRecordType_NoLogicConfigured,
        _ => StringResources.EditRecordType_NoItems
    };

    private async Task DeleteClicked(MenuItem arg)
    {
        var selectedTraits = _traitList!.Where(t => t.IsChecked).ToList();
        // Each confirmation is awaited before the next starts, so the rows are handled one at a
        // time in list order.
        foreach (var selectedTrait in selectedTraits)
        {
            await selectedTrait.ConfirmDelete().ConfigureAwait(false);
        }
        // Re-evaluated afterwards so Deselect and Edit match the rows that remain.
        OnPropertyChanged(nameof(HasCheckedItems));
    }

    private async Task MoveDownClicked(MenuItem obj)
    {
        var moveDown = _traitList!.Where(t => t.IsChecked).ToList();
        // The host does the reordering; the tab only passes the checked rows in their current list
        // order.
        await Host.MoveDown(moveDown);
    }

    private async Task MoveUpClicked(MenuItem obj)
    {
        var moveUp = _traitList!.Where(t => t.IsChecked).ToList();
        await Host.MoveUp(moveUp);
    }

    private async Task MoveBottomClicked(MenuItem obj)
    {
        var moveDown = _traitList!.Where(t => t.IsChecked).ToList();
        await Host.MoveBottom(moveDown);
    }

    private async Task MoveTopClicked(MenuItem obj)
    {
        var moveUp = _traitList!.Where(t => t.IsChecked).ToList();
        await Host.MoveTop(moveUp);
    }

    /// <summary>
    /// As an async void event handler, it lets exceptions escape to the synchronization context
    /// instead of to the raiser; e is assumed non-null.
    /// </summary>
    private async void AllRecordTypeTraitsChanged(object? sender, AsyncEventArgs? e)
    {
        // On the UI thread: the tab's list is bound, and the raiser may publish from a storage thread.
        await e!.HandleAsync(() => Host.App.InvokeOnUIAsync(() => Update().AsTask()));
        // Raised only after the update has finished, so bindings re-read the reconciled list.
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(RecordTypeTraits));
        OnPropertyChanged(nameof(HasCheckedItems));
    }
    
    private void OnRecordTypeTraitPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only check-state changes matter here; other row property changes are ignored.
        if (e.PropertyName == nameof(RecordTypeTraitItemViewModel.IsChecked))
        {
            OnPropertyChanged(nameof(HasCheckedItems));
        }
    }

    protected override Task Select()
    {
        // Selecting the tab just makes it the host's current tab.
        Host.SelectedTab = this;
        return Task.CompletedTask;
    }
    
    private ObservableCollection<RecordTypeTraitItemViewModel>? CreateObservableList()
    {
        // Materialized once, so the filter runs a single time and the rows that are subscribed are
        // the same objects placed in the collection.
        var recordTypeTraits = GetRecordTypeTraits()?.ToArray();
        if (recordTypeTraits is null)
        {
            return null;
        }
        foreach (var trait in recordTypeTraits)
        {
            trait.PropertyChanged += OnRecordTypeTraitPropertyChanged;
        }
        return new ObservableCollection<RecordTypeTraitItemViewModel>(recordTypeTraits!);
    }

    /// <summary>
    /// Adds a row for each field of another record type that links to this one, so the
    /// relationships tab also shows the relationships made from the other side.
    /// </summary>
    private async Task<List<RecordTypeTraitItemViewModel>> AddExternalRelationships(List<RecordTypeTraitItemViewModel> traits)
    {
        // Each external row is loaded before being appended, and the caller's list is extended and
        // returned rather than copied.
        var externalRelationships = await Storage.GetExternalRelationships(Host.RecordType).ConfigureAwait(false);
        foreach (var relationship in externalRelationships)
        {
            var row = new ExternalRelationshipViewModel(Host, relationship);
            await row.Load().ConfigureAwait(false);
            traits.Add(row);
        }

        return traits;
    }

    protected internal async ValueTask Update()
    {
        // First update builds the list; only Relationships then goes on to reconcile, so external
        // relationships are added.
        if (_traitList is null)
        {
            // On this first pass the list is freshly built from the filtered host traits, so only
            // the Relationships tab still has external rows to add.
            _traitList = CreateObservableList();
            OnPropertyChanged(nameof(RecordTypeTraits));
            if (_traitList is null || Key is not EditRecordTypeViewModel.Tabs.Relationships)
            {
                return;
            }
        }

        // Index of the next slot in the list to fill while walking the host's traits.
        var index = 0;
        
        var allTraits = Host.AllRecordTypeTraits.ToList();
        // With no host traits, every row is unsubscribed and dropped; on Relationships, external
        // rows may still be added below.
        if (allTraits.Count == 0)
        {
            foreach (var trait in _traitList)
            {
                trait.PropertyChanged -= OnRecordTypeTraitPropertyChanged;
            }
            _traitList.Clear();
        }

        if (Key is EditRecordTypeViewModel.Tabs.Relationships)
        {
            // Awaited before the lock, because C# forbids await inside a lock body; the external
            // rows end up after the host's own traits.
            allTraits = await AddExternalRelationships(allTraits);
        }
        
        lock (_traitList)
        {
            foreach (var trait in allTraits)
            {
                // index < _traitList.Count meaning there is an item to replace
                if (ShouldIncludeInTabList(trait))
                {
                    // For example, an old list [A, B, C] and filtered traits [A, D] give: slot 0
                    // replaced by A, slot 1 replaced by D, index 2, then C removed.
                    if (_traitList.Count == index)
                    {
                        _traitList.Add(trait);
                    }
                    else
                    {
                        _traitList[index].PropertyChanged -= OnRecordTypeTraitPropertyChanged;
                        _traitList[index] = trait;
                    }
                    index++;
                    // Subscribing after the unsubscribe above means a row that replaces itself
                    // keeps exactly one handler.
                    trait.PropertyChanged += OnRecordTypeTraitPropertyChanged;
                }
            }

            // If _traitList is too long, remove the extra items
            while (index < _traitList.Count)
            {
                _traitList.RemoveAt(index);
            }
        }

        // Goes through the public wrapper so the list and emptiness bindings refresh.
        RaisePropertyChanged(nameof(RecordTypeTraits));
        RaisePropertyChanged(nameof(HasItems));
    }

    /// <summary>
    /// Relationships parses as (non-subsection link) OR subsection, so subsections appear on both
    /// the Tabs and Relationships tabs; any other key throws.
    /// </summary>
    private bool ShouldIncludeInTabList(RecordTypeTraitItemViewModel f) => Key switch
    {
        EditRecordTypeViewModel.Tabs.Fields => f is { IsSubsection: false, IsFormCondition: false },
        EditRecordTypeViewModel.Tabs.Relationships => !f.IsSubsection && f.Trait?.DataType == DataType.Link || f.IsSubsection,
        EditRecordTypeViewModel.Tabs.Conditions => f.IsFormCondition,
        EditRecordTypeViewModel.Tabs.Tabs => f.IsSubsection,
        _ => throw new ArgumentOutOfRangeException()
    };
    
    private IEnumerable<RecordTypeTraitItemViewModel>? GetRecordTypeTraits()
    {
        var allRecordTypeTraits = Host.AllRecordTypeTraits;
        // Returns null when the host has no traits; otherwise a deferred query that filters each
        // time it is enumerated.
        return allRecordTypeTraits?.Where(ShouldIncludeInTabList);
    }

    public async Task<bool> OnItemClick(RecordTypeTraitItemViewModel clicked)
    {
        // Only the Fields tab opens the editor on click and reports true; the other known tabs
        // return false without acting, and unknown keys throw.
        switch (Key)
        {
            case EditRecordTypeViewModel.Tabs.Fields:
                await clicked.EditRecordTypeTrait();
                return true;
            case EditRecordTypeViewModel.Tabs.Relationships:
            case EditRecordTypeViewModel.Tabs.Conditions:
            case EditRecordTypeViewModel.Tabs.Tabs:
                return false;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Public entry point to the protected OnPropertyChanged, used by Update and available to other
    /// callers.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
