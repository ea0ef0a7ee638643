/*
 * Lets the user reorder offline reference layers and saves the resulting z indices when the screen
 * closes. On appearing, the layers from the message are listed with the highest z index first. The
 * user selects a layer and moves it one step with the up or down menu item. After each move every
 * layer is renumbered from its list position. On disappearing, only layers whose new z index
 * differs from their stored metadata are written through the reference layer manager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel.Map;

public class SortReferenceLayersViewModel : ScreenViewModel<SortReferenceLayersMessage>
{
    private readonly IReferenceLayerManager _referenceLayerManager;
    private ObservableCollection<OfflineLayerOption> _layers;
    private OfflineLayerOption _selectedLayer;
    private AsyncRelayCommand _closeCommand;
    private RelayCommand<OfflineLayerOption> _selectItemCommand;
    private List<MenuItem> _selectedItemOptions;
    /// <summary>
    /// Both menu items call Move, which decides the direction by comparing the clicked item against
    /// these references.
    /// </summary>
    private readonly MenuItem _upButton;
    private readonly MenuItem _downButton;

    /// <inheritdoc />
    public SortReferenceLayersViewModel(IReferenceLayerManager referenceLayerManager, ILogger logger)
        : base(logger)
    {
        _referenceLayerManager = referenceLayerManager;
        _upButton = new(Move, StringResources.Map_UpAction, AppIcon.ArrowDropUp);
        _downButton = new(Move, StringResources.Map_DownAction, AppIcon.ArrowDropDown);
        SelectedItemOptions = new()
        {
            _upButton, _downButton
        };
    }

    public ObservableCollection<OfflineLayerOption> Layers
    {
        get => _layers;
        set => SetProperty(ref _layers, value);
    }

    public OfflineLayerOption SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            if (SetProperty(ref _selectedLayer, value))
            {
                OnPropertyChanged(nameof(HasSelectedItems));
            }
        }
    }

    public List<MenuItem> SelectedItemOptions
    {
        get => _selectedItemOptions;
        set => SetProperty(ref _selectedItemOptions, value);
    }

    public bool HasSelectedItems => SelectedLayer != null;

    public ICommand SelectItemCommand => _selectItemCommand ??= new RelayCommand<OfflineLayerOption>(SelectItem);

    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    /// <inheritdoc />
    public override async Task OnAppeared(SortReferenceLayersMessage message)
    {
        ObservableCollection<OfflineLayerOption> layerObservable = new();
        // Descending order puts the topmost layer at index 0, which matches the numbering used in
        // UpdateZIndexes.
        foreach (OfflineLayerOption o in message.Layers.OrderByDescending(x => x.ZIndex))
        {
            layerObservable.Add(o);
        }
        Layers = layerObservable;
        await base.OnAppeared(message);
    }

    /// <inheritdoc />
    public override async Task OnDisappeared(SortReferenceLayersMessage message)
    {
        Logger.LogInformation("Saving updated layer z indices to storage");

        foreach (OfflineLayerOption o in Layers)
        {
            var currentIndex = o.Layer.MetaData.ZIndex;

            if (currentIndex != o.ZIndex)
            {
                // Saves a copy of the stored metadata that carries the new z index; each save is
                // awaited before the next layer is checked.
                var metaData = o.Layer.MetaData with { ZIndex = o.ZIndex };
                await this._referenceLayerManager.SaveReferenceLayerSetting(metaData);
            }
        }

        await base.OnDisappeared(message);
    }

    private void Move(MenuItem item)
    {
        // Move relies on SelectedLayer being an item of Layers. The target index is clamped, so
        // moving the first item up or the last item down moves nothing, though the renumbering
        // still runs.
        var currentIndex = Layers.IndexOf(SelectedLayer);
        var newIndex = item == _upButton ? Math.Max(Layers.IndexOf(SelectedLayer) - 1, 0) : Math.Min(Layers.IndexOf(SelectedLayer) + 1, Layers.Count - 1);
        Logger.LogDebug($"Moving layer: {SelectedLayer.LayerName} from z index: {currentIndex} to {newIndex}");
        Layers.Move(currentIndex, newIndex);
        UpdateZIndexes();
    }

    private void UpdateZIndexes()
    {
        Logger.LogInformation("Updating layer Z indices");

        // The top item gets Count and each later item one less, so three layers get 3, 2, 1.
        // Earlier values are not kept: z indices such as 10, 5, 2 become 3, 2, 1 after any move,
        // and all three are then saved on close.
        var index = Layers.Count;
        foreach (OfflineLayerOption l in Layers)
        {
            l.ZIndex = index;
            index--;
        }
    }

    private void SelectItem(OfflineLayerOption item)
    {
        SelectedLayer = item;
    }

    private Task Close()
    {
        return Message.TryHide();
    }
}
