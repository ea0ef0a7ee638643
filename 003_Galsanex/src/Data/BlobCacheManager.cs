/*
 * Manages attachment blobs for the active project storage by storing, looking up, deleting and
 * uploading them, and by fetching missing ones from blob storage. Storage is read from the project
 * manager on each access, so every call works on whichever storage is active at that moment. Get
 * tries the local cache first. Unless storage is offline only, it then downloads the blob and
 * loads the owning record at the same time, names the attachment from the trait's display text and
 * caches it. FindAttachmentsWithoutLocalCopy lists (trait data, index) pairs with no local copy,
 * and each pair can be passed straight to Get to fill it in.
 */
using DorneBex.DataSync.Abstractions;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Model;
using Galsanex.Services;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data;

/// <summary>
/// Responsible for managing the attachments in the attachment store for a project.
/// </summary>
public class BlobCacheManager : IAttachmentManager
{
	private readonly IProjectManager _dataStorage;
	private readonly ILogger _logger;
	private readonly IAppSettings _settings;

	/// <summary>
	/// Initializes a new instance of the <see cref="BlobCacheManager"/> class.
	/// </summary>
	/// <param name="logger">The <see cref="ILogger"/> to use.</param>
	/// <param name="dataStorage">The current data storage.</param>
	/// <param name="settings">The current app settings.</param>
	public BlobCacheManager(ILogger logger, IProjectManager dataStorage, IAppSettings settings)
	{
		_settings = settings;
		_dataStorage = dataStorage;
		_logger = logger;
	}

	/// <summary>
	/// Gets the data storage.
	/// </summary>
	public IProjectStorage Storage => _dataStorage.ActiveStorage;

	/// <inheritdoc />
	public bool DeleteLocalCopyOnSuccessfulUpload => _settings.DeleteAttachmentCacheAfterUpload;

	/// <inheritdoc />
	public async Task Create(Attachment attachment)
	{
		_logger.LogInformation($"Creating blob {attachment.Id} of size {attachment.Data.Length}");
		await Storage.Insert(attachment).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task Create(Attachment attachment, Stream stream)
	{
		// leaveOpen is true, so the caller's stream stays open after the reader is disposed;
		// ReadBytes starts at the stream's current position, so bytes before that position are not
		// included.
		using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
		attachment = attachment.UpdateWith(reader.ReadBytes((int)stream.Length));
		await Create(attachment);
	}

	/// <inheritdoc />
	public Task Delete(Attachment attachment)
	{
		return Delete(attachment.Id);
	}

	/// <inheritdoc />
	public async Task Delete(string id)
	{
		_logger.LogInformation($"Deleting local attachment {id}.");
		await Storage.DeleteAttachment(id);
	}

	/// <inheritdoc />
	public Task<Attachment?> Get(AttachmentTraitData data, int index)
	{
		return Get(data, index, CancellationToken.None);
	}

	/// <inheritdoc />
	public async Task<Attachment?> Get(string attachmentId)
	{
		return await Storage.LookupAsync<Attachment>(attachmentId);
	}

	/// <inheritdoc />
	public async Task<Attachment?> Get(AttachmentTraitData data, int index, CancellationToken cancellationToken)
	{
		if (data == null)
		{
			_logger.LogError("Requested attachment without any BlobTraitData");
			throw new ArgumentNullException(nameof(data));
		}

		// An index outside Values throws here, before any cache lookup, unlike HasLocal, which
		// returns false.
		var attachmentInfo = data.Values[index];

		var recordId = attachmentInfo.Id;

		// Attachment exists in the cache.
		var attachment = await Storage.LookupAsync<Attachment>(recordId);

		if (attachment != null)
		{
			return attachment;
		}

		// Attempt to download the attachment from the cloud.
		var guid = data.Id;
		// Offline-only storage skips the download and falls through to the exception below.
		if (!Storage.IsOfflineOnly)
		{
			var downloadTask = Storage.BlobStorageClient.DownloadBlob(recordId, cancellationToken);
			var traitDataRecordTask = Storage.GetTraitDataRecord(guid);

			// The download and the record lookup run concurrently, and awaiting both first means
			// the Result reads below do not block.
			await Task.WhenAll(downloadTask, traitDataRecordTask);

			await using var stream = downloadTask.Result;
			var record = traitDataRecordTask.Result;

			var traitDataList = await record.FetchTraitData();

			// Only the trait value whose Id matches the trait data's Id is used, and the first
			// match returns. If none matches, control falls through to the exception.
			foreach (var (traitKey, traitValue) in traitDataList)
			{
				if (traitValue.Id != guid)
				{
					continue;
				}

				using var reader = new BinaryReader(stream);

				string name;
				if (traitValue.DisplayText != null)
				{
					// Display text holds one name per line. For "a.jpg\nb.png", index 1 gives
					// "b.png", while index 2 gives "a.jpg\nb.png_2".
					var p = traitValue.DisplayText.Split('\n');
					name = p.Length > index ? p[index] : $"{traitValue.DisplayText}_{index}";
				}
				else
				{
					name = index.ToString();
				}

				// The new attachment is keyed by the value's Id, so the next Get for the same
				// index is served from the cache at the top of this method.
				var created = new Attachment(attachmentInfo, record.Id, index, reader.ReadBytes((int)stream.Length), name, null, true);

				await Storage.Insert(created);

				return created;
			}
		}

		_logger.LogWarning("Failed to find blob with ID {0}", guid);
		throw new ArgumentException("Blob does not exist or cannot be fetched.");
	}

	/// <inheritdoc />
	public async Task<bool> HasLocal(AttachmentTraitData data, int index)
	{
		// An index past the end of Values counts as not local instead of throwing.
		if (data.Values.Length > index)
		{
			return await HasLocal(data.Values[index].Id);
		}

		return false;
	}

	/// <inheritdoc />
	public Task<bool> HasLocal(string attachmentId)
	{
		return Storage.HasAttachment(attachmentId);
	}

	/// <inheritdoc />
	public async Task Push()
	{
		// Whether uploaded copies are removed locally follows the app setting read at the moment
		// of this call.
		await Storage.PushAttachments(DeleteLocalCopyOnSuccessfulUpload);
	}

	/// <inheritdoc />
	public async Task<List<(AttachmentTraitData, int)>> FindAttachmentsWithoutLocalCopy(CancellationToken cancellationToken)
	{
		var missingAttachments = new List<(AttachmentTraitData, int)>();

		var traits = await Storage.GetTraits(new TraitQuery { DataType = DataType.Attachment });

		// A record can match several attachment traits, and its data covers all of them, so the
		// set keeps it from being scanned and reported twice.
		var reviewedRecords = new HashSet<string>();    // We only want to review a record once.

		foreach (var trait in traits)
		{
			// Selects only records whose value for this trait is neither null nor empty.
			var query = new RecordQuery
			{
				TraitFilters =
				[
					new(trait.Id, null) { Comparison = Comparison.IsNotNullOrEmpty },
				],
			};

			var records = await Storage.SearchRecords(query);

			foreach (var record in records)
			{
				if (!reviewedRecords.Add(record.Id))    // We only want to review a record once.
				{
					continue;
				}

				// Cancellation is checked once per newly seen record, before its data is fetched.
				cancellationToken.ThrowIfCancellationRequested();

				var recordData = await record.FetchRecordData();

				// Every attachment trait on the record is scanned, not only the trait that matched
				// the query.
				var attachmentTraitDataList = recordData.Select(t => t.TraitData).OfType<AttachmentTraitData>();

				foreach (var attachmentTraitData in attachmentTraitDataList)
				{
					for (var i = 0; i < attachmentTraitData.ValuesCount; i++)
					{
						var attachmentInfo = attachmentTraitData.Values[i];

						var hasLocal = await Storage.HasAttachment(attachmentInfo.Id);

						if (!hasLocal)
						{
							missingAttachments.Add((attachmentTraitData, i));
						}
					}
				}
			}
		}

		return missingAttachments;
	}
}
