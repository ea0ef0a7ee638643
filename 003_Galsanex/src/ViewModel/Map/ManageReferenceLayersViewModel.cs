/*
 * Builds a sorted, UI-bound list of reference layer menu items from two sources: offline layers,
 * and connected metadata entries that have a blob key and share no file name with any offline
 * layer. The pipeline is built on the first OnAppearing call and tied to this view model through
 * DisposeWith. Each change batch updates HasReferenceLayers. Commands close the screen, switch to
 * basemap download options or import a layer into the message's map.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.ViewModel.Map;

public class ManageReferenceLayersViewModel(IProjectStorage projectStorage, IApplication app, IReferenceLayerManager referenceLayerManager, ILogger<ManageReferenceLayersViewModel> logger) : ScreenViewModel<ManageReferenceLayersMessage>(logger)
{
    public IComparer<ReferenceLayerMenuItem> ReferenceLayerComparer { get; } = new ReferenceLayerComparison();
    
    public class ReferenceLayerComparison : IComparer<ReferenceLayerMenuItem>
    {
        public int Compare(ReferenceLayerMenuItem? x, ReferenceLayerMenuItem? y)
        {
            // Items are ordered case-insensitively by Text, so "alpha" sorts before "Beta". A null
            // on either side throws instead of being ordered.
            if (x == null || y == null) throw new ArgumentException("Cannot compare null values.");
            return string.Compare(x.Text, y.Text, StringComparison.OrdinalIgnoreCase);
        }
    }

    public override async Task OnAppearing(ManageReferenceLayersMessage message)
    {
        // Later appearances reuse the existing pipeline and only forward to the base call.
        if (_subscription == null)
        {
            var connectedCache = await ReferenceLayerManager.GetReferenceLayerMetaDataObservableCache();
            var offlineLayers = ReferenceLayerManager.MapLayerService.OfflineLayers;
            // AutoRefreshOnObservable re-runs the filter whenever the offline set changes.
            // Metadata for "roads.tpk" stays hidden while an offline layer named "roads.tpk"
            // exists, and reappears once that layer is removed. TransformOnRefresh rebuilds the
            // item on each refresh.
            var metaDataObservable = connectedCache.Connect()
                .AutoRefreshOnObservable(_ => offlineLayers.Connect())
                .Filter(x => x.BlobKey != null && offlineLayers.Items.All(y => y.Path.Name != x.FileName))
                .TransformAsync(async metaData =>
                {
                    // IsOfflineOnly is read when the item is created. Each item is loaded before
                    // it is emitted.
                    var menuItem = new ReferenceLayerMenuItem(this, metaData.FileName, metaData, GetFileIcon(metaData.FileName), _storage.IsOfflineOnly).DisposeWith(this);
                    await menuItem.Load();
                    return menuItem;
                }, new TransformAsyncOptions { TransformOnRefresh = true });
            
            var offlineLayerObservable = offlineLayers
                .Connect()
                .TransformAsync(async offlineLayer =>
                {
                    var menuItem = new ReferenceLayerMenuItem(this, offlineLayer.Path.Name, offlineLayer, GetFileIcon(offlineLayer.Path.Name), _storage.IsOfflineOnly).DisposeWith(this);
                    await menuItem.Load();
                    return menuItem;
                }, new TransformAsyncOptions { TransformOnRefresh = true });
            
            // Both streams feed one collection. Changes move to the UI through App before
            // SortAndBind updates the bound list.
            _subscription = Observable.Merge(metaDataObservable, offlineLayerObservable)
                .ObserveOnUI(App)
                .SortAndBind(out _referenceLayers, ReferenceLayerComparer)
                .Subscribe(_ =>
                {
                    // This runs after every change batch, so the flag turns false again once the
                    // list empties.
                    HasReferenceLayers = ReferenceLayers?.Count > 0;
                    OnPropertyChanged(nameof(ReferenceLayers));
                });
            _subscription.DisposeWith(this);
        }
        await base.OnAppearing(message);
    }

    /// <summary>
    /// Only the extension matters, so "roads.tpk" is mapped through ".tpk".
    /// </summary>
    private static AppIcon GetFileIcon(string fileName) => Path.GetExtension(fileName).ToFileFormats().ToIcon();
    
    public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);
    private AsyncRelayCommand? _closeCommand;
    
    private Task Close() => Message.TryHide();
    
    internal readonly IApplication App = app;
    internal readonly IReferenceLayerManager ReferenceLayerManager = referenceLayerManager;
    private readonly IProjectStorage _storage = projectStorage;

    public bool HasReferenceLayers
    {
        get => _hasReferenceLayers;
        set => SetProperty(ref _hasReferenceLayers, value);
    }

    public AsyncRelayCommand NewOfflineMapCommand => _newOfflineMapCommand ??= new AsyncRelayCommand(ShowMapRegionDownload);
    
    private async Task ShowMapRegionDownload()
    {
        // Message is captured once so every later step uses the same instance. This screen hides
        // first, then the layer selector if one is showing, and then the download options open.
        var message = Message;
        if (message is not null)
        {
            await message.TryHide().ConfigureAwait(false);
            if (message.Map is not null)
            {
                if (message.Map.LayerSelectorMessage is MapLayerSelectorMessage map) await map.TryHide().ConfigureAwait(false);
                await message.Map.ShowBasemapDownloadOptions().ConfigureAwait(false);
            }
        }
    }

    public AsyncRelayCommand ImportReferenceLayerCommand => _importReferenceLayerCommand ??= new AsyncRelayCommand(ImportReferenceLayer);
    
    private async Task ImportReferenceLayer()
    {
        // Without a map the import is skipped and only an error is logged.
        if (Message?.Map != null)
        {
            var map = Message.Map;
            await ReferenceLayerManager.ImportReferenceLayer(map);
        }
        else
        {
            Logger.LogError("Failed to find map to import reference layer to");
        }
    }

    /// <summary>
    /// This is null until OnAppearing has built the pipeline.
    /// </summary>
    public ReadOnlyObservableCollection<ReferenceLayerMenuItem> ReferenceLayers => _referenceLayers;
    private ReadOnlyObservableCollection<ReferenceLayerMenuItem>? _referenceLayers;
    private IDisposable? _subscription;
    private AsyncRelayCommand? _newOfflineMapCommand;
    private AsyncRelayCommand? _importReferenceLayerCommand;
    private bool _hasReferenceLayers;
}
