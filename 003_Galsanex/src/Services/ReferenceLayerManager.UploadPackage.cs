using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using DynamicData;
using DynamicData.Binding;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Sentry;
using Microsoft.ApplicationInsights.DataContracts;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map; using Galsanex;
using ValueTuple = System.ValueTuple;

using Galsanex.Models;
using Galsanex.Properties;
namespace Galsanex.Services;

public partial class ReferenceLayerManager : IReferenceLayerManager, IDisposable
{
	private async Task ShowUploadWarningIfMatchesProjectBlob(OfflineLayer offlineLayer, ReferenceLayerMenuItem? menuItem, IProgress<long> progressHandler,
		CancellationToken cancellationToken, ProjectReferenceLayerMetaData? existingReferenceLayer)
	{
		if (_storageManager.ActiveStorageInfo?.IsLocal ?? true)
			return;

		// Check if the file hash is the same as the currently linked project reference layer hash
		if (existingReferenceLayer?.Hash != null && existingReferenceLayer.Hash == await offlineLayer.GetFileHash() &&
		    existingReferenceLayer.BlobKey != null)
		{
			var offlineLayerFileHash = await offlineLayer.GetFileHash();
			_logger.LogDebug("File Hash {FileHash} is the same", offlineLayerFileHash);
			await ShowToastOnUI(new ToastNotification(StringResources.ReferenceLayer_UploadInvalidSameAsCloud, null, NotificationSeverity.Warning,
				null, null, NotificationPriority.Normal));
			return;
		}

		// Reached only when the hashes differ or no cloud copy exists, so the local sync-state
		// file decides whether to prompt at all.
		var getSyncStatusFile = await ReferenceLayerSyncStateFile.Get(offlineLayer);
		if (getSyncStatusFile.LayerSyncStatus == ReferenceLayerSyncStatus.Upload)
		{
			// If the file was marked as uploading we dont know what happened so dont ask a user to upload
			// this will then keep track of uploading and then once completed the file will be inform the user to make it required
			_logger.LogDebug($"File {offlineLayer.Name} is still marked as InProcess");
			// The user can always upload manually at this point
			return;
		}
		// The prompt's two actions map to required true or false; both choices still upload the
		// layer, only the Required flag differs.
		var userNotification =
			new UserNotification(
				string.Format(StringResources.ReferenceLayer_UploadToCloudPrompt,
					offlineLayer.FileName) + Environment.NewLine + string.Format(StringResources.ReferenceLayer_MakeLayerRequired, Environment.NewLine),
				StringResources.ReferenceLayer_UploadToCloudTitle);
			
		userNotification.SetUserActions
		(
			NotificationAction.ForAction(() => { _ = UploadReferenceLayerPackage(offlineLayer, menuItem, true, progressHandler, cancellationToken); },
				StringResources.ReferenceLayer_UploadToCloud),
			NotificationAction.ForAction(() =>
			{
				// Fire-and-forget: any exception from the upload is discarded here rather than
				// surfaced to the notification.
				_ = UploadReferenceLayerPackage(offlineLayer, menuItem, false, progressHandler, cancellationToken);	
				return Task.CompletedTask;
			},
				StringResources.ReferenceLayer_KeepLocal)
		);
			
		await userNotification.Show();
	}
	
	/// <summary>
	/// Errors are logged and tracked but never rethrown, so one bad layer leaves the caller to
	/// continue with whatever finished.
	/// </summary>
	public async Task InitializeReferenceLayerList(CancellationToken token)
	{
		try
		{
			// Re-build the reference layer cache list so it lines up with the Map.ActiveMap reference layer list
			var referenceLayerCacheList = new List<(Task copy, CancellationTokenSource cancellation)>();

			var offlineFiles = await OfflineLayers();

			foreach (var file in offlineFiles)
			{
				referenceLayerCacheList.Add(SetFileLayerDownload(file));
			}

			// Cancellation sources paired with each copy are not used here; only the copy tasks
			// are awaited.
			await Task.WhenAll(referenceLayerCacheList.Select(x => x.copy));
		}
		catch (Exception e)
		{
			_logger.LogWarning(e, "Failure to download reference layers");
			AnalyticsWrapper.TrackError(e, null, "Error downloading reference layers");
		}
	}

	/// <summary>
	/// Order matters: limits check, pending push sync, metadata with a fresh blob key, sync state
	/// saved as Upload, record updated, then the zip push.
	/// </summary>
	public async Task UploadReferenceLayerPackage(OfflineLayer offlineLayer, ReferenceLayerMenuItem? menuItem,
		bool required, IProgress<long> progressHandler, CancellationToken cancellationToken)
	{
		App.TrackEvent("Uploading Reference Layer", new Dictionary<string, string>
		{
			{ "FileExtension", !string.IsNullOrWhiteSpace(offlineLayer.FullPath) ? Path.GetExtension(offlineLayer.FullPath) : ""}
		});

		await SetFileStateIconViaMainThread(menuItem, AppIcon.FileDownload);

		// A failed limit check returns before the file is added to the in-play set, so no cleanup
		// is needed for that path.
		if (!await CheckReferenceLayerLimits(offlineLayer, menuItem))
			return;
		
		// Pending local changes are pushed first so the new layer record is not sent ahead of
		// earlier edits.
		if (ProjectStorage.PendingPushOperations > 0)
		{
			await ShowToastOnUI(new ToastNotification(StringResources.ReferenceLayer_SyncingBeforeUpload, null, NotificationSeverity.Information,
				null, null, NotificationPriority.Normal));
			
			await _synchronizationController.ManualSync(ProjectStorage);	
		}

		// Dont track a new layer on this device until after validation
		_deviceRequestsInPlayForThisDevice.Add(offlineLayer.FileName);
		// May not have a blobKey or meta data
		var blobKey = DorneBex.DataSync.FirebaseIDGenerator.GenerateID();
		// A fresh blob key is used on both branches, so re-uploading an existing layer always
		// points the record at a new blob.
		ProjectReferenceLayerMetaData metaData;
		// This is an existing file we are creating a reference layer from, a new reference layer will already have metadata
		// Got to do an update
		if (offlineLayer.MetaData != null)
		{
			metaData = offlineLayer.MetaData with { BlobKey = blobKey, Required = required};
		}
		else
		{
			//Otherwise create new meta data
			var bk = blobKey;
			var fileName = offlineLayer.FileName;
			var size = offlineLayer.FileSizeInBytes;
			var hash = await offlineLayer.GetFileHash();
			metaData = new ProjectReferenceLayerMetaData(bk, fileName, size, hash, required);
		}

		// Layers like images are not populated with geo extent, go out and get it when we confirm the file is also there
		// otherwise its impossible to go back and check the file has geo extent (we delete sidecar files,etc.)
		if (offlineLayer.OfflineType == OfflineType.Image && metaData.Extent == null)
			await offlineLayer.ConnectAsync(new ResourceConnectionManager<FileStream>(() => new FileStream(offlineLayer.FullPath, FileMode.Open,
				FileAccess.Read, FileShare.Read), _ => Task.CompletedTask, true), async _ => { });

		
		// Sync state first so the file is marked a uploading even when offline
		await ReferenceLayerSyncStateFile.Save(offlineLayer, ReferenceLayerSyncStatus.Upload);
		
		// Upload to dataSync server
		var uploading = metaData;
		
		// Create a network record
		// This is not necessary but we create it before to check and ensure that the file size does not overwhelm the allocated storage
		// if it does let the user know
		// it causes a fail on the sync request if the file if its going to be zipped will be too large from the rest file uploader
		// Transfers container but hash on other side does not match
		metaData = await UpdateReferenceLayerSetting(uploading, record => record with { TransferId = null });
		
		// From here on the catch deletes the setting on failure, undoing the record created just
		// above.
		_logger.LogInformation($"Uploading reference layer {offlineLayer.Name} ({blobKey})");
		
		try
		{
			await ZipFileAndPushToBlobStorage(offlineLayer, offlineLayer.FullPath, cancellationToken, progressHandler);

			await ShowToastOnUI(new ToastNotification(string.Format(Properties.StringResources.ReferenceLayer_HasBeenUploaded, offlineLayer.FileName), null,					NotificationSeverity.Information, null, null, NotificationPriority.Normal));
		}
		
		
		catch (Exception e)
		{	
			//Remove the setting immediately this file was never uploaded
			// SignalR will come and delete it as the other devices see the file is deleted anyways
			// but we cant count on being offline or signalR delay to not create a bad state (upload hanging forever)
			await DeleteReferenceLayerSetting(offlineLayer.FileName);
		
			await SetFileStateIconViaMainThread(menuItem, AppIcon.None);
			
			// The failure is rethrown after cleanup, so callers still see it; the finally block
			// runs either way.
			throw;
		}

		finally
		{
			// Runs on success and failure alike so the map layer list reflects the layer's current
			// state, and the file name always leaves the in-play set.
			MapLayerService.AddOrUpdateOfflineLayer(offlineLayer);

			_deviceRequestsInPlayForThisDevice.Remove(offlineLayer.FileName);
		}
	}
	
	/// <summary>
	/// Returns null both when the image carries no bounding box and when reading throws; callers
	/// cannot tell the two apart.
	/// </summary>
	public async Task<GeographicExtent?> ReadGeoExtentFromFile(OfflineLayer layer)
	{
		try
		{
			// FileShare.Read lets other readers open the image while its metadata is parsed.
			await using FileStream stream = new(layer.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			
			var result = await GeoImageMetaDataReader.TryRead(stream, SpatialReferenceServices, _logger);
	
			return result?.BoundingBox;
		}

		catch (Exception e)
		{
			_logger.LogWarning(e, "Failed to read geographic extent from {FileName}", layer.FileName);

			return null;
		}
	}
}
