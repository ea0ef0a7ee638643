/*
 * A view model that edits one attachment value of a record, either on its own or as one item
 * inside an AttachmentArrayEditor. It exposes lazily built commands to delete, download, preview,
 * rename, share and view the file. Commit uploads a file picked from disk through the attachment
 * manager, then cleans up that file when it came from a cache folder. Preview, Share and View all
 * get a file on disk through GetLocalFilePath, which reuses the picked file while it is unsaved
 * and otherwise downloads into a Downloads folder. OnLoadAsync checks the local cache, and a
 * cached copy marks the item as saved, so FilePath, IsSaved and IsDownloadedLocal together steer
 * what Commit and the commands do.
 */
using System.Buffers.Binary;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows.Input;
using Azure;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Mvvm.Core.Notification;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;

namespace Galsanex.ViewModel.TraitDataValues.Editors;

[SuppressMessage("Maintainability", "CA1506:Avoid excessive class coupling", Justification = "It's the PITA class.")]
public class AttachmentItemEditor : TraitDataArrayItemEditor<MutableAttachmentTraitData, AttachmentTraitData, AttachmentInfo>, IAttachmentRenderer
{
    /// <summary>
    /// Each command field is filled on first access of its property and reused after that, so
    /// bindings always see the same command instance.
    /// </summary>
    private AsyncRelayCommand? _deleteCommand;
    private AsyncRelayCommand<string>? _downloadCommand;
    /// <summary>
    /// Stays null until LoadDownloadedStatus finishes; it becomes true after a successful Download.
    /// </summary>
    private bool? _isDownloadedLocal;
    /// <summary>
    /// True once Commit has stored the file or a local cached copy was found; it stops repeat
    /// uploads and stops GetLocalFilePath from reusing FilePath.
    /// </summary>
    private bool _isSaved;
    private AsyncRelayCommand? _previewCommand;
    private AsyncRelayCommand? _renameCommand;
    private AsyncRelayCommand? _shareCommand;
    private AsyncRelayCommand? _viewCommand;
    private AsyncRelayCommand? _renameAndSaveCommand;

    //This constructor is used by implicit types  
    public AttachmentItemEditor(IRecordValueEditor host, MutableAttachmentTraitData traitData, IAttachmentManager attachmentManager)
        :base(host, traitData)
    {
        AttachmentManager = attachmentManager;
        // Without an original value the editor falls back to a new AttachmentInfo with an empty
        // name, so AttachmentInfo is non-null after this constructor.
        AttachmentInfo = TraitData.Original?.Value ?? AttachmentInfo.Create(string.Empty);
        DisplayValue = AttachmentInfo?.Name;
    }

    //This constructor is used by list types 
    public AttachmentItemEditor(AttachmentArrayEditor parent, AttachmentInfo value)
        : base(parent, value)
    {
        // When the parent has no manager, one is resolved from the IoC container.
        AttachmentManager = parent.AttachmentManager ?? App.Ioc.Get<IAttachmentManager>();
        AttachmentInfo = value;
        DisplayValue = AttachmentInfo?.Name;
    }

    public IAttachmentManager AttachmentManager { get; }

    public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete);

    public AsyncRelayCommand<string> DownloadCommand => _downloadCommand ??= new AsyncRelayCommand<string>(Download);

    /// <summary>
    /// Relies on DisplayValue having been set from the attachment name by a constructor or by
    /// Rename(string).
    /// </summary>
    public string FileName => DisplayValue!;

    /// <summary>
    /// Holds either a file the user picked for upload or the copy written by GetLocalFilePath;
    /// CleanupTempFile resets it to null after deleting a cache file.
    /// </summary>
    public string? FilePath { get; set; }

    public bool HasThumbnail => Thumbnail != null;

    public bool? IsDownloadedLocal
    {
        get => _isDownloadedLocal;
        internal set => SetProperty(ref _isDownloadedLocal, value);
    }

    public bool IsSaved
    {
        get => _isSaved;
        private set => SetProperty(ref _isSaved, value);
    }

    /// <summary>
    /// The command stays disabled unless the attachment carries thumbnail bytes.
    /// </summary>
    public ICommand PreviewCommand => _previewCommand ??= new AsyncRelayCommand(Preview, CanPreview);

    public AsyncRelayCommand RenameCommand => _renameCommand ??= new AsyncRelayCommand(() => Rename(false));

    public ICommand RenameAndSaveCommand => _renameAndSaveCommand ??= new AsyncRelayCommand(() => Rename(true));

    public ICommand ShareCommand => _shareCommand ??= new AsyncRelayCommand(Share);

    public byte[]? Thumbnail => AttachmentInfo.Thumbnail;

    public AttachmentInfo AttachmentInfo { get; }

    /// <summary>
    /// Viewing needs a local process launch, so the command is disabled on the Web platform.
    /// </summary>
    public ICommand ViewCommand => _viewCommand ??= new AsyncRelayCommand(View, () => App.Platform != ApplicationPlatform.Web);

    public async Task Download(string? savePath)
    {
        // With no save path and a local copy present, the file opens straight away with no
        // download progress shown.
        if (savePath == null &&
            await AttachmentManager.HasLocal(AttachmentInfo.Id))
        {
            await View().ConfigureAwait(false);
            return;
        }

        //Show progress, because we might need to download to show the attachment
        ProgressMessage progressMessage = new ProgressMessage(IsDownloadedLocal == false || IsDownloadedLocal == null ? StringResources.Common_Downloading : null);
        // The progress text reads "downloading" only when the file is not known to be local;
        // otherwise it has no text.
        await progressMessage.Show().ConfigureAwait(false);

        try
        {
            try
            {
                // Fetches by the original trait data and this item's Index, so a renamed but
                // uncommitted item still resolves the stored attachment.
                Attachment data = await AttachmentManager.Get(TraitData.Original, Index).ConfigureAwait(false);

                //Save it to the provided path.
                if (!string.IsNullOrWhiteSpace(savePath))
                {
                    await File.WriteAllBytesAsync(savePath, data.Data);
                    await ToastNotification.ShowSuccess(string.Format(StringResources.Attachment_DownloadedToFormat,
                        TraitData.Value?.Name ?? StringResources.Attachment_DefaultName, savePath));
                }
                else
                {
                    // Reached for a null path with no local copy or for a blank path; View
                    // downloads again through GetLocalFilePath.
                    await View().ConfigureAwait(false);
                }

                // Set only after the write or the view completed without throwing.
                IsDownloadedLocal = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("An error occurred while downloading attachment {AttachmentId} to {path}. Record Id: {RecordId}. Attachment Name: {AttachmentName}", TraitData.Value?.Id, savePath, Record.Id, TraitData.Value?.Name);

                // A missing blob is logged as a warning without the exception, and any other
                // failure is logged with it; both cases end in the same error toast.
                if (ex is RequestFailedException { ErrorCode: "BlobNotFound" })
                {
                    Logger.LogWarning("Attachment was not found in the cloud");
                }
                else
                {
                    Logger.LogError(ex, "Failed to download attachment");
                }

                await ToastNotification.ShowError(string.Format(StringResources.Attachment_FailedToDownloadFormat, TraitData.Value?.Name));
            }
        }
        finally
        {
            // The outer finally hides the progress message whether the download succeeded or
            // failed.
            await progressMessage.Hide().ConfigureAwait(false);
        }
    }

    protected override async Task OnLoadAsync()
    {
        // The base load and the cache check start together and are awaited as a pair.
        var loadParentTask = base.OnLoadAsync();

        var loadCloudTask = LoadDownloadedStatus();

        await Task.WhenAll(loadParentTask, loadCloudTask).ConfigureAwait(false);
    }

    public Task Rename(string name)
    {
        // With no current value, nothing is renamed and only an error is logged.
        if (Value == null)
        {
            Logger.LogError("Failed to rename attachment");
            return Task.CompletedTask;
        }

        //Update the DisplayValue
        Value = Value with { Name = name };
        DisplayValue = name;
        OnPropertyChanged(nameof(FileName));
        return Task.CompletedTask;
    }

    public override async Task Commit()
    {
        // The trait data is committed before the file upload is tried.
        await base.Commit().ConfigureAwait(false);

        if (!IsSaved && !string.IsNullOrWhiteSpace(FilePath))
        {
            //Don't save an attachment while in soft save and the record is deactivated.
            if (Record.Original?.IsActive != true && IsSoftSaving)
            {
                // Skipped when the original record is missing or inactive during a soft save;
                // IsSaved stays false, so a later full commit still uploads.
                Logger.LogTrace("Skipping attachment save because it's a soft save");
                return;
            }

            // Uses the first non-null of the edited value, the trait data value and the
            // AttachmentInfo given at construction.
            AttachmentInfo? attachmentInfo = Value ?? TraitData.Value ?? AttachmentInfo;

            Logger.LogDebug("Storing attachment for upload {AttachmentPath}", FilePath);

            try
            {
                // Set before any await, so a second Commit running at the same time does not
                // upload again; the catch block sets it back to false.
                IsSaved = true;
                // If the manager already holds this Id, the upload is skipped; IsSaved stays true
                // and the finally block still cleans up the file.
                bool alreadyExist = await AttachmentManager.HasLocal(attachmentInfo.Id);
                if (alreadyExist)
                {
                    Logger.LogWarning("Attachment already exists in attachments table");
                    return;
                }

                string fileName = Path.GetFileName(FilePath);

                string mimeType = GetMimeType(fileName);

                // The stream stays open until Create completes and is disposed when the try block
                // exits.
                await using FileStream stream = File.OpenRead(FilePath);

                Logger.LogInformation("Saving attachment to storage: {Id}-{Name}-{ThumbnailLength}", attachmentInfo?.Id, attachmentInfo?.Name, attachmentInfo?.Thumbnail?.Length);

                // The attachment is built with an empty data array, and its content is passed
                // separately as the stream.
                await AttachmentManager.Create(new Attachment(attachmentInfo, Record.Id, Index, [],
                        attachmentInfo!.Name, mimeType, false), stream)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Failed to save {DisplayValue}. Field: {TraitName} on recordType {RecordTypeTrait?_RecordType_Name} at file path {FilePath}", DisplayValue, TraitName, RecordTypeTrait?.RecordType.Name, FilePath);
                Logger.LogError("Failed to save attachment for upload");

                // During a soft save the failure is only logged and no toast is shown.
                if (!Parent.RecordEditor.IsSoftSaving)
                {
                    Logger.LogError(e, "Failed to save attachment");
                    // FileNotFoundException is tested before IOException because it derives from
                    // it; for example, a deleted file shows the missing-file message rather than
                    // the access message.
                    string message = e is FileNotFoundException
                        ? string.Format(StringResources.FileMissingErrorMessageFormat, FileName)
                        : e is IOException
                            ? string.Format(StringResources.FileAccessErrorMessageFormat, FileName)
                            : StringResources.AttachmentSaveErrorMessage;

                    ToastNotification toast = new(message, null, NotificationSeverity.Error);
                    // Error toasts for failed saves stay on screen for 12 seconds.
                    toast.Timeout = TimeSpan.FromSeconds(12);
                    await toast.Show();
                }

                // If we failed to save the attachment, remove the attachment trait data, let the user save again
                MarkForDelete(true);
                // After the item is marked for deletion, IsSaved returns to false and the base
                // commit runs again, so the trait data drops the item and the user can save again.
                IsSaved = false;
                await base.Commit().ConfigureAwait(false);
                return;
            }
            finally
            {
                // Runs after success, after the already-exists return and after failure.
                CleanupTempFile();
            }
        }
        else
        {
            if (IsSaved)
            {
                Logger.LogDebug("Attachment '{0}' already saved", FileName);
            }
            else
            {
                // No file path and not saved: the method returns without setting IsSaved.
                Logger.LogWarning("Not saved, but attachment file path is '{0}'", FilePath);
                return;
            }
        }

        // Reached after a successful upload, or when the item was already saved and no upload was
        // needed.
        IsSaved = true;
    }

    private void CleanupTempFile()
    {
        // Only on non-Windows platforms, outside soft saves, and for paths containing "cache/":
        // the file is deleted, then its folder if that folder is now empty, and FilePath is
        // cleared.
        if (App.Platform != ApplicationPlatform.Windows && FilePath!.Contains("cache/")
                                                        && !IsSoftSaving)
        {
            Logger.LogDebug($"Cleaning up temporary attachment file: {FilePath}");
            File.Delete(FilePath);

            string? directory = Path.GetDirectoryName(FilePath);
            if (directory != null && !Directory.EnumerateFiles(directory).Any())
            {
                Directory.Delete(directory);
            }

            FilePath = null;
        }
    }

    private static string GetMimeType(string filename)
    {
        string extension = Path.GetExtension(filename);
        // The MIME type comes only from the extension, for example ".pdf" from "report.pdf".
        return extension.ToMimeType();
    }

    internal protected override bool CommitToTraitData()
    {
        // An unsaved attachment always reports a change, so the commit continues until the upload
        // succeeds.
        return base.CommitToTraitData() || HasChangesAfterLoad || TraitData.GetHasChanges() || !IsSaved;
    }

    private bool CanPreview()
    {
        return HasThumbnail;
    }

    private async Task Delete()
    {
        Logger.LogInformation("Deleting attachment {DisplayValue} TraitDataId:{TraitDataId} Index:{Index} AttachmentId: {AttachmentInfo_Id}", DisplayValue, TraitData.Id, Index, AttachmentInfo.Id);
        // The item is marked for deletion before it is removed from its parent.
        MarkForDelete(true);

        await Remove();
    }

    /// <summary>
    /// Gets an attachment save to a temporary file and return its path.
    /// </summary>
    /// <param name="progressMessage"></param>
    /// <returns></returns>
    private async Task<FilePath> GetLocalFilePath(ProgressMessage progressMessage)
    {
        // A picked file is reused only while it is unsaved and still on disk.
        if (!IsSaved && FilePath is not null && File.Exists(FilePath))
        {
            progressMessage.Status = $"{StringResources.Opening} {DisplayValue}";

            return new FilePath(FilePath);
        }

        progressMessage.Status = $"{StringResources.Downloading} {DisplayValue}";

        Attachment data = await AttachmentManager.Get(OriginalTraitData, Index).ConfigureAwait(false);

        //Save it to a temporary location
        DirectoryPath directory = new DirectoryPath(App.Ioc.Get<ILocations>().LocalUserAppDataRoot).Combine("Downloads");
        directory.Touch();
        // GetFileName drops any folder part of the name, so "a/b.txt" is written as "b.txt" inside
        // Downloads; blank, "." and ".." names throw.
        string localName = Path.GetFileName(FileName);
        if (string.IsNullOrWhiteSpace(localName) || localName == "." || localName == "..")
        {
            throw new InvalidOperationException($"Invalid attachment file name '{FileName}'");
        }

        FilePath filePath = directory.CombineWithFilePath(localName);

        // An existing file with the same name in Downloads is overwritten.
        await File.WriteAllBytesAsync((string)filePath, data.Data);
        // Recording the path lets later calls reuse the download while IsSaved is false.
        FilePath = (string)filePath;

        Logger.LogTrace("Temp attachment path: {0}", filePath);

        return filePath;
    }

    private async Task<bool> HasLocalCache()
    {
        var attachment = Value ?? TraitData.Value ?? AttachmentInfo;
        // Items not yet in the database are reported as not cached without asking the manager.
        return ExistsInDatabase && await AttachmentManager.HasLocal(attachment.Id);
    }

    private async Task Preview()
    {
        //Show progress, because we might need to download to show the attachment
        await using ProgressMessage progressMessage = await ProgressMessage.ShowAsync(null).ConfigureAwait(false);

        try
        {
            FilePath filePath = await GetLocalFilePath(progressMessage).ConfigureAwait(false);
            // The progress message is hidden before the preview dialog opens so it does not cover
            // it.
            await progressMessage.Hide().ConfigureAwait(false);

            var message = new ImagePreviewMessage(new ImagePreviewViewModel(filePath));
            await message.Show().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await ToastNotification.ShowError(StringResources.AttachmentOpenErrorMessage);
        }
    }

    private async Task Rename(bool save)
    {
        string fileName = FileName;
        // The extension is kept without its dot so the prompt shows only the base name, for
        // example "report" for "report.pdf".
        string fileExtention = Path.GetExtension(fileName).Trim('.');
        string fileNameOnly = Path.GetFileNameWithoutExtension(fileName);
        TextInputMessage message = new(StringResources.AttachmentName, fileNameOnly,
            inputName => !string.IsNullOrWhiteSpace(inputName) ? null : StringResources.Validation_AttachmentNameEmpty);
        string newName = await message.GetTextFromUser().ConfigureAwait(false);

        //Make sure we still have the file extension
        if (!Path.GetExtension(newName).Trim('.').Equals(fileExtention, StringComparison.OrdinalIgnoreCase))
        {
            // A missing or different extension gets the old one added, so "summary" becomes
            // "summary.pdf" and "summary.txt" becomes "summary.txt.pdf".
            newName += $".{fileExtention}";
        }

        // The comparison ignores case, so a change only in letter case, such as "Report.pdf" to
        // "report.pdf", is not applied.
        if (!string.Equals(newName, fileName, StringComparison.OrdinalIgnoreCase))
        {
            //Rename will automatically update the DisplayValue
            await Rename(newName).ConfigureAwait(false);

            if (save)
            {
                Logger.LogDebug("Saving renamed attachment");

                // An array item commits its whole parent array, while a single editor commits
                // itself.
                if (ParentArray != null)
                {
                    //Array editor
                    await ParentArray.Commit();
                }
                else
                {
                    //Single editor
                    await Commit().ConfigureAwait(false);
                }
            }
        }
    }

    private async Task Share()
    {
        await using ProgressMessage progressMessage = await ProgressMessage.ShowAsync(null).ConfigureAwait(false);

        var shareService = App.Ioc.Get<IShareService>();
        try
        {
            FilePath filePath = await GetLocalFilePath(progressMessage).ConfigureAwait(false);

            progressMessage.Status = $"{StringResources.Sharing} {DisplayValue}";
            // The file is handed to the platform share service once a local copy exists.
            await shareService.ShareFile(filePath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await ToastNotification.ShowError(StringResources.AttachmentOpenErrorMessage);
        }
    }

    private async Task View()
    {
        await using ProgressMessage progressMessage = await ProgressMessage.ShowAsync(null).ConfigureAwait(false);

        var locations = App.Ioc.Get<ILocations>();
        try
        {
            FilePath filePath = await GetLocalFilePath(progressMessage).ConfigureAwait(false);

            progressMessage.Status = $"{StringResources.Opening} {DisplayValue}";
            // The file opens in the default handler started by the locations service.
            await locations.StartProcess((string)filePath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, ex.Message);
            await ToastNotification.ShowError(StringResources.AttachmentOpenErrorMessage);
        }
    }

    public override object? GetRawValue()
    {
        // Returns the trait data value, not this item's possibly edited Value.
        return TraitData?.Value;
    }

    #region ITraitDataRenderer

    ILogger ITraitDataRenderer.Logger => Logger;

    #endregion

    /// <summary>
    /// A value with a null or empty Id counts as empty whatever its name is.
    /// </summary>
    public override bool IsNullOrEmpty(AttachmentInfo? value) => value == null || string.IsNullOrEmpty(value.Id);

    private async Task LoadDownloadedStatus()
    {
        IsDownloadedLocal = await HasLocalCache().ConfigureAwait(false);
        if (IsDownloadedLocal == true)
        {
            // A cached copy counts as saved, so Commit does not upload it again and
            // GetLocalFilePath downloads it instead of reusing FilePath.
            IsSaved = true;
        }
    }
}
