/*
 * View model for the settings screen of one offline reference layer. It edits visibility, opacity,
 * X/Y offsets, filter text and vector styles, and steps through sibling layers in the same
 * category. OnAppeared hooks screen-change previews and loads the layer; LoadLayer fills in
 * missing metadata, assigns LayerOption (which resets title, navigation, opacity and offsets) and
 * then loads styles. Most setters write straight onto the shared OfflineLayerOption, and
 * SaveMetaData persists opacity, offsets and styles through the reference layer manager. Desktop
 * saves only on OK and reverts on Close; other platforms save when the screen disappears. Both
 * save before moving to the next or previous layer.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel.Map;

public class ReferenceLayerSettingsViewModel(IReferenceLayerManager referenceLayers, IApplication app, ILoggerFactory loggerFactory)
    : ScreenViewModel<ReferenceLayerSettingsMessage>(loggerFactory)
{
    /// <summary>
    /// Slider percent used when the stored metadata has no opacity. The Opacity setter also treats
    /// it like 0, as a value that does not switch a hidden layer on.
    /// </summary>
    private const int DefaultOpacity = 85;

    private IReferenceLayerManager _referenceLayers = referenceLayers;
    private IApplication _application = app;

    #region Properties

    private OfflineLayerOption _layerOption;
    private ScreenChangeMessage? _overlayedPendingMessage;

    private AsyncRelayCommand? _closeCommand;
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

    private AsyncRelayCommand<FeatureStyleViewModel>? _editStyleCommand;
    public AsyncRelayCommand<FeatureStyleViewModel> EditStyleCommand => _editStyleCommand ??= new AsyncRelayCommand<FeatureStyleViewModel>(EditStyle);

    private AsyncRelayCommand? _editStylesCommand;
    public AsyncRelayCommand EditStylesCommand => _editStylesCommand ??= new AsyncRelayCommand(ShowEditStyles);

    private AsyncRelayCommand? _editGeoreferenceCommand;
    public AsyncRelayCommand EditGeoreferenceCommand => _editGeoreferenceCommand ??= new AsyncRelayCommand(EditGeoreference);

    /// <summary>
    /// Georeferencing needs an image layer that is not a vector tile and has at least three ground
    /// control points in its image metadata.
    /// </summary>
    public bool CanEditGeoreference => Layer?.OfflineType == OfflineType.Image && !IsVectorTile && Layer.MetaData?.ImageMetaData?.GeoreferencingGcps is { Count: >= 3 };

    public FeatureStyleViewModel? SampleStyle => Styles?.FirstOrDefault();
    
    public string? FilterValue
    {
        get => LayerOption?.FilterText;
        set
        {
            if (LayerOption.FilterText != value)
            {
                LayerOption.FilterText = value;
                OnPropertyChanged();
            }

            // Runs even when the text is unchanged, so assigning the same value again re-applies
            // the search on the map.
            MapLayerService.UpdateSearch(Layer, value);
        }
    }

    public bool IsNextVisible => Next is not null;

    public bool IsPreviousVisible => Previous is not null;

    /// <summary>
    /// An explicit vector-tile flag in the metadata wins. When the flag is null, a non-empty
    /// StyleMetaData array counts as a vector tile.
    /// </summary>
    public bool IsVectorTile => Layer?.MetaData?.IsVectorTile ?? (Layer?.MetaData?.StyleMetaData is { Length: > 0 });

    public bool IsVisible
    {
        get => LayerOption?.IsSelected is true;
        set
        {
            if (LayerOption.IsSelected != value)
            {
                LayerOption.IsSelected = value;
                OnPropertyChanged();
                // Showing a vector-tile layer whose styles are not loaded yet starts a background
                // load. If style metadata is still absent, it first waits 200 ms. Failures go to
                // SafeFireAndForget with the logger rather than to the caller.
                if (value && Styles is null && IsVectorTile)
                {
                    Task.Run(async () =>
                    {
                        if (Layer.MetaData?.StyleMetaData is null)
                        {
                            await Task.Delay(200);
                        }

                        await LoadVectorStyles();
                    }).SafeFireAndForget(Logger);
                }
            }
        }
    }

    public OfflineLayer? Layer => LayerOption?.Layer;

    private string? _layerNavigationText;
    public string? LayerNavigationText
    {
        get => _layerNavigationText;
        set => SetProperty(ref _layerNavigationText, value);
    }

    public OfflineLayerOption? LayerOption
    {
        get => _layerOption;
        set
        {
            // Dependent properties are raised only when the option actually changes, after
            // InitializeViewModelFromLayer has refreshed title, navigation, opacity and offsets
            // from the new layer.
            if (SetProperty(ref _layerOption, value))
            {
                InitializeViewModelFromLayer(value);
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(Layer));
                OnPropertyChanged(nameof(IsVectorTile));
                OnPropertyChanged(nameof(CanEditGeoreference));
                OnPropertyChanged(nameof(FilterValue));
            }
        }
    }

    private OfflineLayerOption? _next = null;
    public OfflineLayerOption? Next
    {
        get => _next;
        private set
        {
            if (SetProperty(ref _next, value))
            {
                OnPropertyChanged(nameof(IsNextVisible));
            }
        }
    }

    private AsyncRelayCommand? _nextCommand;
    public AsyncRelayCommand NextCommand => _nextCommand ??= new AsyncRelayCommand(GoNext);

    /// <summary>
    /// Whole percent (0–100) for the slider. The layer option stores the fraction, so 85 becomes
    /// 0.85.
    /// </summary>
    public int Opacity
    {
        get;
        set {
            if (SetProperty(ref field, value))
            {
                var mappedOpacity = value / 100d;
                if (LayerOption is { } option)
                {
                    option.Opacity = mappedOpacity;
                }

                // Moving the slider on a hidden layer makes it visible, unless the new value is
                // the default, 0, or equal to the stored metadata opacity. Example: stored 0.5 and
                // slider set to 60 gives 0.6, which differs, so IsVisible becomes true. Loading a
                // layer assigns the stored value back, so loading alone does not switch it on.
                if (!IsVisible && Opacity != DefaultOpacity && Opacity != 0)
                {
                    var metaDataOpacity = Layer.MetaData?.Opacity;
                    if (!Equals(metaDataOpacity, mappedOpacity))
                    {
                        IsVisible = true;
                    }
                }
            }
        }
    } = DefaultOpacity;

    private OfflineLayerOption? _previous = null;
    public OfflineLayerOption? Previous
    {
        get => _previous;
        private set
        {
            if (SetProperty(ref _previous, value))
            {
                OnPropertyChanged(nameof(IsPreviousVisible));
            }
        }
    }

    private AsyncRelayCommand? _previousCommand;
    public AsyncRelayCommand PreviousCommand => _previousCommand ??= new AsyncRelayCommand(GoPrevious);

    private AsyncRelayCommand? _resetCommand;
    public AsyncRelayCommand ResetCommand => _resetCommand ??= new AsyncRelayCommand(Reset);

    private AsyncRelayCommand? _selectOkCommand;
    public AsyncRelayCommand SelectOkCommand => _selectOkCommand ??= new AsyncRelayCommand(SelectOk);

    private AsyncRelayCommand? _zoomToLayerCommand;
    public AsyncRelayCommand ZoomToLayerCommand => _zoomToLayerCommand ??= new AsyncRelayCommand(ZoomToLayer);

    private Task ZoomToLayer()
    {
        // The layer is switched on first so the zoom to its bounds has something to show.
        if (!IsVisible)
        {
            IsVisible = true;
        }
        
        LayerOption.RaiseZoomToBounds();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Set from the layer type in InitializeViewModelFromLayerMetaData; only image layers show
    /// offset controls.
    /// </summary>
    private bool _showOffsets = true;
    public bool ShowOffsets
    {
        get => _showOffsets;
        set => SetProperty(ref _showOffsets, value);
    }

    private bool _showReset = false;
    public bool ShowReset
    {
        get => _showReset;
        set => SetProperty(ref _showReset, value);
    }

    /// <summary>
    /// Has no change notification of its own. LoadVectorStyles raises Styles and SampleStyle after
    /// replacing the list.
    /// </summary>
    public List<FeatureStyleViewModel>? Styles { get; private set; }

    private string? _title;
    public string? Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private AsyncRelayCommand? _toggleVisibleCommand;
    public AsyncRelayCommand ToggleVisibleCommand => _toggleVisibleCommand ??= new AsyncRelayCommand(ToggleVisible);

    private double _xOffset;
    public double XOffset
    {
        get => _xOffset;
        set
        {
            // The offset in meters is applied to the live layer option at once, then ShowReset is
            // recomputed against the shifted bounds.
            if (SetProperty(ref _xOffset, value))
            {
                LayerOption.XOffsetMeters = value;
                InvalidateReset();
            }
        }
    }

    private double _yOffset;
    public double YOffset
    {
        get => _yOffset;
        set
        {
            if (SetProperty(ref _yOffset, value))
            {
                LayerOption.YOffsetMeters = value;
                InvalidateReset();
            }
        }
    }

    #endregion

    #region Services
    /// <summary>
    /// Read from the manager on each access rather than cached.
    /// </summary>
    private IMapLayerService MapLayerService => _referenceLayers.MapLayerService;

    #endregion

    #region Events

    public override async Task OnAppeared(ReferenceLayerSettingsMessage message)
    {
        // Subscribed before the layer loads so overlays opened during loading are tracked. It is
        // removed again in OnDisappeared.
        ScreenChangerHub.PreviewShowScreenRequested += OnPreviewShowScreen;

        await LoadLayer(message.LayerOption);

        await base.OnAppeared(message);
    }

    public override async Task OnDisappeared(ReferenceLayerSettingsMessage message)
    {
        ScreenChangerHub.PreviewShowScreenRequested -= OnPreviewShowScreen;

        // On desktop, saving happens only through SelectOk, so closing there does not persist
        // edits.
        if (_application.Platform != ApplicationPlatform.Desktop)
        {
            await SaveMetaData();
        }

        await base.OnDisappeared(message);
    }
    
    private async Task ShowEditStyles()
    {
        // With a single style the style editor opens directly. Otherwise the layer edit screen
        // opens, and styles are reloaded after it hides so edits made there show up.
        if (Styles?.Count == 1)
        {
            await EditStyle(Styles[0]);
            return;
        }

        var msg = new EditReferenceLayerMessage(Layer);
        msg.AfterHidden(async _ => await LoadVectorStyles());
        
        await msg.Show();
    }
    
    private async Task GoPrevious()
    {
        if (IsPreviousVisible)
        {
            // The current layer's settings are saved before switching, because LoadLayer replaces
            // the opacity and offset values with those of the next layer.
            await SaveMetaData();
            await LoadLayer(Previous);
        }
    }
    
    private async Task GoNext()
    {
        if (IsNextVisible)
        {
            await SaveMetaData();
            await LoadLayer(Next);
        }
    }

    private async Task LoadLayer(OfflineLayerOption option)
    {
        // Reloading the option already shown is a no-op, which also keeps LayerOption's setter
        // from being bypassed by equal values.
        if (Equals(option, LayerOption))
            return;

        if (option.Layer.MetaData is null)
        {
            try
            {
                // Metadata is loaded only when absent. On failure a toast is shown and the error
                // is logged, but the option is still loaded with whatever metadata it has.
                await option.Layer.LoadMetaData(_referenceLayers);

                OnPropertyChanged(nameof(IsVectorTile));
                OnPropertyChanged(nameof(CanEditGeoreference));
            }
            catch (Exception ex)
            {
                await ToastNotification.ShowError(StringResources.Map_FailedToLoadReferenceLayerSettings);
                Logger.LogError(ex, "Failed to load reference layer metadata");
            }
        }

        // False on the first load from OnAppeared, which skips the visibility refresh below.
        var hadPrevious = LayerOption != null;
        
        LayerOption = option;

        // Load styles
        await LoadVectorStyles().ConfigureAwait(false);

        if (IsVisible && hadPrevious)
        {
            // We updated the meta, so we need to refresh the layer
            var previousFilter = FilterValue;
            // The filter is read before the toggle so it can be applied again to the rebuilt
            // layer.
            IsVisible = false;
            IsVisible = true;

            // Delaying the filter application, fixes an MapSui bug that prevents the new layer from displaying
            if (!string.IsNullOrEmpty(previousFilter))
            {
                Task.Run(async () =>
                {
                    await Task.Delay(100);
                    FilterValue = previousFilter;
                    MapLayerService.RaiseOfflineLayerUpdated(Layer);
                }).SafeFireAndForget(Logger);
            }
        }
    }

    /// <summary>
    /// Stored StyleMetaData is preferred; otherwise the styles come from the map layer service.
    /// Each style is wrapped with the service's sample-image generator. The filter is restored from
    /// the service's active search, falling back to the option's saved text. Non-vector layers
    /// clear both styles and filter, and the filter setter then sends a null search to the service.
    /// </summary>
    private async Task LoadVectorStyles()
    {
        if (IsVectorTile)
        {
            var metaData = Layer.MetaData?.StyleMetaData;
            var styles = metaData ?? (await MapLayerService.GetStylesForLayer(Layer))?.ToArray();
            if (styles is not null)
            {
                Styles = [..styles.Select(x => new FeatureStyleViewModel(x, MapLayerService.GenerateSampleImageFromStyle))];
            }
            else
            {
                Styles = null;
            }

            FilterValue = MapLayerService.GetSearch(Layer) ?? LayerOption.FilterText;
        }
        else
        {
            Styles = null;
            FilterValue = null;
        }

        OnPropertyChanged(nameof(Styles));
        OnPropertyChanged(nameof(SampleStyle));
    }
    
    private async Task EditStyle(FeatureStyleViewModel featureStyleViewModel)
    {
        var msg = new EditReferenceLayerStyleMessage(featureStyleViewModel);
        await msg.Show();
        // When the editor reports a change, the whole style list, not only the edited style, is
        // pushed to the service for this layer.
        msg.AfterHidden(async (m) =>
        {
            if (m.StyleShouldUpdate)
            {
                await MapLayerService.UpdateStylesForOfflineLayer(Layer, Styles.Select(x => x.Style).ToList());
            }
        });
    }

    private void InitializeViewModelFromLayer(OfflineLayerOption layerOption)
    {
        Title = layerOption.LayerName;
        _layerOption = layerOption;
        
        // Next/Previous and the position text are computed only when the option sits under a
        // category option.
        if (layerOption.Parent is OfflineLayerCategoryOption parent)
        {
            InvalidateNextAndPrevious(layerOption, parent);
        }

        InitializeViewModelFromLayerMetaData(Layer);
    }

    /// <summary>
    /// Navigation wraps around among the OfflineLayerOption children of the category. Example with
    /// three siblings at index 0: Previous is siblings[2], Next is siblings[1], and the text is "1
    /// of 3". At index 2, Next wraps to siblings[0]. With two siblings, both point to the other
    /// one. With one sibling both are null and the text is null.
    /// </summary>
    private void InvalidateNextAndPrevious(OfflineLayerOption layerOption, OfflineLayerCategoryOption parent)
    {
        var siblings = parent.Children.OfType<OfflineLayerOption>().ToArray();
        var index = Array.IndexOf(siblings, layerOption);
        void InvalidateNext()
        {
            if (siblings.Length > 1)
            {
                Next = index + 1 >= siblings.Length ? siblings.First() : siblings[index + 1];
            }
            else
            {
                Next = null;
            }
        }
        void InvalidatePrevious()
        {
            if (index > 0)
            {
                Previous = siblings[index - 1];
            }
            else
            {
                if (siblings.Length > 1)
                {
                    Previous = siblings.Last();
                }
                else
                {
                    Previous = null;
                }
            }
        }

        if (index >= 0)
        {
            InvalidatePrevious();
            InvalidateNext();
        }
        else
        {
            // An option not found among the siblings (index -1) gets no navigation at all.
            Previous = Next = null;
        }

        LayerNavigationText = siblings.Length > 1 ? $"{index + 1} of {siblings.Length}" : null;
    }

    private void InitializeViewModelFromLayerMetaData(OfflineLayer layer)
    {
        ShowOffsets = layer.OfflineType == OfflineType.Image;

        // Stored opacity is a fraction from 0 to 1 and the slider works in whole percent, so 0.85
        // becomes 85. It is rounded to the nearest percent, so a saved 57 (0.57) shows as 57 again.
        Opacity = layer.MetaData?.Opacity is not null ? (int)Math.Round(layer.MetaData.Opacity.Value * 100) : DefaultOpacity;

        // Missing metadata, or missing image metadata, gives zero offsets. Assigning them also
        // pushes the zeros onto the layer option.
        if (layer.MetaData is null)
        {
            XOffset = YOffset = 0;
        }
        else
        {
            XOffset = layer.MetaData.ImageMetaData?.XOffsetMeters ?? default;
            YOffset = layer.MetaData.ImageMetaData?.YOffsetMeters ?? default;
        }
    }

    private void InvalidateReset()
    {
        // Reset is offered whenever the offset-shifted bounds differ from the layer's own bounding
        // box.
        var bounds = LayerOption.Layer.GetOffsetBounds(XOffset, YOffset);
        ShowReset = bounds != LayerOption.Layer.BoundingBox;
    }

    /// <summary>
    /// Clears both offsets, makes the layer visible and restores the default opacity only when it
    /// is below 1 percent. Any other opacity is kept.
    /// </summary>
    private Task Reset()
    {
        XOffset = 0;
        YOffset = 0;
        
        if (!IsVisible)
        {
            IsVisible = true;
        }

        if (Opacity < 1)
        {
            Opacity = DefaultOpacity;
        }

        return Task.CompletedTask;
    }

    private Task ToggleVisible()
    {
        IsVisible = !IsVisible;

        return Task.CompletedTask;
    }

    #endregion

    #region Event Handlers
    
    /// <summary>
    /// Edit, color picker, progress and style screens may open on top of this one. The first such
    /// overlay is remembered until it hides. Any other screen request passes through untouched
    /// while an overlay is showing. Otherwise this screen hides first, inside HandleAsync, before
    /// the new screen is shown.
    /// </summary>
    private async void OnPreviewShowScreen(object? sender, PreviewScreenRequestEventArgs e)
    {
        var requestMessage = e.Request.Message;

        if (requestMessage is EditReferenceLayerStyleMessage or ColorPickerMessage or EditReferenceLayerMessage or ProgressMessage)
        {
            // We are overlaying a new message on top of us
            if (_overlayedPendingMessage == null)
            {
                _overlayedPendingMessage = e.Request.Message;
                _overlayedPendingMessage.AfterHidden(_ =>
                {
                    _overlayedPendingMessage = null;
                    return Task.CompletedTask;
                });
            }

            return;
        }
        
        // If we are currently overlayed, leave the request alone
        if (_overlayedPendingMessage?.IsShowing == true)
        {
            return;
        }

        // Allow the replacement message, we just need to hide first
        _overlayedPendingMessage = null;
        await e.HandleAsync(async () =>
        {
            await Message.TryHide();
        });
    }

    private async Task SelectOk()
    {
        // Other platforms persist in OnDisappeared, so saving here as well would repeat the write.
        if (_application.Platform == ApplicationPlatform.Desktop)
        {
            await SaveMetaData();
        }

        await Close();
    }

    private async Task EditGeoreference()
    {
        if (!CanEditGeoreference || Layer is null || LayerOption?.Map is null)
        {
            return;
        }

        // This screen is hidden before the georeference editor takes over with the layer and its
        // map.
        await Message.Hide();
        await _referenceLayers.EditGeoreferenceAsync(Layer, LayerOption.Map);
    }

    private async Task SaveMetaData()
    {
        Logger.LogInformation("Saving layer settings - " + Layer.Name);
        var meta = await _referenceLayers.GetReferenceLayerMetaData();

        // The saved entry is matched by file name. When no entry exists, opacity is 0 and both
        // offsets are zero, nothing is written.
        var referenceLayer = meta?.FirstOrDefault(i => i.FileName == Layer.FileName);
        if (referenceLayer == null && Opacity == 0 && XOffset == 0 && YOffset == 0)
        {
            Logger.LogInformation("No metadata changes to save for " + Layer.Name);
            return;
        }

        // A new entry is built from the layer name, file size and file hash.
        var metaData = referenceLayer ?? new ProjectReferenceLayerMetaData(null, name: Layer.Name,
            fileSize: Layer.FileInfo.Length,
            fileHash: await Layer.GetFileHash());

        ref var metaDataRef = ref metaData;
        {
            // Each `with` builds a modified copy that replaces metaData through the ref. Opacity
            // goes back to a fraction, so 57 becomes 0.57.
            metaDataRef = metaDataRef with { Opacity = Opacity / (double)100 };
            // Offsets are stored only for image layers, when at least one is non-zero or image
            // metadata already exists. Resetting both to zero therefore clears saved offsets.
            if (XOffset != 0 || YOffset != 0 || metaDataRef.ImageMetaData is not null)
            {
                if (Layer.OfflineType == OfflineType.Image)
                {
                    var imageMetaData = metaDataRef.ImageMetaData ?? new ImageLayerMetaData();
                    imageMetaData = imageMetaData with { XOffsetMeters = XOffset, YOffsetMeters = YOffset };
                    metaDataRef = metaDataRef with { ImageMetaData = imageMetaData };
                }
            }

            // Styles are written only for vector tiles whose styles are loaded; otherwise stored
            // styles are carried over unchanged.
            if (Styles is not null && IsVectorTile)
            {
                var styles = Styles.Select(x => x.Style).ToArray();
                metaDataRef = metaDataRef with { StyleMetaData = styles };
            }
        }

        // Writes only when the built metadata differs from the layer's current metadata.
        // Vector-tile layers are then redrawn on the map.
        if (Layer.MetaData != metaData)
        {
            await _referenceLayers.SaveReferenceLayerSetting(metaData);
            if (IsVectorTile)
            {
                MapLayerService.RaiseOfflineLayerUpdated(Layer);
            }
        }
        else
        {
            Logger.LogDebug("Layer metadata has not changed");
        }
    }

    private async Task Close()
    {
        if (_application.Platform == ApplicationPlatform.Desktop)
        {
            // The setters already changed the live layer option, so on desktop the values are
            // re-read from the stored metadata. This undoes unsaved edits before hiding.
            InitializeViewModelFromLayerMetaData(Layer);
        }

        await Message.TryHide();
    }

    #endregion
}
