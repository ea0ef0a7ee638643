/*
 * Edits a record's list of file attachments. Files arrive from a file picker, the photo library or
 * the camera, and all pass through Add. Add enforces a size limit, skips a path that is already
 * attached, builds a thumbnail when the thumbnail service supports the extension, appends a new
 * item editor and may soft-save the record. Two DynamicData pipelines over ValuesSource feed the
 * view: Attachments holds item editors with a non-empty DisplayValue, and DisplayItems merges
 * every item editor with the add-file and camera buttons. Removed items are queued and deleted
 * from the attachment manager only by a Commit that is not a soft save.
 */
using Microsoft.Extensions.Logging;
using Galsanex.Services;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;
using System.Collections.ObjectModel;
using System.Threading;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

public class AttachmentArrayEditor : TraitDataArrayEditor<MutableAttachmentTraitData, AttachmentTraitData, AttachmentInfo>
{
    /// <summary>
    /// 15 * 1024 * 1024 = 15,728,640 bytes. Add rejects only files strictly larger, so a file of
    /// exactly this size is accepted.
    /// </summary>
    private const long MaxAttachmentSize = 15 * 1024 * 1024;
    /// <summary>
    /// Item editors removed since the last full commit. Their stored attachments are deleted only
    /// in Commit, so an edit that is abandoned before then leaves them in the attachment manager.
    /// </summary>
    private readonly List<AttachmentItemEditor> _deleted = [];
    private readonly ReadOnlyObservableCollection<AttachmentItemEditor> _attachments;
    private readonly ReadOnlyObservableCollection<ViewModelBase> _displayItems;
    private readonly IFilePickerService _filePickerService;
    private readonly IMediaService _mediaService;
    private readonly IThumbnailService _thumbnailService;
    private object? _tag;

    /// <summary>
    /// Non-attachment entry placed in DisplayItems so the view can render an add-file tile next to
    /// the attachments, bound to the editor's PickFileCommand.
    /// </summary>
    public class AddFileButtonViewModel : ViewModelBase
    {
        public AddFileButtonViewModel(System.Windows.Input.ICommand pickFileCommand)
        {
            PickFileCommand = pickFileCommand;
        }

        public System.Windows.Input.ICommand PickFileCommand { get; }
    }

    /// <summary>
    /// Like AddFileButtonViewModel, an extra DisplayItems entry, bound to CapturePhotoCommand.
    /// </summary>
    public class CameraButtonViewModel : ViewModelBase
    {
        public CameraButtonViewModel(System.Windows.Input.ICommand capturePhotoCommand)
        {
            CapturePhotoCommand = capturePhotoCommand;
        }

        public System.Windows.Input.ICommand CapturePhotoCommand { get; }
    }

    public AttachmentArrayEditor(IRecordValueEditor host, MutableAttachmentTraitData traitData, IAttachmentManager attachmentManager, IThumbnailService thumbnailService, IFilePickerService filePickerService, IMediaService mediaService) : base(host, traitData)
    {
        _thumbnailService = thumbnailService;
        _filePickerService = filePickerService ?? throw new ArgumentNullException(nameof(filePickerService));
        _mediaService = mediaService ?? throw new ArgumentNullException(nameof(mediaService));
        AttachmentManager = attachmentManager;

        // Both pick commands go through PickFile and differ only in the function that yields the
        // chosen path.
        PickFileCommand = new AsyncRelayCommand(async () =>
        {
            await PickFile(() => _filePickerService.PickFile(StringResources.PickAFile));
        });

        var addFile = new AddFileButtonViewModel(PickFileCommand);

        PickPhotoCommand = new AsyncRelayCommand(async () =>
        {
            await PickFile(_mediaService.PickPhoto);
        });

        CapturePhotoCommand = new AsyncRelayCommand(CapturePhoto);

        var cameraButton = new CameraButtonViewModel(CapturePhotoCommand);

        AddCommand = new AsyncRelayCommand<string?>(Add);

        // AutoRefresh re-runs the filter whenever an item's DisplayValue changes, so an item
        // appears in Attachments once it gains a display value. Binding is marshalled to the UI
        // thread.
        ValuesSource.Connect()
            .Transform(x => (AttachmentItemEditor)x)
            .AutoRefresh(x => x.DisplayValue)
            .Filter(x => !string.IsNullOrEmpty(x.DisplayValue))
            .ObserveOnUI(App)
            .Bind(out _attachments)
            .Subscribe()
            .DisposeWith(this);

        // Holds only the two button view models. Merging it with the values means DisplayItems
        // always contains both buttons plus every item editor, filtered or not.
        var deleteCommand = new SourceList<ViewModelBase>().DisposeWith(this);

        deleteCommand.Add(addFile);
        deleteCommand.Add(cameraButton);

        ValuesSource.Connect()
            .Transform(x => (ViewModelBase)x)
            .Or([deleteCommand.Connect()])
            .ObserveOnUI(App)
            .Bind(out _displayItems)
            .Subscribe()
            .DisposeWith(this);
    }

    /// <inheritdoc/>
    public event EventHandler Clean;

    /// <inheritdoc/>
    protected override TraitDataArrayItemEditor<MutableAttachmentTraitData, AttachmentTraitData, AttachmentInfo> CreateEditor(AttachmentInfo? value, bool isNew)
    {
        // A new editor without a value gets an AttachmentInfo created with an empty name;
        // otherwise the given value is used unchanged.
        return new AttachmentItemEditor(this, isNew && value == null ? AttachmentInfo.Create(string.Empty) : value!);
    }

    /// <inheritdoc/>
    public override bool HasDefaultEmptyEditor => false;

    /// <inheritdoc/>
    public override bool IsReadOnlyCaretVisible => false;

    public IAttachmentManager AttachmentManager { get; }

    public ReadOnlyObservableCollection<AttachmentItemEditor> Attachments => _attachments;

    public ReadOnlyObservableCollection<ViewModelBase> DisplayItems => _displayItems;

    /// <inheritdoc/>
    public override object GetRawValue() => GetRawValues();

    public CommunityToolkit.Mvvm.Input.AsyncRelayCommand<string?> AddCommand { get; }

    /// <summary>
    /// Every exception, including a null or missing path failing in FileInfo, is logged and shown
    /// as a toast, so callers never see it.
    /// </summary>
    public async Task Add(string? path)
    {
        try
        {
            if (!Parent!.IsSelected)
            {
                Parent.SelectCommand.Execute(null);
            }

            var fileInfo = new FileInfo(path!);

            if (fileInfo.Length > MaxAttachmentSize)
            {
                await UserNotification.ShowError(
                    StringResources.AttachmentSizeLimitMessage,
                    StringResources.AttachmentTooLarge,
                    () => { },
                    StringResources.OK);
    
                return;
            }
    
            // Only visible attachments not marked for delete count as duplicates. A file whose
            // earlier editor is marked for delete can therefore be added again.
            var attachmentFile = _attachments.FirstOrDefault(f => f.FilePath == path && !f.MarkedForDelete);
    
            if (attachmentFile != null)
            {
                Logger.LogWarning("Attachment {Path} already exists", path);
                return;
            }
    
            // First create a thumbnail
            byte[] thumbnail = null;
            string fileName = Path.GetFileName(path);
    
            try
            {
                // A thumbnail failure is only logged. The attachment is still added, with a null
                // thumbnail if the retry also yields nothing.
                thumbnail = await CreateThumbnailOrNull(path!).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Logger.LogWarning(exception, exception.Message);
            }
    
            // This logic is here because some files end up being created and locked by other services
            // and we can't convert them to thumbnails. This will retry after a short wait.
            if (thumbnail == null || thumbnail.Length == 0)
            {
                // This branch also runs for extensions the service cannot thumbnail, where
                // CreateThumbnailOrNull returns null both times, so those files always wait 50 ms.
                Logger.LogWarning("Thumbnail for path: {ThumbnailPath} was null or empty. Retrying after 50 ms wait.", path);
                await Task.Delay(50);
                thumbnail = await CreateThumbnailOrNull(path!).ConfigureAwait(false);
            }
    
            // FilePath is recorded on the new editor so the duplicate check above matches this
            // file on later calls.
            var vm = (AttachmentItemEditor)(await Add(null, AttachmentInfo.Create(fileName, thumbnail)));
            vm.IsDownloadedLocal = true;
            vm.FilePath = path;
            Logger.LogInformation($"Added attachment id: {vm.Value.Id}");
    
            var ev = Parent?.RecordEditor as EditRecordViewModel;
    
            if (ev != null)
            {
                // Example: a new record whose Original is null gives null != true, so it is
                // soft-saved on its first attachment; an already soft-saved or active record is
                // not.
                if (!ev.IsSoftSaved && Record.Original?.IsActive != true)
                {
                    await ev.SoftSave("");
                }
                else
                {
                    Logger.LogInformation("Skipping soft save. IsSoftSaved: {IsSoftSaved}. IsActive: {IsActive}.",
                        ev.IsSoftSaved, Record.Original?.IsActive);
                }
            }
            else
            {
                Logger.LogWarning("Skipping soft save. RecordEditor not available.");
            }
        }
        catch (Exception e)
        {
            Logger.LogError(e, $"Failed to add attachment \"{path}\".");
            await ToastNotification.ShowError(StringResources.AttachingFailedMessage + Environment.NewLine + e.Message);
        }
    }

    /// <summary>
    /// Attaches only an id the manager already holds locally. It then commits to the trait data
    /// immediately instead of soft-saving.
    /// </summary>
    public async Task AddPreexistingAttachment(AttachmentInfo attachmentInfo)
    {
        var exists = await AttachmentManager.HasLocal(attachmentInfo.Id);

        if (!exists)
        {
            Logger.LogWarning($"Tried to add preexisting attachment {attachmentInfo.Name} but it doesn't exist in the database");
            return;
        }

        var vm = (AttachmentItemEditor)(await Add(null, attachmentInfo));
        vm.IsDownloadedLocal = true;

        Logger.LogInformation($"Added preexisting attachment id: {vm.Value.Id}");

        CommitToTraitData();
    }

    /// <summary>
    /// A progress message stays up while the picker is open. Cancelling through its token source
    /// ends in the OperationCanceledException branch. Add handles its own errors, so the general
    /// catch covers the picker and the progress message.
    /// </summary>
    private async Task PickFile(Func<Task<FilePath?>> pickFileFunc)
    {
        Logger.LogInformation("Launching pick file activity");
        var cancellationTokenSource = new CancellationTokenSource();

        await using (var progressMessage = new ProgressMessage(StringResources.WaitingForPhoto, cancellationTokenSource: cancellationTokenSource))
        {
            try
            {
                await progressMessage.Show().ConfigureAwait(false);

                var path = await pickFileFunc().ConfigureAwait(false);

                if (path != null)
                {
                    await Add(path).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Pick file canceled");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to select a file");
                await ToastNotification.ShowError(StringResources.AttachingFailedMessage + Environment.NewLine + ex.Message);
            }
        }
    }

    public AsyncRelayCommand PickFileCommand { get; }

    public AsyncRelayCommand PickPhotoCommand { get; }

    private async Task CapturePhoto()
    {
        Logger.LogInformation("Launching capture photo");
        using var cancellationTokenSource = new CancellationTokenSource();

        await using (var progressMessage = new ProgressMessage(StringResources.WaitingForPhoto, cancellationTokenSource: cancellationTokenSource))
        {
            try
            {
                Task? softSaveTask = null;

                // When the record editor is not in edit mode, a soft save runs in the background
                // while the camera is open. It is awaited after the photo is attached, so its
                // failure reaches the catch below.
                if (!Parent!.RecordEditor!.IsEdit)
                {
                    softSaveTask = Task.Run(() => Parent!.RecordEditor!.SoftSave(""), cancellationTokenSource.Token);
                }

                await progressMessage.Show().ConfigureAwait(false);

                // The photo is disposed only when the try block ends, after Add has used its file
                // path.
                using var photo = await _mediaService.CapturePhoto(cancellationTokenSource.Token).ConfigureAwait(false);

                if (photo != null)
                {
                    Logger.LogInformation("Attaching captured photo");
                    progressMessage.Status = StringResources.Attaching;

                    var path = await photo.GetFilePath().ConfigureAwait(false);
                    await Add(path).ConfigureAwait(false);
                }

                if (softSaveTask != null)
                {
                    await softSaveTask;
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Photo capture canceled");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to capture a photo");
                await ToastNotification.ShowError(StringResources.AttachingFailedMessage + Environment.NewLine + ex.Message);
            }
        }
    }

    public AsyncRelayCommand CapturePhotoCommand { get; }

    /// <summary>
    /// Returns null when the service cannot thumbnail this extension. Otherwise it renders a 192 by
    /// 192 thumbnail into memory and returns the bytes.
    /// </summary>
    async Task<byte[]?> CreateThumbnailOrNull(string path)
    {
        using var memoryStream = _thumbnailService.CanCreateThumbnail(Path.GetExtension(path))
            ? new MemoryStream()
            : null;

        if (memoryStream != null)
        {
            await _thumbnailService.CreateThumbnail(path, memoryStream, 192, 192);
            Logger.LogInformation($"Converted {path} to thumbnail");
            return memoryStream.ToArray();
        }

        return null;
    }

    public object? Tag { get => _tag; set => SetProperty(ref _tag, value); }

    /// <summary>
    /// The base commit runs first. During a soft save the queued deletions stay pending, so the
    /// files still exist if the user later cancels.
    /// </summary>
    public override async Task Commit()
    {
        await base.Commit();

        if (!IsSoftSaving)
        {
            foreach (var deleted in _deleted)
            {
                await AttachmentManager.Delete(deleted.AttachmentInfo.Id);
            }
            _deleted.Clear();
        }
    }

    public override async Task<bool> TryRemove(TraitDataArrayItemEditor<MutableAttachmentTraitData, AttachmentTraitData, AttachmentInfo> toRemove)
    {
        // On success the editor is queued for deletion at the next full commit. A failed removal
        // leaves the queue unchanged.
        var result = await base.TryRemove(toRemove);

        if (result)
        {
            Logger.LogDebug("Marking attachment deleted");
            _deleted.Add((AttachmentItemEditor)toRemove);
            return true;
        }

        return false;
    }

    /// <summary>
    /// TryRemove already queues vm on success, and the Contains check stops a second entry, which
    /// would make Commit delete the same id twice. HasChangesAfterLoad flags the record as changed.
    /// </summary>
    internal async Task Delete(AttachmentItemEditor vm)
    {
        var result = await TryRemove(vm);

        if (result)
        {
            HasChangesAfterLoad = true;

            // Add to deleted list
            // Wait until commit to delete as the user might cancel.
            if (!_deleted.Contains(vm))
            {
                _deleted.Add(vm);
            }
        }
    }

    /// <summary>
    /// Calls base.Clear until no values remain. If a pass removes nothing, the loop logs an error
    /// and stops, so refused removals cannot loop forever.
    /// </summary>
    protected override async Task Clear()
    {
        while (ValuesCount > 0)
        {
            var count = ValuesCount;

            await base.Clear();

            if (count == ValuesCount)
            {
                Logger.LogError("Failed to clear attachment list");
                break;
            }
        }
    }

    /// <summary>
    /// Raised only from Dispose with disposing true.
    /// </summary>
    protected virtual void OnClean()
    {
        Clean?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Clean fires before base.Dispose runs, so handlers run before the base class
            // disposes.
            OnClean();
        }

        base.Dispose(disposing);
    }
}
