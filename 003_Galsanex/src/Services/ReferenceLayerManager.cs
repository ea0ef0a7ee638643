using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Kernel;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using DorneBex.Core; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage;
using DorneBex.DataSync.IO;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using Galsanex.Data;
using Galsanex.Ioc;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services.Georeferencing;
using Galsanex.Services.Pdf;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
    private readonly ILogger _logger;
    private readonly ILocations _locations;
    private readonly ISynchronizationController _synchronizationController;
    private readonly IProjectManager _storageManager;
    private readonly IFilePickerService _filePickerService;
    private readonly IGeoreferencedImageWriter _georeferencedImageWriter;
    private readonly IMapCoordinateProjector _mapCoordinateProjector;

    private const int PdfRasterizeDpi = 150;
    private const int PdfRasterizeMaxDimension = 5000;

    private GARRINIX.CoordinateSystems.ISpatialReferenceServices SpatialReferenceServices => App.Ioc.Get<GARRINIX.CoordinateSystems.ISpatialReferenceServices>();
    private IPdfRasterizer PdfRasterizer => App.Ioc.Get<IPdfRasterizer>();

    private readonly List<string> _deviceRequestsInPlayForThisDevice = new();
    private readonly SourceCache<OfflineReferenceLayerMetaData, string> _cachedReferenceLayerMetaData = new(data => data.FileName);
    private bool _cacheRequiresInvalidation = true;
    private readonly SemaphoreSlim _cacheUpdateSemaphore = new(1, 1);

    public ReferenceLayerManager(IApplication app, IMapLayerService mapLayerService, ILocations locations, ISynchronizationController synchronizationController,
        Galsanex.Services.IMachineIdProvider machineIdProvider, ILogger logger,
        IProjectManager storageManager, IFilePickerService filePickerService, IGeoreferencedImageWriter georeferencedImageWriter,
        IMapCoordinateProjector mapCoordinateProjector)
    {
        App = app;
        MapLayerService = mapLayerService;
        _locations = locations;
        _synchronizationController = synchronizationController;
        DeviceId = machineIdProvider.GetMachineId();
        _logger = logger;
        _storageManager = storageManager;
        _filePickerService = filePickerService;
        _georeferencedImageWriter = georeferencedImageWriter;
        _mapCoordinateProjector = mapCoordinateProjector;

        _storageManager.ActiveStorageChanged += OnActiveStorageChanged;
        ProjectStorage = ProjectStorageWrapper.Get(storageManager, app);
        ProjectStorage.SyncCompleted += OnProjectSynchronized;
        ProjectStorage.DataChanged += OnProjectDataChanged;
        ProjectStorage.Initialized += OnProjectStorageInitialized;
        InvalidateProjectIdSalt();
    }

    private void InvalidateProjectIdSalt()
    {
        ReferenceLayerSyncStateFile.ProjectIdSalt = ProjectStorage.StorageInfo?.ProjectId?.Length > 6
            ? ProjectStorage.StorageInfo?.ProjectId[1..6]
            : null;
    }

    private void OnActiveStorageChanged(object sender, EventArgs e)
    {
        _cacheRequiresInvalidation = true;
    }

    private void OnProjectStorageInitialized(object sender, EventArgs e)
    {
        _cacheRequiresInvalidation = true;
        if (MapLayerService.OfflineLayers != null)
            foreach (var offlineLayer in MapLayerService.OfflineLayers.Items)
            {
                if (offlineLayer.MetaData != null)
                {
                    _logger.LogDebug("Project has been re-initialized. {Name} metadata must be invalidated", offlineLayer.Name);
                    offlineLayer.ResetMetaData();
                }
            }

        InvalidateProjectIdSalt();
    }

    private void OnProjectSynchronized(object sender, SyncCompletedEventArgs e)
    {
        if (e.TableChanges.ContainsKey("galsanex_setting"))
        {
            _cacheRequiresInvalidation = true;
            e.AddHandlingTask(async () =>
            {
                try
                {
                    App.InvokeOnUI(() => BlobStorageLimitExceeded = false);

                    var setting = await ProjectStorage.GetSetting("general", "general", null);
                    var generalSetting = setting?.GetValue<GeneralSetting>();
                    var total = GeneralSetting.UploadLimitInBytes(generalSetting?.BlobStorageLimit);
                    var used = (await GetReferenceLayerProjectSettings()).Where(m => m.BlobKey != null).Sum(m => m.FileSizeInBytes);
                    if (!total.HasValue)
                    {
                        _logger.LogDebug("Blob Storage Limit Remaining skipped - total limit unknown. Did you sync yet?");
                        return;
                    }

                    App.InvokeOnUI(() => BlobStorageLimitExceeded = total.Value - used < 0);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Blob Storage Limit Remaining catastrophe.");
                }
            }, true);
        }
    }

    public string DeviceId { get; }

    public IMapLayerService MapLayerService { get; }

    protected IProjectStorage ProjectStorage { get; }

    public IApplication App { get; }

    public IBlobStorageClient BlobStorageClient => ProjectStorage.BlobStorageClient;

    public async Task PromptLocalOverwriteWithNewFile(
       ProjectReferenceLayerMetaData metaData,
       OfflineLayer offlineLayer,
       ReferenceLayerMenuItem menuItem,
       CancellationTokenSource tokenSource,
       IProgress<long>? progressHandler)
    {
        await UserNotification.Show(
            message: string.Format(StringResources.ReferenceLayer_DownloadAndReplacePrompt, metaData.FileName),
            caption: StringResources.ReferenceLayer_DownloadAndReplace,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Low,
            actions: new NotificationAction[]
            {
                NotificationAction.ForAction(async () => { await Download(metaData, menuItem, tokenSource, progressHandler); },
                    StringResources.ReferenceLayer_YesDownloadAndReplace, true),
                NotificationAction.NoOp(StringResources.Cancel)
            });
    }

    public async Task DeleteLocalReferenceFile(OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem, ProjectReferenceLayerMetaData metaData = null)
    {
        TryDeleteKeptOriginal(offlineLayer, metaData);
        if (metaData != null)
            if (metaData.BlobKey == null)
            {
                await DeleteReferenceLayerSetting(offlineLayer.Name);
            }
            else
            {
                await ReferenceLayerSyncStateFile.Save(offlineLayer, ReferenceLayerSyncStatus.DisableNotification);
            }

        await MapLayerService.DeleteOfflineLayer(offlineLayer);
    }

    private void TryDeleteKeptOriginal(OfflineLayer offlineLayer, ProjectReferenceLayerMetaData metaData)
    {
        var originalFileName = metaData?.ImageMetaData?.OriginalImageFileName
            ?? offlineLayer?.MetaData?.ImageMetaData?.OriginalImageFileName;
        var directory = offlineLayer?.Path?.FullPath is { } fullPath
            ? System.IO.Path.GetDirectoryName(fullPath)
            : null;
        if (originalFileName == null || directory == null)
        {
            return;
        }

        try
        {
            var originalPath = System.IO.Path.Combine(directory, originalFileName);
            if (System.IO.File.Exists(originalPath))
            {
                System.IO.File.Delete(originalPath);
            }
        }
        catch (System.IO.IOException exception)
        {
            _logger.LogWarning(exception, "Failed to delete the kept original for reference layer {Layer}", offlineLayer?.FileName);
        }
    }

    public async Task<bool> Download(ProjectReferenceLayerMetaData metaData, ReferenceLayerMenuItem menuItem, CancellationTokenSource tokenSource, IProgress<long>? progressHandler)
    {
        using var _ = menuItem?.DeviceBusyDisposable();
        await SetFileStateIconViaMainThread(menuItem, AppIcon.ChevronDown);
        try
        {
            _logger.LogDebug("Downloading reference layer for {FileName}", metaData.FileName);
            var localPath = await ReferenceLayerHelpers.DownloadReferenceLayer(metaData, App, DeviceId, tokenSource, progressHandler, async (weight) =>
            {
                if (weight is not (LayerWeight.SingleFile or LayerWeight.ProjectPackage))
                {
                    return true;
                }

                return await PromptToDownloadLargeFile(weight, metaData, tokenSource, new Progress<long>());
            });
            _logger.LogDebug("Download finished, result is {FilePath}", localPath);

            if (localPath == null)
            {
                return false;
            }

            _logger.LogDebug("Reference layer downloaded, opening layer");
            var newOfflineLayer = OfflineLayer.OpenLayer(localPath, metaData);
            _logger.LogDebug("Layer opened suscessfully, adding to offline layers");
            await AddOrUpdateOfflineLayer(newOfflineLayer);
            await SetFileStateIconViaMainThread(menuItem, AppIcon.CheckCircle);
            return true;
        }
        catch (OperationCanceledException)
        {
            await SetFileStateIconViaMainThread(menuItem, AppIcon.RefreshCcw);
            return false;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to download final blob");
            await SetFileStateIconViaMainThread(menuItem, AppIcon.ExclamationCircle);
            await ShowToastOnUI(new ToastNotification(GetDownloadFailureMessage(exception), null, NotificationSeverity.Error, null, null, NotificationPriority.Low));

            return false;
        }
        finally
        {
            try
            {
                var newTokenSource = new CancellationTokenSource();
                var currentSource = Interlocked.Exchange(ref tokenSource, newTokenSource);
                currentSource.Dispose();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to clean up reference layer");
            }
        }
    }

    internal static string GetDownloadFailureMessage(Exception exception)
    {
        return IsConnectivityFailure(exception)
            ? StringResources.ReferenceLayer_DownloadFailedCheckConnection
            : StringResources.ReferenceLayer_DownloadFailedMessage;
    }

    private static bool IsConnectivityFailure(Exception exception)
    {
        if (exception == null)
        {
            return false;
        }

        if (exception.IsNetworkException() || exception is System.Net.Sockets.SocketException or TimeoutException ||
            (exception is Azure.RequestFailedException { Status: 0 }))
        {
            return true;
        }

        if (exception is AggregateException aggregateException)
        {
            return aggregateException.InnerExceptions.Any(IsConnectivityFailure);
        }

        return IsConnectivityFailure(exception.InnerException);
    }

    private async Task AddOrUpdateOfflineLayer(FilePath newOfflineLayerFilePath)
    {
        if (OfflineLayer.TryParseLayer(newOfflineLayerFilePath, out var offlineLayer, true))
        {
            await AddOrUpdateOfflineLayer(offlineLayer);
        }
    }

    private async Task AddOrUpdateOfflineLayer(OfflineLayer layer)
    {
        var existingLayer = MapLayerService.OfflineLayers.Lookup(layer.Name);
        if (existingLayer.HasValue && existingLayer.Value.MetaData != null)
            await layer.LoadMetaData(this);

        MapLayerService.AddOrUpdateOfflineLayer(layer);
    }

    public async Task PromptToUpload(ProjectReferenceLayerMetaData existingReferenceLayer, OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem,
        CancellationToken cancellationToken, IProgress<long>? progressHandler)
    {
        var layerType = ReferenceLayerHelpers.DetectLayerType(fileName: offlineLayer.FileName);
        var canConvertToImage = layerType == LayerType.ImageOverlay ||
                                 FilePickerFilter.GeoImage.MatchesExtension(offlineLayer.FileName);

        NotificationAction? keepOriginalAction = null;
        if (canConvertToImage)
        {
            keepOriginalAction = NotificationAction.ForAction(
                () => UploadKeepingOriginalImage(offlineLayer, menuItem, progressHandler, cancellationToken),
                "Keep as Image Overlay");
            var convertAction = NotificationAction.ForAction(async () =>
            {
                var converted = await ConvertImageToGeoreferencedPdf(offlineLayer);
                if (converted == null)
                {
                    _logger.LogWarning("Convert & Upload aborted; leaving {FileName} un-uploaded.", offlineLayer.FileName);
                    return;
                }

                await PromptToUpload(existingReferenceLayer, converted, menuItem, cancellationToken, progressHandler);
            }, StringResources.ReferenceLayer_YesUploadAndReplace, keepOriginalAction == null);

            await UserNotification.Show(
                message: string.Format(StringResources.ReferenceLayer_UploadAndReplacePrompt, offlineLayer.FileName),
                caption: StringResources.ReferenceLayer_UploadAndReplace,
                severity: NotificationSeverity.Warning,
                priority: NotificationPriority.Low,
                actions: new[]
                {
                    keepOriginalAction,
                    convertAction,
                    NotificationAction.NoOp(StringResources.Cancel)
                });
            return;
        }

        await UserNotification.Show(
            message: string.Format(StringResources.ReferenceLayer_UploadAndReplacePrompt, offlineLayer.FileName),
            caption: StringResources.ReferenceLayer_UploadAndReplace,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Low,
            actions: new[]
            {
                NotificationAction.ForAction(
                    () => Upload(offlineLayer, menuItem, progressHandler, DeviceId, cancellationToken, required: false),
                    StringResources.ReferenceLayer_YesUploadAndReplace, keepOriginalAction == null),
                NotificationAction.NoOp(StringResources.Cancel)
            });
    }

    public Task PromptToDeleteCloudReferenceFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem)
    {
        return UserNotification.Show(
            message: string.Format(StringResources.ReferenceLayer_ConfirmDeleteFromCloud, metaData.FileName),
            caption: StringResources.ConfirmDelete,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Low,
            actions: new NotificationAction[]
            {
                NotificationAction.ForAction(async () => { await DeleteCloudReferenceFile(metaData, offlineLayer, menuItem); },
                    StringResources.ReferenceLayer_YesDeleteFromCloud, true),
                NotificationAction.NoOp(StringResources.Cancel)
            });
    }

    public async Task DeleteCloudReferenceFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem)
    {
        if (metaData.BlobKey != null && await BlobStorageClient.DeleteReferenceLayer(metaData.BlobKey, metaData.FileName))
        {
            if (offlineLayer != null && offlineLayer.Path.Exists)
            {
                metaData = metaData with { BlobKey = null };
                await SaveReferenceLayerSetting(metaData);
                MapLayerService.AddOrUpdateOfflineLayer(offlineLayer);
            }
            else
            {
                await DeleteReferenceLayerSetting(metaData.FileName);
            }

            await SetFileStateIconViaMainThread(menuItem, AppIcon.UploadCloud);
            await ShowToastOnUI(new ToastNotification(message: string.Format(StringResources.ReferenceLayer_RemovedFromCloud, metaData.FileName),
                priority: NotificationPriority.Low));
        }
        else if (metaData.BlobKey != null)
        {
            await ShowToastOnUI(new ToastNotification(message: string.Format(StringResources.ReferenceLayer_UnableToDelete, metaData.FileName),
                severity: NotificationSeverity.Error, priority: NotificationPriority.Low));
        }

        if (offlineLayer != null)
        {
            await ReferenceLayerSyncStateFile.Save(offlineLayer, ReferenceLayerSyncStatus.None);
            await offlineLayer.LoadMetaData(this);
        }
    }

    public Task PromptToDeleteLocalReferenceFile(OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem, ProjectReferenceLayerMetaData metaData)
    {
        return UserNotification.Show(
            message: string.Format(StringResources.ReferenceLayer_ConfirmDeleteFromDevice, offlineLayer.Name, DeviceId),
            caption: StringResources.ConfirmDelete,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Low,
            actions: new NotificationAction[]
            {
                NotificationAction.ForAction(async () => { await DeleteLocalReferenceFile(offlineLayer, menuItem, metaData); },
                    StringResources.ReferenceLayer_YesDeleteFromDevice, true),
                NotificationAction.NoOp(StringResources.Cancel)
            });
    }

    public async Task ResetResourceLayerDeviceRequest(ProjectReferenceLayerMetaData metaData, ReferenceLayerMenuItem menuItem)
    {
        await ReferenceLayerSyncStateFile.Save(metaData, _locations, ReferenceLayerSyncStatus.None);
    }

    public Task PromptCloudOverwriteWithNewFile(ProjectReferenceLayerMetaData metaData, OfflineLayer offlineLayer,
        ReferenceLayerMenuItem referenceLayerMenuItem, CancellationToken token, IProgress<long> uploadProgressHandler)
    {
        return UserNotification.Show(
            message: string.Format(StringResources.ReferenceLayer_UploadAndReplacePrompt, metaData.FileName),
            caption: StringResources.ReferenceLayer_UploadAndReplace,
            severity: NotificationSeverity.Warning,
            priority: NotificationPriority.Low,
            actions: new NotificationAction[]
            {
                NotificationAction.ForAction(async () =>
                {
                    if (metaData.BlobKey != null)
                    {
                        await BlobStorageClient.DeleteReferenceLayer(metaData.BlobKey, metaData.FileName);
                    }

                    await ReferenceLayerSyncStateFile.Save(metaData, _locations, ReferenceLayerSyncStatus.None);
                    await PromptToUpload(metaData, offlineLayer, referenceLayerMenuItem, token, uploadProgressHandler);
                }, StringResources.ReferenceLayer_YesUploadAndReplace, true),
                NotificationAction.NoOp(StringResources.Cancel)
            });
    }

    public async Task PullRequiredReferenceLayers(CancellationToken token)
    {
        try
        {
#if DEBUG
            await App.InvokeOnUIAsync(() => System.Diagnostics.Debug.Assert(App.IsMainThread));
#endif

            if (_storageManager.ActiveStorageInfo?.IsLocal ?? true)
            {
                return;
            }

            _cacheUpdateSemaphore.Wait(token);
            foreach (var layer in MapLayerService.OfflineLayers.Items)
                await layer.LoadMetaData(this);

            foreach (var layer in await GetReferenceLayerProjectSettings())
            {
                if (!layer.Required)
                {
                    continue;
                }

                var currentLayer = MapLayerService.OfflineLayers.Lookup(layer.FileName).ValueOrDefault();

                if (currentLayer != null &&
                    layer.SHA256 == currentLayer.MetaData?.SHA256 &&
                    currentLayer.MetaData?.UploadedBy == layer.UploadedBy)
                {
                    if (!currentLayer.Path.Exists) currentLayer.ResetMetaData();
                    continue;
                }

                if (currentLayer?.Path.Exists == true)
                {
                    if (IsOpenForWritingElsewhere(currentLayer))
                    {
                        continue;
                    }

                    await FileWatcherProvider.WatchPaths(new[] { currentLayer.FullPath },
                        async (path, requestedOperations) =>
                        {
#if WIN
                            if (requestedOperations == DorneBex.DataSync.IO.FileWatching.RequestedFileWatcherOperations.Delete)
                            {
                                using var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(requestedOperations.ToString()));
                                var operationString = await DorneBex.DataSync.IO.IOHelpers.ReadToString(memoryStream);
                                _logger.LogTrace($"File Watcher on {currentLayer.FullPath} detected a change. {nameof(requestedOperations)}: {operationString}");
                            }
                            else
                            {
                                _logger.LogTrace($"File Watcher on {currentLayer.FullPath} detected a change. {nameof(requestedOperations)}: {requestedOperations}");
                            }
#endif
                            _logger.LogTrace($"Deleting local {currentLayer.FileName} for a required update from cloud.");

                            await DeleteLocalReferenceFile(currentLayer, null, layer);
                        });
                }

                _logger.LogTrace("Downloading {FileName} for Require State", layer.FileName);

                var cts = new CancellationTokenSource();
                await Download(layer, null, cts, null);
            }

#if DEBUG
            _logger.LogTrace("Download required checked is complete");
#endif

            _cacheUpdateSemaphore.Release();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Operation was cancelled while pulling required referece layers.");
        }
        catch (ObjectDisposedException)
        {
            _logger.LogDebug("Object was disposed of while pulling required referece layers.");
        }
    }

    private static bool IsOpenForWritingElsewhere(OfflineLayer layer)
    {
        try
        {
            using var _ = new FileStream(layer.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (IOException exception) when (exception is not FileNotFoundException and not DirectoryNotFoundException)
        {
            return true;
        }
    }

    public async Task PromptReferenceLayerAvailableIfWarranted(ISelectableLayerMapViewModel selectableLayerMapViewModel)
    {
        var referenceLayers = await GetReferenceLayerMetaDataWithSyncStatus();
        var metaDatasToNotify = referenceLayers
                                .Where(x => x.Item1.Required && (x.Item2.LayerSyncStatus == null || x.Item2.LayerSyncStatus == ReferenceLayerSyncStatus.None))
                                .ToList();
        if (metaDatasToNotify.Any())
        {
            await DisableNotificationForReferenceLayerSettings(metaDatasToNotify);

            var message = metaDatasToNotify.Select(m => m.Item1.FileName).ToList();

            await UserNotification.Show(
                message: string.Format(StringResources.ReferenceLayer_Required, DescribeNames(message)),
                caption: StringResources.ReferenceLayer_ReferenceLayerRequired,
                severity: NotificationSeverity.Warning,
                priority: NotificationPriority.Low,
                actions: new[]
                {
                    NotificationAction.ForAction(() => ShowManageReferenceLayersMessage(selectableLayerMapViewModel),
                        StringResources.ManageReferenceLayers, true),
                    NotificationAction.NoOp(StringResources.Later)
                });
        }
    }

    private async Task<IReadOnlyList<(ProjectReferenceLayerMetaData MetaData, ReferenceLayerSyncStateFile SyncStateFile)>> GetReferenceLayerMetaDataWithSyncStatus()
    {
        var allReferenceLayerSettings = await GetReferenceLayerProjectSettings();

        var sl = new List<(ProjectReferenceLayerMetaData, ReferenceLayerSyncStateFile)>();

        foreach (var metaData in allReferenceLayerSettings)
        {
            sl.Add((metaData, await ReferenceLayerSyncStateFile.Get(metaData, _locations)));
        }

        return sl;
    }

    private async Task DisableNotificationForReferenceLayerSettings(IEnumerable<(ProjectReferenceLayerMetaData metaData, ReferenceLayerSyncStateFile syncStateFile)> metaDatasToNotify)
    {
        foreach (var (_, syncState) in metaDatasToNotify)
        {
            if (syncState.LayerSyncStatus != ReferenceLayerSyncStatus.DisableNotification)
            {
                await syncState.Save(ReferenceLayerSyncStatus.DisableNotification);
            }
        }
    }

    private async Task ShowManageReferenceLayersMessage(ISelectableLayerMapViewModel selectableLayerMapViewModel)
    {
        var message = new ManageReferenceLayersMessage(selectableLayerMapViewModel);
        await message.Show().ConfigureAwait(false);
    }

    internal async Task Upload(OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem, IProgress<long>? progressHandler, string deviceId, CancellationToken cancellationToken,
        bool required)
    {
        using var _ = menuItem.DeviceBusyDisposable();
        await SetFileStateIconViaMainThread(menuItem, AppIcon.ChevronUp);

        try
        {
            var layerType = ReferenceLayerHelpers.DetectLayerType(fileName: offlineLayer.FileName);
            var weight = ReferenceLayerHelpers.ComputeLayerWeight(fileName: offlineLayer.FileName);
            var tilesLayerHasZippedPackage = Directory.EnumerateDirectories(offlineLayer.Directory.FullPath).Any();

            if (!required && !await PromptUserAddressMappingProtocolIfAppropriate(weight))
            {
                await SetFileStateIconViaMainThread(menuItem, AppIcon.File);
                return;
            }

            string hash;
            await using (var fileStream = new FileStream(offlineLayer.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, Consts.OneMegabyte, false))
            {
                hash = await Task.Run(() => fileStream.ComputeFileHash(_logger));
            }

            //majorminor version does not need to match in order to perform image upgrade
            if (offlineLayer.MetaData != null && hash != offlineLayer.MetaData.SHA256 &&
                (!offlineLayer.MetaData.UtaVersion?.Equals(Consts.AppVersion.Major) == true ||
                 !offlineLayer.MetaData.UtaVersion.Equals(Consts.AppVersion.Minor)))
            {
                await UserNotification.Show(StringResources.ReferenceLayer_OutdatedVersion_Message, null,
                    NotificationSeverity.Error, NotificationPriority.Low);
                await SetFileStateIconViaMainThread(menuItem, AppIcon.ExclamationCircle);
                return;
            }
            if (!await CheckReferenceLayerLimits(offlineLayer, menuItem))
            {
                await SetFileStateIconViaMainThread(menuItem, AppIcon.File);
                return;
            }

            string uploadFilePath = layerType == LayerType.VectorTiles && tilesLayerHasZippedPackage
                ? await ZipFile(offlineLayer, hash)
                : offlineLayer.FullPath;

            var uploadedFileName = Path.GetFileName(uploadFilePath);

            try
            {
                using var _logger = LogContext.PushProperty(nameof(uploadedFileName), uploadedFileName);

                await ZipFileAndPushToBlobStorage(offlineLayer, uploadFilePath, cancellationToken, progressHandler);
            }
            finally
            {
                _logger.LogDebug("Dispose of FIS");
            }

            if (uploadedFileName != offlineLayer.FileName)
            {
                _logger.LogDebug("Deleting Zip File");
                File.Delete(uploadFilePath);
            }

            var metaData = new ProjectReferenceLayerMetaData(
                offlineLayer.Name,
                uploadedFileName,
                hash,
                offlineLayer.MetaData?.Drive ?? "/",
                cancellationToken.IsCancellationRequested ? DateTimeOffset.MaxValue : DateTimeOffset.Now,
                ProjectStorage.StorageInfo?.ProjectId,
                uploadFilePath, //Applicable only to tilesLayer with a zipped package.
                new Version(Consts.AppVersion.Major, Consts.AppVersion.Minor, Math.Max(Consts.AppVersion.Build, 0)),
                offlineLayer.MetaData?.UploadedBy ?? DeviceId,
                ImageMetaData: offlineLayer.MetaData?.ImageMetaData,
                LayerType: layerType
            )
            {
                Required = required,
                BlobKey = offlineLayer.Name
            };

            _logger.LogDebug("Updating reference layer setting");
            await SaveReferenceLayerSetting(metaData);

            _logger.LogDebug("Adding/Updating offline layers");
            MapLayerService.AddOrUpdateOfflineLayer(offlineLayer);

            _logger.LogDebug("Upload complete");
            await SetFileStateIconViaMainThread(menuItem, AppIcon.UploadCloud);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Cancelled");
            await SetFileStateIconViaMainThread(menuItem, AppIcon.File);

        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Reference layer {Layer} was not uploaded", offlineLayer.FileName);
            await SetFileStateIconViaMainThread(menuItem, AppIcon.File);
            await UserNotification.Show(StringResources.ReferenceLayer_UploadErrorMessage, null, NotificationSeverity.Warning, NotificationPriority.Low);
        }
    }

    private async Task<bool> PromptUserAddressMappingProtocolIfAppropriate(LayerWeight fileSize)
    {
        if (fileSize != LayerWeight.ProjectPackage)
        {
            return true;
        }

        return await UserNotification.ShowAcknowledge(StringResources.ReferenceLayer_UserConfirmsUploadAsLowPriority,
            StringResources.ReferenceLayer_UploadFile);
    }

    internal async Task<bool> CheckReferenceLayerLimits(OfflineLayer offlineLayer, ReferenceLayerMenuItem menuItem)
    {
        async Task<long> retriveCurrentProjectSizeAsync()
        {
            var totalCurrentUploadSize = await AggregateDirectoryToTotalStorageSizeInBytes(Path.GetDirectoryName(ProjectStorage.StorageInfo.Filepath));

            var layerSize = offlineLayer.FileSizeInBytes;

            await UpdateUIOnMainThread(() =>
            {
                menuItem.Size = layerSize;
                menuItem.WorkspaceSize = totalCurrentUploadSize;
            });

            return totalCurrentUploadSize;
        }

        (long totalSizeAfterUpload, bool tooLargeForWorkspace) evaluateReferenceLayerMemorySlot(long layerSize, long totalSizeAfterUpload) =>
            (totalSizeAfterUpload, totalSizeAfterUpload > Consts.FiveHundredfiftyMegabytes);

        async Task<bool> promptUserToAcknowledgeSlowUploadAsync() =>
            await UserNotification.ShowAcknowledge(StringResources.ReferenceLayer_PromptUserOfProjectWorkspaceOverUse,
                StringResources.ReferenceLayer_UploadFile);

        async Task<int[]> retrieveSyncCountsOfThisLocalDevice()
        {
            const int uploads = 0;
            const int inboundOutboundDeletions = 0;

            await UpdateUIOnMainThread(() =>
            {
                menuItem.RecordsCounts = uploads + inboundOutboundDeletions;
                menuItem.SyncedAt = DateTimeOffset.Now - ProjectStorage.LastSync;
            });

            return new[] { uploads, inboundOutboundDeletions };
        }

        async Task<bool> performThresholdingAsync(int[] syncCounts, long workspaceSize)
        {
            var recordCounts = syncCounts
                               .Select(x => x < 27 ? 27 :
                                       x <= 100 ? 28 : 29)
                               .ToArray();

            var slotIndexOfTheCurrentProjectRecordCount = Array.IndexOf(recordCounts, recordCounts.Max());
            var userTolerance = ConvertToUploadTimesThresholdingFactor(slotIndexOfTheCurrentProjectRecordCount + 1);

            var performUploadWithUserAcknowledgement = (recordCounts.Any(x => x == 29) && userTolerance < 50 && workspaceSize > Consts.FiveHundredfiftyMegabytes * 4.3) ||
                                                       (recordCounts.Any(x => x == 28) && userTolerance < 25 && workspaceSize > Consts.FiveHundredfiftyMegabytes * 3.3) ||
                                                       (recordCounts.Any(x => x == 27) && userTolerance < 12 && workspaceSize > Consts.FiveHundredfiftyMegabytes * 2.2);

            return performUploadWithUserAcknowledgement ? await promptUserToAcknowledgeSlowUploadAsync() : true;


            static double ConvertToUploadTimesThresholdingFactor(double uploadTimes)
            {
                var derivativeFactor = .1;
                var result = uploadTimes;

                for (var i = 0; i < 10; i++)
                {
                    result *= derivativeFactor;
                }

                return result / 5.5;
            }
        }

        var totalCurrentUploadSize = await retriveCurrentProjectSizeAsync();

        var (_, tooLargeForWorkspace) = evaluateReferenceLayerMemorySlot(menuItem.Size, totalCurrentUploadSize);
        var warranted = !tooLargeForWorkspace || await promptUserToAcknowledgeSlowUploadAsync();

        var syncCounts = await retrieveSyncCountsOfThisLocalDevice();
        warranted = warranted && await performThresholdingAsync(syncCounts, menuItem.WorkspaceSize);

        return warranted;
    }

    private async Task ZipFileAndPushToBlobStorage(OfflineLayer offlineLayer, string fileToUpload, CancellationToken cancellationToken, IProgress<long>? progressHandler)
    {
        var fis = new FileStream(fileToUpload, FileMode.Open, FileAccess.Read, FileShare.Read, Consts.OneMegabyte, true);
        try
        {
#if DEBUG
            //because of local device sharing.
            _logger.LogDebug($"Uploading to debug container {ProjectStorage.StorageInfo?.ProjectId}");
#endif

            //Uploading to Blob with a client-provided key. If a blob already exists in the blob container with the name key, it will be overwritten.
            await BlobStorageClient.UploadReferenceLayer(offlineLayer.Name, fis, cancellationToken,
                progressHandler);
        }
        finally
        {
            await DisposeAndSetCacheRecalculationForBlobStorageLimits(fis);
        }
    }

    private async Task DeleteReferenceLayerSetting(string secondaryKey)
    {
        await ProjectStorage.DeleteSetting("reference-layers", secondaryKey, SettingType.Local);
    }

    public async Task SaveReferenceLayerSetting(ProjectReferenceLayerMetaData updatedMetaData)
    {
        await ProjectStorage.SaveSettingAsync("reference-layers", updatedMetaData.FileName, updatedMetaData, SettingType.Local);
    }

    public async Task<ProjectReferenceLayerMetaData> UpdateReferenceLayerSetting(ProjectReferenceLayerMetaData metaData,
        Func<ProjectReferenceLayerMetaData, ProjectReferenceLayerMetaData> update)
    {
        var setting = await ProjectStorage.GetSetting<ProjectReferenceLayerMetaData>("reference-layers", metaData.FileName, SettingType.Local);
        var updated = update.Invoke(setting ?? metaData);
        await SaveReferenceLayerSetting(updated);
        return updated;
    }

    public Task ToggleRequiredState(ProjectReferenceLayerMetaData projectMetaData, bool toggle)
    {
        var updated = projectMetaData with { Required = toggle };
        return SaveReferenceLayerSetting(updated);
    }

    private async Task ClearDeviceRequestsForThisDevice(ProjectReferenceLayerMetaData metaData, ReferenceLayerMenuItem menuItem)
    {
        await ReferenceLayerSyncStateFile.Save(metaData, _locations, ReferenceLayerSyncStatus.None);
        await SetFileStateIconViaMainThread(menuItem, AppIcon.UploadCloud);
    }


    private async Task ShowToastOnUI(ToastNotification toastNotification)
    {
        await App.InvokeOnUIAsync(() => toastNotification.Show());
    }

    private async Task SetFileStateIconViaMainThread(ReferenceLayerMenuItem menuItem, AppIcon appIcon)
    {
        if (menuItem == null)
        {
            return;
        }

        await App.InvokeOnUIAsync(() =>
        {
            menuItem.FileStateIcon = appIcon;
        });
    }

    internal async Task<string> ZipFile(OfflineLayer layer, string hash)
    {
        var offlineLayerZipPath = Path.Combine(_locations.OfflineLayersDirectory, (hash.Length > 16 ? hash[..16] : hash) + ".zip.tmp");
        await Task.Run(() =>
        {
            var zipper = new FastZip(DateTime.Now);
            zipper.CreateZip(offlineLayerZipPath, (string)layer.Directory, false, new FileNameFilter(Path.GetFileNameWithoutExtension(layer.FileName)), null);
        });
        return offlineLayerZipPath;
    }
}
