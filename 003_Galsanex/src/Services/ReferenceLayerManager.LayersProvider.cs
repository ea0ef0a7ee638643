using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Azure;
using Azure.Storage.Blobs.Models;
using Ical.Net;
using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SkiaSharp;
using Galsanex.Configuration;
using Galsanex.Diagnostics;
using Galsanex.Properties;
using Galsanex.Services.Pdf;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
	/// <summary>
	/// Downloads reference layers from the layers provider and copies them over to the specified
	/// directory, firing a callback.
	/// </summary>
	/// <param name="metaData">Meta data for the attachment.</param>
	/// <param name="menuItem">The menu item used to show state information to the user in the
	/// UI.</param>
	/// <param name="tokenSource">Cancellation token source to allow the operation to be cancelled.</param>
	/// <param name="progressHandler">
	/// Handler that is invoked when progress changes and indicates how many bytes have been
	/// processed.
	/// </param>
	public async Task<bool> DownloadLayersFromLayersProviderAsync(ProjectReferenceLayerMetaData metaData,
		ReferenceLayerMenuItem menuItem, CancellationTokenSource tokenSource, IProgress<long> progressHandler)
	{
		string? currentFileName = null;

		DirectoryPath? cacheDir = null;
		DirectoryPath? tempDir = null;
		try
		{
			cacheDir = metaData.GetLayerPath(projFileName: ProjFileName);
			tempDir = metaData.GetLayerPath(projFileName: ProjFileName, useTemp: true);

			// The temp folder is always wiped and recreated, so files from an earlier, interrupted
			// run are never mixed in.
			try
			{
				// Make sure we have a clean slate to download to.
				if (tempDir.Exists)
					tempDir.Delete(true);
				tempDir.Create();
			}
			catch (Exception ex) when (ex is IOException or ObjectDisposedException or
				UnauthorizedAccessException)
			{
				_logger.LogError(ex, "Failed to create cache directory");

				await ShowToastOnUI(new ToastNotification(
					StringResources.GeneralUnableToAccessStorageWithRetry, null, NotificationSeverity.Error));
				return false; // We need the folder, so this really was an error.
			}

			// First, see if we already have the files. If they are not current, delete them and
			// redownload them.
			if (cacheDir.Exists && !await IsReferenceLayerCurrentAsync(metaData, cacheDir))
			{
				// A stale cache that cannot be deleted is only logged here. The second delete
				// before the move decides whether the download can finish.
				if (!TryDeleteDirectory(cacheDir.FullPath))
					_logger.LogError("Failed to delete the cache reference directory, {ReferenceDir}",
						cacheDir.FullPath);
			}

			// Download the SyncStateFile.
			var syncStateFile = await DownloadFileFromReferenceLayerAsync<ReferenceLayerSyncStateFile>(
				metaData.SyncStateFileUrl!, Path.Combine(tempDir.FullPath, metaData.Name,
					"ReferenceLayerState"));

			var anyWarnings = false;
			foreach (var outputFileName in syncStateFile.FileNames)
			{
				try
				{
					currentFileName = outputFileName;
					try
					{
						// The full layer size is reported before and after each file, not per
						// byte. A progress bar sees the same value on every call.
						progressHandler.Report(metaData.FileSizeInBytes);
						UpdateMenuItemState(menuItem, AppIcon.ProgressDownloading);

						var outputPath = Path.Combine(tempDir.FullPath, outputFileName);
						// File names come from the downloaded sync state file. A name that
						// resolves outside the temp folder ends the whole download, and nothing is
						// written for it.
						if (!IsPathInsideDirectory(outputPath, tempDir.FullPath))
						{
							_logger.LogError("Reference layer file name {FileName} resolves outside the download directory",
								outputFileName);
							UpdateMenuItemState(menuItem, AppIcon.Error);
							return false;
						}

						var outputFile = new FilePath(outputPath);
						var metaDataApiClient = new MetaDataApiClient(_offlineContext);
						var blobPath = PathHelper.PathCombine(
							metaData.LayerRef, SyncStateFileHelper.Version(currentFileName),
							HttpUtility.UrlEncode(currentFileName));
						var response = await metaDataApiClient
							.DownloadBlobTaskAsync(Ticket, blobPath, outputFile, tokenSource.Token)
							.ConfigureAwait(false);

						if (response.IsNull || response.Status != 200)
						{
							await ShowToastOnUI(new ToastNotification(
								StringResources.GeneralUnableToAccessStorageWithRetry, null, NotificationSeverity.Error));
							return false;
						}

						progressHandler.Report(metaData.FileSizeInBytes);

						var md5 = response.Value.ContentHash?.ToBase64String();

						// The blob's version segment is expected to equal the base64 MD5 the
						// storage service reports. A mismatch or a missing hash only warns; the
						// file is kept and the download continues.
						if (md5 == null ||
							!string.Equals(SyncStateFileHelper.Version(outputFileName), md5,
								StringComparison.OrdinalIgnoreCase))
						{
							var warning = string.Format(StringResources.ReferenceLayer_InvalidMd5Warning,
								currentFileName);
							// Cache this so we can apply it to the final notification later.
							await ShowToastOnUI(new ToastNotification(warning,
								null, NotificationSeverity.Warning));
							anyWarnings = true;
						}
					}
					catch (Exception ex) when (ex is RequestFailedException or
						UnauthorizedAccessException or ArgumentNullException)
					{
						_logger.LogError(ex, "Failed to copy reference layer");
						UpdateMenuItemState(menuItem, AppIcon.Error);
						return false;
					}
					catch (TaskCanceledException)
					{
						UpdateMenuItemState(menuItem, AppIcon.ProgressCancel);
						// The UI cancelled: stop here, so the incomplete layer is not applied.
						throw;
					}
				}
				catch (Exception ex) when (ex is AggregateException or TaskCanceledException)
				{
					// The UI cancelled: the outer handler ends the download without applying it.
					throw;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex,
						"DownloadLayersFromLayersProviderAsync failed for the Reference Layer Syncstate file {SyncStateFileName}",
						currentFileName);
					UpdateMenuItemState(menuItem, AppIcon.Error);
					return false;
				}
			}

			await ParseProjFile(tempDir, syncStateFile, metaData.Name);

			// We do this as a last step so that we don't get tricked into believing there are no
			// updates when we try to get the latest layers because of a failure.
			syncStateFile.Apply(tempDir);

			// The old cache must be gone before the move, because Directory.Move fails when the
			// destination exists. If it is still in use, the new files stay in the temp folder and
			// the call reports failure.
			if (!TryDeleteDirectory(cacheDir.FullPath))
			{
				await ShowToastOnUI(new ToastNotification(
					StringResources.ReferenceLayerCacheFolderBeingUsed,
					null,
					NotificationSeverity.Error));
				return false;
			}

			// Move the contents of tempDir to cacheDir
			Directory.Move(tempDir.FullPath, cacheDir.FullPath);

			UpdateMenuItemState(menuItem, AppIcon.Ok);

			// Add an extra note at the end if we had any MD5 mismatch warnings.
			if (anyWarnings)
			{
				await ShowToastOnUI(new ToastNotificationWarning(
					StringResources.ReferenceLayer_InvalidMd5DetectedProperlyReloadReferenceLayers
				));
			}
			else
			{
				// Only read this if we aren't going to get a warning.
				var message = string.Format(StringResources.ReferenceLayer_Download_Complete,
					metaData.DisplayName);
				await ShowToastOnUI(new ToastNotification(message));
			}
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or AggregateException
			or ArgumentNullException)
		{
			_logger.LogError(ex, "Layer Provider download failed for {CurrentFileName}", currentFileName);
			UpdateMenuItemState(menuItem, AppIcon.Error);
			return false;
		}
		catch (ObjectDisposedException)
		{
			// Operation was cancelled by the user, this is safe to ignore.
		}
		catch (TaskCanceledException)
		{
			UpdateMenuItemState(menuItem, AppIcon.ProgressCancel);
		}

		Debug.Assert(cacheDir != null);
		Debug.Assert(tempDir != null);
		return true;
	}

	/// <summary>
	/// Only checks the size limit for the file extension and sets the upload icon. Returns false
	/// after showing the limit when the file is too large.
	/// </summary>
	public async Task<bool> UploadReferenceLayerAsync(OfflineLayer offlineLayer,
		ReferenceLayerMenuItem menuItem)
	{
		if (!ValidationHelper.ReferenceLayerWithinLimits(offlineLayer.FileSizeInBytes,
			    Path.GetExtension(offlineLayer.FileName), out var maxSize))
		{
			await ShowToastOnUI(new ToastNotification(
				string.Format(
					StringResources.ReferenceLayer_UploadInvalidFileSize, offlineLayer.FileName,
					StorageHelper.GetBytesReadable(offlineLayer.FileSizeInBytes), maxSize
				)));

			return false;
		}

		await SetFileStateIconViaMainThread(menuItem, AppIcon.Upload);

		return true;
	}

	/// <summary>
	/// Georeferences an image whose forward WKT we can't trust (uneditable / unknown CRS):
	/// render the PDF and ask the user to drop GCPs before it's ever tagged. Everything inside
	/// this branch only runs for that rare case.
	/// </summary>
	public async Task<GeoreferencedImport?> GeoreferenceUntaggedImageAsync(
		FilePath pdfFile, ISelectableLayerMapViewModel map)
	{
		if (!await ToastNotification.ShowConfirmation(StringResources.GcpGeoreferencingRequired))
			return null;

		var actualPdfFile = pdfFile;
		await _pdfRasterizer.TryGetDocumentInfo(pdfFile.Source.FilePath);
		// Only an external, valid rasterizer is used, and only for an unencrypted one-page PDF.
		// Otherwise the PDF itself is rendered.
		if (_pdfRasterizer is {IsInternal: false, IsValidService: true} &&
			_pdfRasterizer.DocumentInfo is {IsEncrypted: false, PageCount: 1})
		{
			var rasterFile = await _pdfRasterizer
				.TryRasterizeFirstPage((string)map.MapContext).ConfigureAwait(false);
			if (rasterFile is not null)
				actualPdfFile = rasterFile.Value;
		}

		var progressMsg = ProgressMessage.DeterminateProgress(
			StringResources.ReferenceLayer_RenderingPdf);
		var progressHandler = new Progress<double>(
			progress => progressMsg.Progress = (float)progress);

		await using var showProgressTask = showProgressOnUI(progressMsg);

		var tokenSource = new CancellationTokenSource();
		progressMsg.CancelCommand = new RelayCommand<ProgressMessage>(
			_ => { try { tokenSource.Cancel(); } catch (ObjectDisposedException) { } });

		SKBitmap? preview = null;
		var previewTask = _renderService.TryRenderToSkBitmap(
			actualPdfFile, tokenSource.Token, progressHandler);

		progressMsg.Progress = float.NaN; // indeterminate spinner instead of a stuck "0%" bar
		progressMsg.Title = StringResources.ReferenceLayer_CreatingReferenceLayer;

		preview = await previewTask;
		progressMsg.Progress = 1f;
		// The token source is disposed once rendering has returned. A cancel pressed after that
		// has nothing left to cancel and is ignored.
		tokenSource.Dispose();

		if (preview == null)
		{
			await ToastNotification.ShowError(StringResources.GcpGeoreferencingFailed);
			return null;
		}

		// The rendered preview's pixel size is recorded at 72 DPI, the PDF point unit. For
		// example, a 612×792 point page gives a 612×792 image. It is stored in a field, so
		// overlapping calls share it.
		_imageMetaData = new GeoImageMetaData
		{
			ImageSize = preview.Info.Size,
			ImageDpi = Dpi.FromPoints(72),
		};

		return await TryGeoreferenceImageAsync(actualPdfFile, _imageMetaData, map, null);
	}

	/// <summary>
	/// Resolves both paths before comparing, so ".." segments or a rooted name in the file name
	/// cannot slip past. Adding the trailing separator stops a sibling such as "cache2" from
	/// matching a base of "cache". The comparison is ordinal and case-sensitive.
	/// </summary>
	private static bool IsPathInsideDirectory(string path, string directory)
	{
		var basePath = Path.GetFullPath(directory);
		if (!Path.EndsInDirectorySeparator(basePath))
			basePath += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
	}
}
