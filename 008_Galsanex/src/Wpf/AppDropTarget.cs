using GongSolutions.Wpf.DragDrop;
using Microsoft.Extensions.Logging;
using DorneBex.Core.IO;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using System.Windows;
using System.Linq;
using System;
using Galsanex.Wpf.Properties;
using System.IO;
using Galsanex.ViewModel;
using Galsanex.Services;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace Galsanex.Wpf;

/// <summary>
/// Handles dragging and dropping files into the app
/// </summary>
internal class AppDropTarget(IImportFlowSelector importFlowSelector, ILogger logger, IViewNavigation viewHost, IViewPresenter viewPresenter) : IDropTarget
{
    private readonly IImportFlowSelector _importFlowSelector = importFlowSelector ?? throw new ArgumentNullException(nameof(importFlowSelector));
    private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly IViewNavigation _viewHost = viewHost;
    private readonly IViewPresenter _viewPresenter = viewPresenter;
    /// <summary>
    /// Only the first dropped path is checked; a drag that is not a single existing file is left
    /// unhandled so the window shows no copy cursor.
    /// </summary>
    public void DragEnter(IDropInfo dropInfo)
    {
        var dropFile = GetDropFilePath(dropInfo);
        if (dropFile?.Exists == true)
        {
            dropInfo.Effects = DragDropEffects.Copy;
        }
        else
        {
            dropInfo.NotHandled = true;
        }
    }
    /// <summary>
    /// Re-checks the same rule on every move so the effect stays in step with DragEnter.
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        var dropFile = GetDropFilePath(dropInfo);
        if (dropFile?.Exists == true)
        {
            dropInfo.Effects = DragDropEffects.Copy;
        }
        else
        {
            dropInfo.NotHandled = true;
        }
    }
    public void DragLeave(IDropInfo dropInfo)
    {

    }

    /// <summary>
    /// Extract file path(s) from drop data, accounting for different input types
    /// </summary>
    private static string[] ExtractFileDropData(IDataObject dataObject)
    {
        var obj = dataObject.GetData(DataFormats.FileDrop);

        // FileDrop data may come as an array or as a single string; anything else gives an empty
        // list, so callers see no file rather than an exception.
        return obj is string[] fileDropList
            ? fileDropList
            : obj is string fileDrop
            ? [fileDrop]
            : [];
    }

    public void Drop(IDropInfo dropInfo)
    {
        var dropFile = GetDropFilePath(dropInfo);
        if (dropFile?.Exists != true)
        {
            dropInfo.NotHandled = true;
            return;
        }

        // If there's an open dialog, give it the drop if it can handle it
        if (_viewPresenter.DialogContent is IFileDropHandler actionableDialog
            && actionableDialog.Drop(dropInfo, dropFile))
        {
            return;
        }

        // Give the current view a chance to handle it, if it can
        if (_viewPresenter.Content is IFileDropHandler actionableView
            && actionableView.Drop(dropInfo, dropFile))
        {
            return;
        }

        // Don't try to import record files for this drop as they may be using the drop to
        // attach photos or the like
        if (_viewHost?.CurrentScreen is EditRecordMessage)
        {
            dropInfo.NotHandled = true;
            return;
        }

        // Import runs off the UI thread; the stream is disposed when the import task finishes, so
        // StartSharedImport must finish reading before it returns.
        Task.Run(async () =>
        {
            try
            {
                using var stream = File.OpenRead(dropFile);
                var file = new SharedFile(new Uri(dropFile, UriKind.Absolute), null, dropFile.Name, stream);
                await _importFlowSelector.StartSharedImport(file, ShareAction.Detect).ConfigureAwait(false);
            }
            catch
            {
                await ToastNotification.ShowError(StringResources.ImportFile_Error);
                // Rethrowing after the toast lets SafeFireAndForget log the exception through the
                // injected logger.
                throw;
            }
        }).SafeFireAndForget(_logger);
    }

    /// <summary>
    /// Get the first file drop info from the drop, if there is file drop data
    /// </summary>
    /// <param name="dropInfo">The drop info</param>
    /// <returns>The first file dropped on the drop info, or null</returns>
    private static FilePath? GetDropFilePath(IDropInfo dropInfo)
    {
        // Data may be a shell data object or a plain string path; any other payload yields null.
        string? dropData = dropInfo.Data switch
        {
            IDataObject dataObject when dataObject.GetDataPresent(DataFormats.FileDrop) => ExtractFileDropData(dataObject).FirstOrDefault(),
            string { } filepath => filepath,
            _ => null,
        };

        // Empty strings and paths that fail validation return null, which every caller treats as
        // not droppable.
        if (string.IsNullOrEmpty(dropData)
            || !DirectoryPath.ValidatePath(dropData, out _))
        {
            return null;
        }

        return new(dropData);
    }
}
