/*
 * Holds one editable row of a filter editor: the user picks a field from the record type's
 * filterable fields, and the row shows a filter control for it. Controls are cached per field, so
 * switching to another field and back keeps earlier edits. The And/Or choice is pushed to every
 * cached control. Deleting goes through the owning editor, and disposing the row disposes every
 * cached control.
 */
using System.Windows.Input;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Filtering;

public class EditableTraitFilterOption : ViewModelBase
{
    private bool _andSelected;
    private TraitFilterControlViewModel _currentFilterControl;
    private AsyncRelayCommand _deleteFilterCommand;
    private readonly Dictionary<RecordTypeTrait, TraitFilterControlViewModel> _fieldToFilterEditor = [];
    private List<MenuItem<RecordTypeTrait>> _selectableTraits;
    private MenuItem<RecordTypeTrait> _selectedTrait;

    /// <summary>
    /// A row offers every filterable field of the editor's record type. With a control, the row
    /// starts on that control's field and keeps the control as that field's editor.
    /// </summary>
    public EditableTraitFilterOption(ITraitFilterEditor filterEditor, TraitFilterControlViewModel? filterControl)
    {
        FilterEditor = filterEditor;
        // The editor-wide MatchAll is the default, and a given control's own choice overrides it
        // below. Fields are set directly here, so no notifications fire and no new control is
        // built for the starting field.
        _andSelected = filterEditor.MatchAll;
        _selectableTraits = filterEditor.RecordTypeFilterGroup.TraitFilterOptions
            .Select(o => new MenuItem<RecordTypeTrait>(null, o.RecordTypeTrait, o.RecordTypeTrait.GetTraitName()))
            .ToList();
        if (filterControl is null) return;

        _andSelected = filterControl.AndSelected;
        _fieldToFilterEditor.Add(filterControl.RecordTypeTrait, filterControl);
        _currentFilterControl = filterControl;
        // If the control's field is not among the offered fields, SelectedTrait stays null while
        // the control is still shown.
        _selectedTrait = _selectableTraits.FirstOrDefault(t => t.Key == filterControl.RecordTypeTrait);
    }

    public ITraitFilterEditor FilterEditor { get; }

    public bool OrSelected
    {
        get => !_andSelected;
        set => AndSelected = !value;
    }

    public bool AndSelected
    {
        get => _andSelected;
        set
        {
            if (SetProperty(ref _andSelected, value))
                OnPropertyChanged(nameof(OrSelected));
            // Runs even when the value did not change, so every cached control is brought in line
            // with the row.
            foreach (KeyValuePair<RecordTypeTrait, TraitFilterControlViewModel> kvp in _fieldToFilterEditor)
                kvp.Value.AndSelected = value;
        }
    }

    public TraitFilterControlViewModel CurrentFilterControl
    {
        get => _currentFilterControl;
        set => SetProperty(ref _currentFilterControl, value);
    }

    public List<MenuItem<RecordTypeTrait>> SelectableTraits
    {
        get => _selectableTraits;
        set => SetProperty(ref _selectableTraits, value);
    }

    public MenuItem<RecordTypeTrait> SelectedTrait
    {
        get => _selectedTrait;
        set
        {
            // The editor switch starts without being awaited, so the setter returns before a new
            // control finishes loading.
            if (SetProperty(ref _selectedTrait, value))
                InvalidateSelectedFieldEditor().SafeFireAndForget();
        }
    }

    /// <summary>
    /// Recomputed on each read, and this class raises no change for it; RaisePropertyChanged
    /// exposes OnPropertyChanged for such cases.
    /// </summary>
    public bool IsLast => FilterEditor?.AppliedFilters.IndexOf(this) == (FilterEditor?.AppliedFilters?.Count - 1);
    public ICommand DeleteFilterCommand => _deleteFilterCommand ?? (_deleteFilterCommand = new AsyncRelayCommand(DeleteFilter));

    private Task DeleteFilter()
    {
        FilterEditor.DeleteFilter(this);
        return Task.CompletedTask;
    }

    private async Task InvalidateSelectedFieldEditor()
    {
        if (SelectedTrait == null)
        {
            CurrentFilterControl = null;
        }
        else if (_fieldToFilterEditor.ContainsKey(SelectedTrait.Key))
        {
            CurrentFilterControl = _fieldToFilterEditor[SelectedTrait.Key];
        }
        else
        {
            TraitFilterControlViewModel editor = FilterEditor.CreateFilterControl(SelectedTrait.Key);
            // A new control is marked unedited and takes the row's And/Or choice. It is cached and
            // shown before Load is awaited, so selecting this field again during loading reuses
            // it.
            editor.IsEdited = false;
            editor.AndSelected = AndSelected;
            _fieldToFilterEditor.Add(SelectedTrait.Key, editor);
            CurrentFilterControl = editor;
            await editor.Load();
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        foreach (KeyValuePair<RecordTypeTrait, TraitFilterControlViewModel> kvp in _fieldToFilterEditor)
            kvp.Value.Dispose();
    }

    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
