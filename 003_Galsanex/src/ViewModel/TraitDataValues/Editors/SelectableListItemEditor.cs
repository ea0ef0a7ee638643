/*
 * Edits one entry of a selectable list array of string trait data, pairing the stored value with a
 * resolved list item, a checked flag and display text. On load it resolves the value to a list
 * item through storage; if that fails, it builds a placeholder item from the original trait data's
 * display text and flags the entry as missing. Checking or unchecking goes to the parent array,
 * and unchecking marks the entry for deletion. A commit of a checked, changed entry also updates
 * or inserts its template data record.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.TraitDataValues.Renderers;

#nullable enable

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class SelectableListItemEditor : TraitDataArrayItemEditor<MutableStringTraitData, StringTraitData, string>, ISelectableListItemEditor
{
    private RelayCommand? _checkCommand;
    private bool _isChecked;
    /// <summary>
    /// Null means "not set explicitly", so IsListItemMissing falls back to whether ListItem is
    /// null; once assigned, the stored flag wins.
    /// </summary>
    private bool? _isListItemMissing;
    private SelectListItem? _listItem;

    public SelectableListItemEditor(SelectableListArrayEditor parent, string valueId, bool isChecked) : base(parent, valueId)
    {
        SelectableListArray = parent;
        _isChecked = isChecked;
    }

    public bool IsListItemMissing
    {
        get => _isListItemMissing ?? ListItem is null;
        set => SetProperty(ref _isListItemMissing, value);
    }

    public bool IsMultiSelect => ListOptions?.IsMultiSelect ?? false;

    public SelectListItem? ListItem
    {
        get => _listItem;
        set
        {
            // SetProperty returns false for an equal value, so the notifications and display
            // update run only on a real change; IsListItemMissing and Color are derived from the
            // item, so they are raised here.
            if (SetProperty(ref _listItem, value))
            {
                OnPropertyChanged(nameof(IsListItemMissing));
                DisplayValue = value?.Text;

                if (Value != value?.Id && Value is not null)
                {
                    Logger.LogWarning($"Updating trait data value on {TraitName} from {DisplayValue}:{TraitData.Value} to {value?.Text}:{value?.Id}");
                }

                OnPropertyChanged(nameof(Color));
            }
        }
    }

    public SelectableListArrayEditor SelectableListArray { get; }

    protected SelectListOptions? ListOptions => SelectableListArray.ListOptions;

    public RelayCommand CheckCommand =>
        _checkCommand ??= new RelayCommand(ToggleChecked);

    public bool IsColored => ListOptions?.SupportsColor ?? false;

    public string? Color => ListItem?.Color;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Unchecking passes true to MarkForDelete and checking passes false, then the parent
            // array is told of the new selection state.
            if (SetProperty(ref _isChecked, value))
            {
                MarkForDelete(!value);
                SelectableListArray.OnItemSelectionChanged(this, value);
            }
        }
    }

    public ISelectableListTraitData SelectableParent => SelectableListArray;

    public string? DisplayText => DisplayValue;

    protected override async Task OnLoadAsync()
    {
        await base.OnLoadAsync();

        // The storage lookup runs only when no item was assigned before load and a value exists to
        // look up.
        if (ListItem is null && Value is not null)
        {
            ListItem = await SelectListOptions.LookupListItem(Storage, Value, Trait.Id);
        }

        if (ListItem is not null)
        {
            DisplayValue = ListItem.Text;
        }
        else
        {
            Logger.LogWarning($"Failed to lookup '{Parent.Record?.RecordType.Name ?? RecordTypeTrait?.RecordType.Name}" +
                $" -> {TraitName}' list item reference {TraitData.Value}");

            // The fallback needs a non-empty value and original trait data; Index picks which
            // newline-separated part of the original display text belongs to this entry.
            if (!string.IsNullOrEmpty(Value) && TraitData.Original is not null)
            {
                string? missingText = TraitDataRenderer.GetDisplayValueFromDisplayText(Index, TraitData.Original, "\n");

                DisplayValue = missingText;
                IsListItemMissing = true;

                if (string.IsNullOrEmpty(missingText))
                {
                    Logger.LogError("Failed to perform list item lookup");
                }
                else
                {
                    // The placeholder carries only text, and IsListItemMissing was set to true
                    // explicitly, so the entry still reports missing even though ListItem is now
                    // non-null.
                    ListItem = new SelectListItem(missingText);
                }
            }
        }

        // LoadComplete is raised on every path, including a failed lookup.
        LoadComplete?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? LoadComplete;

    protected internal override bool CommitToTraitData()
    {
        // Without an item the base commit is skipped and false is returned.
        if (ListItem is null)
        {
            Logger.LogError("No List item selected to save");
            return false;
        }

        return base.CommitToTraitData();
    }

    public override async Task Commit()
    {
        await base.Commit();

        // bypasses the normal commit set of being able to ignore empty responses
        // since selected lists items can defer
        if (ListItem is not null &&
            IsChecked &&
            HasChangesAfterLoad)
        {
            var data = new SelectListData(ListItem, Trait);
            TemplateData? entry = await Storage.LookupAsync<TemplateData>(data.Data.Id);

            if (entry is not null)
            {
                // The existing record is copied with only LocalUpdated changed to the current
                // time.
                entry = entry with { LocalUpdated = DateTimeOffset.Now };

                await Storage.Update(entry);
            }
            else
            {
                Logger.LogInformation($"Select list item for {TraitName} with value: {ListItem.Text} ({ListItem.Id}) did not exist previously");
                await Storage.Insert(data.Data);
            }
        }
    }

    /// <summary>
    /// The argument is ignored; the entry counts as empty when it has no item, is unchecked, or
    /// Value is empty.
    /// </summary>
    public override bool IsNullOrEmpty(string? value) =>
        ListItem is null || !IsChecked || string.IsNullOrEmpty(Value);

    protected override void OnDisplayValueChanged(string? previous, string? value)
    {
        base.OnDisplayValueChanged(previous, value);

        // DisplayText mirrors DisplayValue, so bindings on it need their own change notification.
        OnPropertyChanged(nameof(DisplayText));
    }

    /// <summary>
    /// Toggling goes through the IsChecked setter so the delete marking and parent notification
    /// also run.
    /// </summary>
    private void ToggleChecked() => IsChecked = !IsChecked;

    ILogger ITraitDataRenderer.Logger => Logger;
}
