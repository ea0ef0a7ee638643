/*
 * Represents one reference layer entry in the reference-layer management list. An item is built
 * either from stored metadata alone or from a local offline layer whose metadata may load later.
 * Load compares the stored hash with the on-device file hash, then sets the state icons, title
 * font, context menu and size text; none of these are set until Load runs. Context-menu actions
 * pass this item, a cancellation source and a progress handler to the parent's
 * ReferenceLayerManager. Transfer progress goes through a subject sampled every 300 ms and is
 * shown on the UI thread. A metadata change on the layer reruns Load, and Dispose detaches from
 * the layer.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel;

public class ReferenceLayerMenuItem : MenuItem
{
    private ObservableCollection<MenuItem> _contextMenuItems;
    private string _fileSizeText;
    private AppIcon _fileStateIcon;
    private string _fontAttributes;
    /// <summary>
    /// Replaced by every Download, Upload and overwrite action, so the cancel actions only stop the
    /// most recent transfer; it stays null until one of those actions runs.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private bool _hasFileChanged;
    private AppIcon _requiredIcon;
    private readonly ManageReferenceLayersViewModel _parent;
    private readonly bool _isOfflineOnly;

    public const string FontAttributeBold = "Bold";

    /// <summary>
    /// Each public constructor sets exactly one of these two fields, so every member below checks
    /// which one is present.
    /// </summary>
    private readonly OfflineReferenceLayerMetaData? _metaData;
    private readonly OfflineLayer? _offlineLayer;

    /// <summary>
    /// Raw byte counts reported by transfers; the sampled subscription in the constructor turns
    /// them into FileSizeText.
    /// </summary>
    private readonly Subject<long> _rawProgress = new();

    private IProgress<long> ProgressHandler { get; set; }
    public AsyncRelayCommand OtherActionsCommand { get; set; }
    /// <summary>
    /// Must be assigned before OtherActionsCommand runs, because the command invokes it without a
    /// null check.
    /// </summary>
    public Func<Task> ReplaceableAction { get; set; }

    public ReferenceLayerMenuItem(ManageReferenceLayersViewModel parent, string text, OfflineReferenceLayerMetaData metaData, AppIcon primaryIcon,
        bool isOfflineOnly)
        : this(parent, text, primaryIcon, isOfflineOnly)
    {
        _metaData = metaData;
    }

    public ReferenceLayerMenuItem(ManageReferenceLayersViewModel parent, string text, OfflineLayer offlineLayer, AppIcon primaryIcon,
        bool isOfflineOnly)
        : this(parent, text, primaryIcon, isOfflineOnly)
    {
        _offlineLayer = offlineLayer;
        // Removed again in Dispose so the layer no longer holds this item through the event.
        _offlineLayer.MetaDataChanged += OnMetaDataChanged;
    }

    private ReferenceLayerMenuItem(ManageReferenceLayersViewModel parent, string text, AppIcon primaryIcon,
        bool isOfflineOnly)
        : base(null, text, primaryIcon)
    {
        _parent = parent;
        _isOfflineOnly = isOfflineOnly;

        // Progress<long> captures the synchronization context current at construction and posts
        // each report there before it reaches the subject.
        ProgressHandler = new Progress<long>(progress => { _rawProgress.OnNext(progress); });

        // Sample emits at most one value per 300 ms window, and only the latest; if ten reports
        // arrive in one window, only the tenth updates the text.
        _rawProgress
            .Sample(TimeSpan.FromMilliseconds(300))
            .SubscribeAsync(async progress =>
            {
                await _parent.App.InvokeOnUIAsync(() =>
                {
                    // For example, 5,242,880 bytes done of a 20,971,520-byte layer produce the
                    // readable form of each number joined by a slash; a missing total counts as 0.
                    FileSizeText = $"{StorageHelper.GetBytesReadable(progress)}/" +
                                   $"{StorageHelper.GetBytesReadable(FileSizeInBytes.GetValueOrDefault())}";
                });
            });

        OtherActionsCommand = new AsyncRelayCommand(() => ReplaceableAction.Invoke());
    }

    /// <summary>
    /// Gets the reference layer metadata (from storage or offlineLayer)
    /// </summary>
    public OfflineReferenceLayerMetaData? ReferenceLayerMetaData => _metaData ?? _offlineLayer.MetaData;

    /// <summary>
    /// Exposes the same metadata through the project-level type that the manager calls take.
    /// </summary>
    public ProjectReferenceLayerMetaData? ProjectMetaData => ReferenceLayerMetaData;

    public ReferenceLayerSyncStateFile? SyncStateFile => ReferenceLayerMetaData?.SyncStateFile;

    /// <summary>
    /// Gets the file size in bytes
    /// </summary>
    public long? FileSizeInBytes => _offlineLayer?.Path.Exists == true
        ? _offlineLayer?.FileSizeInBytes
        : ReferenceLayerMetaData?.FileSizeInBytes;

    /// <summary>
    /// Determines if the file has changed (hash from offlineLayer doesn't match
    /// Hash from ReferenceLayerMetaData)
    /// </summary>
    public bool HasFileChanged
    {
        get => _hasFileChanged;
        set => SetProperty(ref _hasFileChanged, value);
    }

    /// <summary>
    /// False both when no metadata is loaded and when Required is false.
    /// </summary>
    public bool RequiredForProject => ProjectMetaData?.Required == true;

    public bool DownloadInProgress => SyncStateFile?.LayerSyncStatus == ReferenceLayerSyncStatus.Download;

    public bool UploadInProgress => SyncStateFile?.LayerSyncStatus == ReferenceLayerSyncStatus.Upload;

    /// <summary>
    /// These three checks split items by local layer presence and cloud BlobKey; the fourth
    /// combination (neither) reaches the default case in LoadContextMenu.
    /// </summary>
    public bool IsCloudOnlyFile =>
        _offlineLayer == null && ProjectMetaData?.BlobKey != null;

    public bool IsLocalOnlyFile =>
        _offlineLayer != null && ProjectMetaData?.BlobKey == null;

    public bool IsCloudSynced =>
        _offlineLayer != null && ProjectMetaData?.BlobKey != null;

    /// <summary>
    /// Gets the appropriate text to display the current file
    /// size.
    /// i.e XX MB/YY MB for download and uploads
    /// i.e MB for local and cloud files.
    /// </summary>
    public string FileSizeText
    {
        get => _fileSizeText;
        set => SetProperty(ref _fileSizeText, value);
    }

    /// <summary>
    /// Gets the icon AppIcon that displays the state of the 
    /// file when available offline (if visible to the device),
    /// the file must have been successfully downloaded or
    /// imported in this case.
    /// </summary>
    public AppIcon FileStateIcon
    {
        get => _fileStateIcon;
        set => SetProperty(ref _fileStateIcon, value);
    }

    /// <summary>
    /// Gets the AppIcon used to display if this item is
    /// required for a project
    /// </summary>
    public AppIcon RequiredIcon
    {
        get => _requiredIcon;
        set => SetProperty(ref _requiredIcon, value);
    }

    /// <summary>
    /// Gets the "FontAttributes" used to display the title
    /// for this item.  Return "Bold" unless this item is
    /// cloud only, in which case return "".
    /// </summary>
    public string FontAttributes
    {
        get => _fontAttributes;
        set => SetProperty(ref _fontAttributes, value);
    }

    /// <summary>
    /// Gets the date of when the offlineLayer was added to offline storage,
    /// or when it was uploaded to the cloud.
    /// </summary>
    public string FileDate => _offlineLayer?.LastWriteTime.ToString("g") ?? ProjectMetaData?.UploadedAt?.ToString("g") ?? string.Empty;

    /// <summary>
    /// Gets the icon AppIcon  used to display as the
    /// secondary status for this offlineLayer
    /// </summary>
    public AppIcon StatusIcon { get; set; } = AppIcon.BlankCircle;

    /// <summary>
    /// Gets the subtext to display if applicable
    /// </summary>
    public string SubText { get; set; } = string.Empty;

    public bool HasSubText => !string.IsNullOrWhiteSpace(SubText);

    /// <summary>
    /// Gets the context (flyout) menu attached to this menu item
    /// </summary>
    public ObservableCollection<MenuItem>? ContextMenuItems
    {
        get => _contextMenuItems;
        set => SetProperty(ref _contextMenuItems, value);
    }

    /// <summary>
    /// Overwrites any progress text with the total size, so it is called at the end of Load, after
    /// a transfer has refreshed the item.
    /// </summary>
    private void SetText()
    {
        FileSizeText = StorageHelper.GetBytesReadable(FileSizeInBytes.GetValueOrDefault());

        if (HasFileChanged)
        {
            // Falls back to the on-device file length when the metadata has no size.
            SubText = string.Format(StringResources.ReferenceLayer_CloudFileDifferentFormat, ProjectMetaData?.UploadedAt?.ToString("g"),
                StorageHelper.GetBytesReadable(ProjectMetaData?.FileSizeInBytes ?? _offlineLayer.FileInfo.Length));
        }
    }

    private void LoadContextMenu()
    {
        List<MenuItem> items = new();

        // Cases are tested in order and the first match wins; a required layer with a BlobKey gets
        // only the cloud delete entry even while a transfer runs, and offline-only items get only
        // local delete whatever their state.
        switch (_isOfflineOnly)
        {
            case true:
                items.Add(new MenuItem(_ => DeleteLocal(),
                    StringResources.RefLayer_DeleteLocalFile,
                    AppIcon.Trash));
                break;

            case false when RequiredForProject && ProjectMetaData.BlobKey != null:
                items.Add(new MenuItem(_ => DeleteCloud(),
                    StringResources.RefLayer_DeleteFromCloud,
                    AppIcon.RecycleBinFull));
                break;

            case false when DownloadInProgress:
                items.Add(new MenuItem(_ => CancelDownload(),
                    StringResources.RefLayer_CancelDownload,
                    AppIcon.StopCircle));
                break;

            case false when UploadInProgress:
                items.Add(new MenuItem(_ => CancelUpload(),
                    StringResources.RefLayer_CancelUpload,
                    AppIcon.StopCircle));
                break;

            case false when IsCloudOnlyFile:
                items.Add(new MenuItem(_ => Download(),
                    StringResources.RefLayer_DownloadFromCloud,
                    AppIcon.CloudDownload));
                items.Add(new MenuItem(_ => DeleteCloud(),
                    StringResources.RefLayer_DeleteFromCloud,
                    AppIcon.RecycleBinFull));
                break;

            case false when IsLocalOnlyFile:
                items.Add(new MenuItem(_ => DeleteLocal(),
                    StringResources.RefLayer_DeleteLocalFile,
                    AppIcon.Trash));
                items.Add(new MenuItem(_ => Upload(),
                    StringResources.RefLayer_UploadToCloud,
                    AppIcon.CloudUpload));
                break;

            case false when IsCloudSynced:
                // Replace-in-either-direction entries appear only when Load found the local hash
                // differs from the stored one.
                if (HasFileChanged)
                {
                    items.Add(new MenuItem(_ => OverwriteCloud(),
                        StringResources.RefLayer_UploadAndReplace,
                        AppIcon.CloudUpload));
                    items.Add(new MenuItem(_ => OverwriteLocal(),
                        StringResources.RefLayer_DownloadAndReplace,
                        AppIcon.CloudDownload));
                }

                items.Add(new MenuItem(_ => DeleteCloud(),
                    StringResources.RefLayer_DeleteFromCloud,
                    AppIcon.RecycleBinFull));
                items.Add(new MenuItem(_ => DeleteLocal(),
                    StringResources.RefLayer_DeleteLocalFile,
                    AppIcon.Trash));
                break;

            default:
                // No local layer and no cloud blob: only metadata is left, and it is removed
                // through the local delete prompt.
                if (_offlineLayer == null && ProjectMetaData?.BlobKey == null)
                {
                    items.Add(new MenuItem(_ => DeleteLocal(),
                        StringResources.RefLayer_DeleteMetadata,
                        AppIcon.Trash));
                }
                else
                {
                    _parent.Logger.LogWarning($"No context menu items set for reference layer: {Text}");
                }

                break;
        }

        // Required entries are appended after the state-specific ones; an optional item can be
        // made required only when a cloud copy exists.
        if (RequiredForProject)
        {
            items.Add(new MenuItem(_ => ToggleRequiredState(false),
                StringResources.RefLayer_SetAsOptional,
                AppIcon.Options));
        }
        else if (IsCloudOnlyFile || IsCloudSynced)
        {
            items.Add(new MenuItem(_ => ToggleRequiredState(true),
                StringResources.RefLayer_SetAsRequired,
                AppIcon.Options));
        }

        // Opening the folder is offered only on desktop and only when the local file is present.
        if (_parent.App.Platform == ApplicationPlatform.Desktop && _offlineLayer?.FileInfo.Exists == true)
        {
            items.Add(new MenuItem(OpenFileLocation,
                StringResources.RefLayer_OpenFileLocation,
                AppIcon.FileExt));
        }

        // Replacing the whole collection, rather than editing it, makes SetProperty raise a change
        // for bound views.
        ContextMenuItems = new ObservableCollection<MenuItem>(items);
    }

    private async Task OpenFileLocation(MenuItem arg)
    {
        string? dir = _offlineLayer?.FileInfo.Directory?.FullName;

        // Returns without action when there is no local layer or its directory cannot be resolved.
        if (string.IsNullOrEmpty(dir))
        {
            return;
        }

        ILocations locView = _parent.App.Ioc.Get<ILocations>()!;

        await locView.StartProcess(dir);
    }

    private void ToggleRequiredState(bool toggle)
    {
        // Runs off the calling thread; the toast appears only after the manager call succeeds, and
        // exceptions go to the logger instead of the caller.
        Task.Run(async () =>
        {
            await _parent.ReferenceLayerManager
                .ToggleRequiredState(ProjectMetaData, toggle)
                .ConfigureAwait(false);
            if (toggle)
            {
                await ToastNotification.ShowSuccess(string.Format(StringResources.ReferenceLayer_SetAsRequiredFormat, Text))
                    .ConfigureAwait(false);
            }
            else
            {
                await ToastNotification.ShowSuccess(string.Format(StringResources.ReferenceLayer_SetAsOptionalFormat, Text))
                    .ConfigureAwait(false);
            }
        }).SafeFireAndForget(Logger);
    }

    private void OverwriteLocal()
    {
        // OverwriteLocal and Download hand the manager the source itself, while OverwriteCloud and
        // Upload hand over only its token.
        _cancellationTokenSource = new CancellationTokenSource();
        _ = _parent.ReferenceLayerManager.PromptLocalOverwriteWithNewFile(ProjectMetaData, _offlineLayer, this,
            _cancellationTokenSource, ProgressHandler).ConfigureAwait(false);
    }

    private void OverwriteCloud()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _ = _parent.ReferenceLayerManager.PromptCloudOverwriteWithNewFile(ProjectMetaData, _offlineLayer, this,
            _cancellationTokenSource.Token,
            ProgressHandler).ConfigureAwait(false);
    }

    private void Upload()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _ = _parent.ReferenceLayerManager.PromptToUpload(ProjectMetaData, _offlineLayer, this,
            _cancellationTokenSource.Token, ProgressHandler).ConfigureAwait(false);
    }

    private void DeleteCloud()
    {
        // Creates no cancellation source, so a later cancel action still targets the last transfer
        // started.
        _ = _parent.ReferenceLayerManager.PromptToDeleteCloudReferenceFile(ProjectMetaData, _offlineLayer, this)
            .ConfigureAwait(false);
    }

    private void Download()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _ = _parent.ReferenceLayerManager.Download(ProjectMetaData, this, _cancellationTokenSource, ProgressHandler)
            .ConfigureAwait(false);
    }

    private void CancelDownload()
    {
        // Cancels first so the running download is asked to stop before the local file is offered
        // for deletion and the device request is reset.
        _cancellationTokenSource?.Cancel();
        DeleteLocal();
        _ = _parent.ReferenceLayerManager.ResetResourceLayerDeviceRequest(ProjectMetaData, this).ConfigureAwait(false);
    }

    private void CancelUpload()
    {
        _cancellationTokenSource?.Cancel();
        // Calls DeleteCloudReferenceFile rather than the Prompt variant used by DeleteCloud.
        _ = _parent.ReferenceLayerManager.DeleteCloudReferenceFile(ProjectMetaData, _offlineLayer, this)
            .ConfigureAwait(false);
    }

    private void DeleteLocal()
    {
        _ = _parent.ReferenceLayerManager.PromptToDeleteLocalReferenceFile(_offlineLayer, this, ProjectMetaData)
            .ConfigureAwait(false);
    }

    protected override async Task Select()
    {
        await base.Select();
    }

    internal async Task Load()
    {
        // Metadata for a local layer is loaded lazily; a failure is logged and Load continues,
        // treating the file as unchanged.
        if (_offlineLayer != null && _offlineLayer.MetaData == null)
        {
            try
            {
                await _offlineLayer.LoadMetaData(_parent.ReferenceLayerManager);
            }
            catch (Exception ex)
            {
                _parent.Logger.LogError(ex, "Failed to load reference layer metadata");
            }
        }

        if (_offlineLayer != null && ReferenceLayerMetaData != null)
        {
            try
            {
                string hash = ReferenceLayerMetaData.Hash;
                string onDeviceHash = await _offlineLayer.GetFileHash();
                // Any difference counts as changed; for example, a stored hash from an older
                // upload against a locally edited file sets this true.
                HasFileChanged = hash != onDeviceHash;
            }
            catch (FileConnectionAccessException ex)
            {
                // File is in use, so we can't access it
                _parent.Logger.LogWarning(ex, $"Could not hash reference layer '{_offlineLayer.FileName}'; it is in use");
                // A file in use cannot be hashed, so it is shown as unchanged; other exceptions
                // from hashing propagate to the caller.
                HasFileChanged = false;
            }
        }
        else
        {
            HasFileChanged = false;
        }

        FileStateIcon = await OfflineLayerCategoryOption.DetermineAppIcon(_offlineLayer, ReferenceLayerMetaData);
        RequiredIcon = RequiredForProject ? AppIcon.Options : AppIcon.None;
        FontAttributes = IsCloudOnlyFile ? string.Empty : FontAttributeBold;
        // Must follow the HasFileChanged update, since the menu and the subtext both read it.
        LoadContextMenu();
        SetText();
    }

    private void OnMetaDataChanged(object? sender, EventArgs args)
    {
        // Reloads on the UI thread; the returned task is not awaited here.
        _parent.App.InvokeOnUIAsync(Load);
    }

    protected override void Dispose(bool disposing)
    {
        // Only items built from an offline layer subscribed to its event.
        if (_offlineLayer != null)
        {
            _offlineLayer.MetaDataChanged -= OnMetaDataChanged;
        }

        // Completing ends the sampling and its timer; the subject is not disposed, since a transfer
        // still running may report progress later, which a completed subject ignores.
        _rawProgress.OnCompleted();
        
        base.Dispose(disposing);
    }

    /// <summary>
    /// Backing field for IsDeviceBusy; nothing in this class sets it except DeviceBusyDisposable.
    /// </summary>
    private bool _isDeviceBusy;

    /// <summary>
    /// True while this device moves the file (upload or download).
    /// </summary>
    public bool IsDeviceBusy
    {
        get => _isDeviceBusy;
        private set => SetProperty(ref _isDeviceBusy, value);
    }

    /// <summary>
    /// Marks the item busy until the returned handle is disposed.
    /// </summary>
    public IDisposable DeviceBusyDisposable()
    {
        // Handles do not nest: disposing any one clears the flag even if another handle is still
        // outstanding; Disposable.Create runs its action only on the first Dispose.
        IsDeviceBusy = true;
        return System.Reactive.Disposables.Disposable.Create(() => IsDeviceBusy = false);
    }

    /// <summary>
    /// Size of the layer and of the project's workspace at the last upload check, in bytes.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Like Size, RecordsCounts and SyncedAt, this is set by callers; nothing in this class reads
    /// it.
    /// </summary>
    public long WorkspaceSize { get; set; }

    /// <summary>
    /// Pending record uploads and deletions of this device at the last upload check.
    /// </summary>
    public int RecordsCounts { get; set; }

    public DateTimeOffset SyncedAt { get; set; }
}
