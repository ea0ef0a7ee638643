using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Galsanex.Services;
using Galsanex.ViewModel.Filtering;
using System.Linq;
using Galsanex.Properties;
using System.Collections.ObjectModel;
using System.IO;
using Galsanex.ViewModel;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using DorneBex.Core; using Galsanex.Ioc;
using System.Reactive.Concurrency;

namespace Galsanex.ViewModel.Map;
public class OfflineLayerCategoryOption : MapLayerOption
{
    private readonly Func<Task> _addNew;
    private readonly IReferenceLayerManager _referenceLayerManager;
    private IDisposable? _layersSubscription;
    private ObservableCollection<CascadingSelectionItem> _childrenObservableCollection;
    private SortLayerCascadingSelectionItem? _orderLayersSelectionItem;

    /// <summary>
    /// Initializes an instance of <see cref="OfflineLayerCategoryOption"/>.
    /// </summary>
    /// <param name="addNew">
    /// A <see cref="Func{Task}"/> to invoke when the Manage Reference Layers option is selected.
    /// </param>
    /// <param name="map">
    /// The <see cref="IMapViewModel"/> .
    /// </param>
    /// <param name="host">
    /// The parent <see cref="ICascadingSelectionHost"/>.
    /// </param>
    public OfflineLayerCategoryOption(Func<Task> addNew, ISelectableLayerMapViewModel map, ICascadingSelectionHost host, IReferenceLayerManager referenceLayerManager)
        : base(map, host, StringResources.OfflineLayers, MapLayerType.Offline)
    {
        _addNew = addNew ?? throw new ArgumentNullException(nameof(addNew));
        _referenceLayerManager = referenceLayerManager;

        IsSelectable = false;
        IsGroup = true;
    }

    /// <summary>
    /// Releases any resources used by the instance of <see cref="MapLayerOption"/>.
    /// </summary>
    /// <param name="disposing">
    /// A <see cref="bool"/> value indicating whether this instance is currently being disposed.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        _layersSubscription?.Dispose();
    }

    /// <summary>
    /// Called when a <see cref="CascadingSelectionItem.IsSelected"/> value has changed,
    /// informing child items to update their state appropriately.
    /// </summary>
    /// <param name="value">
    /// A new value for the <see cref="CascadingSelectionItem.IsSelected"/> property.
    /// </param>
    /// <param name="originator">
    /// The <see cref="CascadingSelectionItem"/> that initiated changes on the
    /// children of the current instance. Or null if initiated by the current
    /// instance.
    /// </param>
    /// <param name="child">
    /// The child for which to cascade selection state.
    /// </param>
    /// <returns>A <see cref="Task"/> object with no value.</returns>
    protected override Task OnCascadeChildSelectionState(bool value, CascadingSelectionItem originator, CascadingSelectionItem child)
    {
        Logger.LogDebug($"Parent selection state doesn't need to cascade to children.");
        return Task.CompletedTask;
    }

    public async Task Load()
    {
        _childrenObservableCollection = [];

        // Items are keyed by Text, so two fixed items with the same text would replace each other
        // in this cache.
        SourceCache<CascadingSelectionItem, string> sortableItemsCache = new(i => i.Text);
        sortableItemsCache.AddOrUpdate(new CascadingSelectionItem(_ => _addNew(), Host, StringResources.ManageReferenceLayers, AppIcon.Add, "#5f5f5f"){ IsSelectable = false});

        // The Order Layers item is only created off Windows. On Windows it stays null, so
        // UpdateOrderLayersVisibility does nothing there.
        if (_referenceLayerManager.App.Platform != ApplicationPlatform.Windows)
        {
            _orderLayersSelectionItem = new SortLayerCascadingSelectionItem(async _ => await ShowSortLayersMenu(), Host, StringResources.Map_OrderLayers, AppIcon.Sorter, "#5f5f5f") { IsSelectable = false };
            sortableItemsCache.AddOrUpdate(_orderLayersSelectionItem);
        }

        IObservableCache<OfflineLayer, string> offlineLayers = _referenceLayerManager.MapLayerService.OfflineLayers;
        IObservable<IChangeSet<CascadingSelectionItem, string>> dynamicOfflineLayers =
            offlineLayers.Connect()
            .TransformAsync(async layer =>
            {
                // Reference layer manager takes some time to populate. We also need to update
                // an existing project setting layer.

                IReadOnlyList<OfflineReferenceLayerMetaData> metaDataCollection = await _referenceLayerManager.GetReferenceLayerMetaData();
                // Metadata is matched to a local layer by file name only. Null means the reference
                // layer manager has no entry for this file.
                OfflineReferenceLayerMetaData? metaData = metaDataCollection.FirstOrDefault(s => s.FileName == layer.Path.Name);

                AppIcon iconType = await DetermineAppIcon(layer, metaData);

                // The local hash is read again here only to log the mismatch. A file that is in
                // use is logged as a warning and does not stop the transform.
                if (iconType == AppIcon.Reload)
                {
                    try
                    {
                        string localHash = await layer.GetFileHash();
                        Logger.LogDebug($"Local Hash '{localHash}' does not match existing hash '{metaData?.Hash}'");
                    }
                    catch (FileConnectionAccessException e)
                    {
                        Logger.LogWarning(e, $"Could not hash reference layer '{layer.FileName}'; it is in use");
                    }
                }

                // An option that is already selected on the map is reused and only its icon is
                // refreshed, so its state is kept and no second option is created for the same
                // layer.
                OfflineLayerOption? existingOption = Map.SelectedOfflineLayers?.FirstOrDefault(l => l.Layer == layer);
                if (existingOption is not null)
                {
                    // The icon is set on the UI thread because the existing option may already be
                    // bound.
                    await App.InvokeOnUIAsync(() => existingOption.LayerStatusIcon = iconType);
                    return existingOption;
                }

                return new OfflineLayerOption(
                    _referenceLayerManager.MapLayerService,
                    Map,
                    Host,
                    layer,
                    iconType)
                .DisposeWith(this);
            })
            .Cast<OfflineLayerOption, string, CascadingSelectionItem>(o => o); // cast to base type

        IObservableCache<OfflineReferenceLayerMetaData, string> metaDataCache = await _referenceLayerManager.GetReferenceLayerMetaDataObservableCache();
        IObservable<IChangeSet<CascadingSelectionItem, string>> downloadableLayers =
            metaDataCache.Connect()
            .AutoRefreshOnObservable(_ => offlineLayers.Connect(), null)
            .Filter(x => x.BlobKey != null && offlineLayers.Items.All(y => y.Path.Name != x.FileName), true)
            .Transform(metaData =>
            {
                AppIcon icon = metaData.SyncStatus == ReferenceLayerSyncStatus.Download ? AppIcon.Download : AppIcon.CloudDownload;
                return new ProjectSettingReferenceLayerOption(Map, Host, Path.GetFileNameWithoutExtension(metaData.FileName), metaData, DownloadAction, icon).DisposeWith(this);
            })
            .Cast<ProjectSettingReferenceLayerOption, string, CascadingSelectionItem>(o => o);

        IComparer<CascadingSelectionItem> comparer;
        if (App.Platform == ApplicationPlatform.Windows)
        {
            // Windows order: the Manage and Order Layers items come first, then selected layers
            // ahead of unselected ones, then selected layers by ZIndex from highest to lowest,
            // then by text. Unselected layers all get int.MinValue, so for them only the text
            // decides the order.
            comparer =
                NaturalSortExpressionComparer<CascadingSelectionItem>
                .Descending(s => s.GetType().Name == nameof(CascadingSelectionItem) || s.GetType().Name == nameof(SortLayerCascadingSelectionItem))
                .ThenByDescending(s => s.IsSelected)
                .ThenByDescending(s => s.IsSelected.GetValueOrDefault() is false ? int.MinValue : (s as OfflineLayerOption)?.ZIndex ?? int.MinValue)
                .ThenByAscending(l => l.Text);
        }
        else
        {
            // Other platforms keep the action items first and then sort only by text; drawing
            // order is set through the Order Layers dialog instead.
            comparer =
                NaturalSortExpressionComparer<CascadingSelectionItem>
                .Descending(s => s.GetType().Name == nameof(CascadingSelectionItem) || s.GetType().Name == nameof(SortLayerCascadingSelectionItem))
                .ThenByAscending(l => l.Text);
        }

        // Bind them to observable collections with sorting and manual invocation of updates
        _layersSubscription =
            Observable.Merge(Observable.Merge(sortableItemsCache.Connect(), dynamicOfflineLayers), downloadableLayers)
            .ObserveOnUI(Host.App)
            .AutoRefresh() // since we are watching multiple collections for changes, we won't always get an update
            .SortAndBind(_childrenObservableCollection, comparer)
            .Subscribe(a => UpdateOrderLayersVisibility())
            .DisposeWith(this);

        // The list is filled on the UI thread, so it is handed on there too: SetChildren copies it.
        await App.InvokeOnUIAsync(() => SetChildren(_childrenObservableCollection)).ConfigureAwait(false);
    }

    private void UpdateOrderLayersVisibility()
    {
        if (_orderLayersSelectionItem is not null)
        {
            // Counts selected OfflineLayerOption children. Sorting is only offered when at least
            // two are selected, since one layer has nothing to reorder against.
            var onlineLayerCount = _childrenObservableCollection.OfType<OfflineLayerOption>().Count(x => x.IsSelected is true);

            _orderLayersSelectionItem.CanSortLayers = onlineLayerCount > 1;
        }
    }

    public static async Task<AppIcon> DetermineAppIcon(OfflineLayer layer, OfflineReferenceLayerMetaData? metaData)
    {
        string fileHash;
        try
        {
            // A file that is in use gives None ("unknown") rather than a wrong up-to-date or
            // needs-update state.
            fileHash = await layer.GetFileHash();
        }
        catch (FileConnectionAccessException e)
        {
            // if we are unable to load the hash we can't say it
            // is either up to date or needs to be updated.
            return AppIcon.None;
        }

        // if there is no meta data, then the layer has been added to the project 
        // but was not found in Reference Layer Manager.
        if (metaData is null)
            return AppIcon.BulletListCircle;

        // This layer was loaded already. Can we tell if the file has changed?
        return string.Equals(fileHash, metaData.Hash, StringComparison.OrdinalIgnoreCase) is false
            && metaData.SyncStatus != ReferenceLayerSyncStatus.Download
            ? AppIcon.Reload
            : AppIcon.None;
    }

    public async Task UpdateLayerSortOrder()
    {
        Logger.LogInformation("Saving updated reference layer sort order");
        var selectedOnlineLayers = Children.OfType<OfflineLayerOption>().Where(x => x.IsSelected is true).ToList();
        // Selected layers get ZIndex values from Count down to 1, in the order they appear in
        // Children. For example, with three selected layers the first gets 3 and the last gets 1.
        var zIndex = selectedOnlineLayers.Count;

        foreach (var layer in selectedOnlineLayers) {
            if (layer is null)
                continue;

            // ensure we only update if needed
            if (layer.IsSelected is false)
                continue;

            // A layer whose ZIndex already matches is not saved again, but zIndex is still
            // decremented so the layers after it keep their positions.
            if (layer.ZIndex == zIndex)
            {
                zIndex--;
                continue;
            }

            layer.ZIndex = zIndex;

            // Metadata is loaded on demand because the `with` copy below needs a non-null
            // MetaData.
            if(layer.Layer.MetaData == null)
            { 
                await layer.Layer.LoadMetaData(_referenceLayerManager);
            }

            OfflineReferenceLayerMetaData referenceLayer = layer.Layer.MetaData with
            {
                ZIndex = layer.ZIndex
            };

            await _referenceLayerManager.SaveReferenceLayerSetting(referenceLayer);

            zIndex--;
        }
    }

    private async Task ShowSortLayersMenu()
    {
        var dialog = new SortReferenceLayersMessage(_childrenObservableCollection.OfType<OfflineLayerOption>().Where(x => x.IsSelected is true).ToList());
        await dialog.Show();
    }

    private async Task DownloadAction(ProjectSettingReferenceLayerOption layerOption)
    {
        OfflineReferenceLayerMetaData metaData = layerOption.MetaData;
        ReferenceLayerSyncStateFile syncStateFile = layerOption.MetaData.SyncStateFile;
        // If a download is already running, a toast is shown instead of starting a second one.
        if(syncStateFile.LayerSyncStatus == ReferenceLayerSyncStatus.Download)
        {
            await ToastNotification.Show(string.Format(StringResources.Map_DownloadingInBackgroundFormat, metaData.FileName));
            return;
        }

        CancellationTokenSource cancellationTokenSource = new();

        await UserNotification.Show(
           string.Format(StringResources.Map_DownloadReferenceLayerMessageFormat, metaData.FileName, Environment.NewLine, StorageHelper.GetBytesReadable(metaData.FileSizeInBytes)),
           StringResources.Map_DownloadReferenceLayerTitle,
           severity: NotificationSeverity.Warning,
           priority: NotificationPriority.Required,
           NotificationAction.ForAction(async () =>
           {
               Subject<long> rawProgress = new();
               // Progress reports are sampled every 300 ms, so the UI text is updated at most
               // about three times a second however often Download reports.
               rawProgress.Sample(TimeSpan.FromMilliseconds(300)).SubscribeAsync(OnSyncProgressRecieved);

               Progress<long> progress = new(progress =>
               {
                   rawProgress.OnNext(progress);
               });

               // The token source is never cancelled here, so this download runs until Download
               // returns.
               bool result = await _referenceLayerManager.Download(layerOption.MetaData, referenceLayerMenuItem: null, cancellationTokenSource, progress);
               if (result)
               {
                   // update visual status
                   IsToggled = true;

                   await App.InvokeOnUIAsync(() =>
                   {
                       // assuming the action has been completed we will update the layer icon.
                       var existingLayerOption = _childrenObservableCollection
                       .OfType<OfflineLayerOption>()
                       .FirstOrDefault(option =>
                       {
                           // The finished download is matched to a child by metadata hash, not by
                           // name. Children without loaded metadata never match.
                           if (option.Layer.MetaData is not null)
                           {
                               return option.Layer.MetaData.Hash == layerOption.MetaData?.Hash;
                           }

                           return false;
                       });

                       if (existingLayerOption is not null)
                       {
                           existingLayerOption.AlternateActionIcon = AppIcon.Download;
                       }
                   });
               }

               // Disposing the subject ends the sampled progress stream once Download has
               // returned, whatever the result.
               rawProgress.Dispose();

               async Task OnSyncProgressRecieved(long progress)
               {
                   await Host.App.InvokeOnUIAsync(() =>
                   {
                       // trim to fit
                       var fileName = metaData.FileName.Length > 21 ? metaData.FileName.Substring(0, 18) : metaData.FileName;
                       layerOption.Text = $"{fileName}... {StorageHelper.GetBytesReadable(progress)}/{StorageHelper.GetBytesReadable(metaData.FileSizeInBytes)}";
                   });
               }
           }, StringResources.Map_BeginDownloadAction, autoDismiss: true),
           NotificationAction.NoOp(StringResources.Cancel)
         );
    }
}
