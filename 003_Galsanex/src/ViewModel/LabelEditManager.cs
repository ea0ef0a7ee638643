/*
 * Runs an editing session for map label positions. LaunchLabelEditMode turns editing on and
 * selects a geometry. Each geometry selected during the session has its starting label offset
 * recorded once. Saving writes only the moved offsets into record metadata through the map's
 * storage, while cancelling puts the recorded offsets back. Both end the session by turning
 * editing off and clearing the selection. The manager listens to the selected geometry's
 * PropertyChanged, so a deselection made elsewhere also clears SelectedLabelSource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel;

public class LabelEditManager(IEditableMapViewModel map) : ViewModelBase
{
    private RelayCommand _cancelLabelEditsCommand;
    private bool _isLabelEditEnabled;
    /// <summary>
    /// Starting offset for each geometry touched this session. The first value recorded wins, so
    /// selecting a geometry again keeps its true original and not an edited offset.
    /// </summary>
    private readonly Dictionary<ScreenGeometryViewModel, LabelOffsetData> _originalOffsets = [];
    private RelayCommand _saveLabelEditsCommand;
    private ScreenGeometryViewModel _selectedLabelSource;

    public IEditableMapViewModel Map { get; } = map;

    public bool IsLabelEditEnabled
    {
        get => _isLabelEditEnabled;
        set
        {
            if (SetProperty(ref _isLabelEditEnabled, value))
            {
                IsLabelEditChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public ScreenGeometryViewModel SelectedLabelSource
    {
        get => _selectedLabelSource;
        set
        {
            var previous = _selectedLabelSource;
            if (SetProperty(ref _selectedLabelSource, value))
            {
                OnSelectedLabelSourceChanged(previous, value);
            }
            else if (value is { IsLabelSelected: false })
            {
                OnSelectedLabelSourceChanged(previous, value);
            }
        }
    }

    public RelayCommand CancelLabelEditsCommand => _cancelLabelEditsCommand ??= new RelayCommand(CancelLabelEdits);
    public RelayCommand SaveLabelEditsCommand => _saveLabelEditsCommand ??= new RelayCommand(SaveLabelEdits);

    public event EventHandler IsLabelEditChanged;

    private async void SaveLabelEdits()
    {          
        // Ending the session first clears the selection, which unsubscribes from the last geometry
        // before any offsets are read.
        IsLabelEditEnabled = false;
        SelectedLabelSource = null;

        Map.Logger.LogInformation("Saving label geometry edits");

        var count = 0;
        // Taken and cleared before any write is awaited, so a session started meanwhile keeps its
        // own originals.
        var edits = new List<KeyValuePair<ScreenGeometryViewModel, LabelOffsetData>>(_originalOffsets);
        _originalOffsets.Clear();
        foreach (var e in edits)
        {
            // An offset equal to its recorded original was not moved, so it is neither written nor
            // counted.
            if (e.Value == e.Key.LabelOffset) { continue; }

            // A record geometry saves to its own record and a separate label geometry saves to its
            // parent's record. Any other kind is logged and left unsaved.
            if (e.Key is RecordScreenGeometry { Data: var record })
            {
                var offset = e.Key.LabelOffset;
                await UpdateLabelOffset(record, offset);
                ++count;
            }
            else if (e.Key is RecordLabelGeometry labelGeometry)
            {
                var r = labelGeometry.Parent.Data;
                await UpdateLabelOffset(r, e.Key.LabelOffset);
                ++count;
            }
            else
            {
                Map.Logger.LogWarning($"Failed to save label geometry edit on {e.Key.Label}");
                Map.Logger.LogError($"Unsupported label geometry edit {e.Key.GetType().Name}");
            }
        }

        Map.Logger.LogInformation($"Saved {count} label geometry edits");
    }

    private async Task UpdateLabelOffset(Record record, LabelOffsetData newOffset)
    {
        // Builds a new record whose metadata carries the offset. If the record has no metadata,
        // empty metadata is created first.
        record = record with
        {
            MetaData = (record.MetaData ?? new RecordMetaData()) with
            {
                LabelOffset = newOffset
            }
        };

        await Map.Storage.Update(record);
    }

    public void CancelLabelEdits()
    {
        IsLabelEditEnabled = false;
        SelectedLabelSource = null;

        Map.Logger.LogInformation($"Cancelling {_originalOffsets.Count} label geometry edits");
            
        // Every recorded original is restored, including those whose offsets never changed, and
        // the record is then dropped.
        foreach (var e in _originalOffsets)
        {
            e.Key.LabelOffset = e.Value;
        }

        _originalOffsets.Clear();
    }

    private void OnSelectedLabelSourceChanged(ScreenGeometryViewModel previous, ScreenGeometryViewModel value)
    {
        if (previous is not null)
        {
            // Unsubscribe before clearing IsLabelSelected. Otherwise that change would reach
            // OnSelectedLabelPropertyChanged and null the selection again in the middle of the
            // switch.
            previous.PropertyChanged -= OnSelectedLabelPropertyChanged;
            previous.IsLabelSelected = false;
            if (previous.HasLabelGeometry)
            {
                var previousLabel = previous.GetLabelGeometryViewModel();
                if (previousLabel is not null)
                {
                    previousLabel.IsLabelSelected = false;
                }
            }
        }

        if (value is not null)
        {
            value.IsLabelSelected = true;
            value.IsLabelVisible = true;
            if (value.HasLabelGeometry)
            {
                var label = value.GetLabelGeometryViewModel();
                if (label is not null)
                {
                    label.IsLabelVisible = true;
                    label.IsLabelSelected = true;
                    // When the source has a separate label geometry, that label's offset is
                    // recorded instead of the source's own, as the check below also shows.
                    if (!_originalOffsets.ContainsKey(label))
                    {
                        _originalOffsets.Add(label, label.LabelOffset);
                    }
                }
            }

            if (!_originalOffsets.ContainsKey(value) && !value.HasLabelGeometry)
            {
                _originalOffsets.Add(value, value.LabelOffset);
            }

            value.PropertyChanged += OnSelectedLabelPropertyChanged;
        }
    }

    private void OnSelectedLabelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName.Equals(nameof(ScreenGeometryViewModel.IsLabelSelected)))
        {
            // Reacts only when the current selection reports itself deselected. It then clears
            // SelectedLabelSource, which unsubscribes from that geometry.
            if (SelectedLabelSource is { IsLabelSelected: false })
            {
                SelectedLabelSource = null;
            }
        }
    }

    public void LaunchLabelEditMode(ScreenGeometryViewModel source)
    {
        IsLabelEditEnabled = true;
        SelectedLabelSource = source;
        // clear selections
        Map.SelectedRecord = null;
    }
}
