/*
 * Provides project data storage that makes cloud sync depend on a license. It also caches the
 * project's vertical datum and geoid model from synced settings. The cache is filled after the
 * offline store initializes, and again after any sync that changed the setting table.
 * UpdateProjectVerticalDatumAsync writes both settings before it updates the cache. The class also
 * offers in-memory queries over records: filtered fetches, a trait-data search across one record
 * or all records, and a descent check by record type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using Galsanex.Auth;
using Galsanex.Properties;
using DorneBex.DataSync.Template;
using GARRINIX.CoordinateSystems;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Model;

public class ProjectStorage : SynchronizableDataStorage, IProjectStorage, ISynchronizableDataStorage, IDataStorage, Galsanex.Storage.Template.ITemplateStorage, ITransactionalStorage
{
	private readonly IAccountManager _accountManager;

	/// <summary>
	/// Holds the last license warning shown; while it is set and not dismissed, sync requests are
	/// skipped without checking the license again.
	/// </summary>
	private Notification _licenseNotification;

	public IApplication App { get; }

	public ILogger Logger { get; }

	public IBlobStorageClient BlobStorageClient => this;

	public ProjectStorage(IApplication app, IAccountManager accountManager, ILogger logger)
		: base(logger.ToDebugLogger())
	{
		_accountManager = accountManager;
		App = app;
		Logger = logger;
		SyncCompleted += OnSyncCompleted;
	}

	protected override async Task SynchronizeAsync(bool push, bool pull, bool pullTemplates, bool pushAttachments = true, CancellationToken? token = default(CancellationToken?))
	{
		if (_licenseNotification == null || _licenseNotification.IsDismissed)
		{
			// A non-null result means sync is prevented and the toast was shown, so sync is
			// skipped and the notification is kept.
			Notification notification = await LicenseRequiredNotification.DetermineAndShow(_accountManager, StringResources.ProjectStorage_CloudSyncPreventedNoLicense, NotificationType.Toast, LicenseScope.DataCapture);
			if (notification != null)
			{
				_licenseNotification = notification;
				Logger.LogWarning("Cloud sync prevented because active license not found");
			}
			else
			{
				await base.SynchronizeAsync(push, pull, pullTemplates, pushAttachments, token);
			}
		}
	}

	IGeodatabaseConversionClient IProjectStorage.GeodatabaseConversionClient => GeodatabaseConversionClient;

	Task IProjectStorage.SyncUserTable(CancellationToken token)
	{
		return SyncUserTable(token);
	}

	private const string ProjectVerticalDatumSetting = "project_vertical_datum";

	private const string ProjectGeoidModelSetting = "project_geoid_model_name";

	public VerticalDatum ProjectVerticalDatum { get; private set; }

	public GeoidModelReference ProjectGeoidModel { get; private set; }

	/// <summary>
	/// Stores the datum and geoid model as project settings, so they sync with the project.
	/// </summary>
	public async Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference geoidModel)
	{
		// Stored as the enum name so that LoadProjectVerticalDatumAsync can parse it back with
		// Enum.TryParse.
		await SaveSettingAsync(ProjectVerticalDatumSetting, null, datum.ToString());
		if (geoidModel != null)
		{
			await SaveSettingAsync(ProjectGeoidModelSetting, null, geoidModel);
		}
		else
		{
			await DeleteSetting(ProjectGeoidModelSetting);
		}

		// The cached properties change only after every save succeeds; if one save throws, they
		// keep their old values.
		ProjectVerticalDatum = datum;
		ProjectGeoidModel = geoidModel;
	}

	protected override async Task OnOfflineStoreInitialized(LocalStorageInfo localStorageInfo)
	{
		await base.OnOfflineStoreInitialized(localStorageInfo);
		// Runs after the base initialization, so the settings are read from the initialized store.
		await LoadProjectVerticalDatumAsync();
	}

	/// <summary>
	/// Settings pulled by a sync may carry another datum; the handling task re-reads them before the
	/// other SyncCompleted handlers' work runs on.
	/// </summary>
	private void OnSyncCompleted(object sender, SyncCompletedEventArgs e)
	{
		if (e.TableChanges.ContainsKey("galsanex_setting"))
		{
			e.AddHandlingTask(LoadProjectVerticalDatumAsync);
		}
	}

	private async Task LoadProjectVerticalDatumAsync()
	{
		string datum = await GetSetting<string>(ProjectVerticalDatumSetting);
		// A missing or unrecognized value falls back to Legacy.
		ProjectVerticalDatum = Enum.TryParse(datum, out VerticalDatum value) ? value : VerticalDatum.Legacy;
		ProjectGeoidModel = await GetSetting<GeoidModelReference>(ProjectGeoidModelSetting);
	}

	public IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : GalsanexObject
	{
		// Every object of type T is fetched, and the predicate is applied to each one in memory.
		return FetchAll<T>().Where(predicate);
	}

	/// <summary>
	/// Reads the trait data of the query's record, or of every record, and keeps the values that
	/// match the query; Limit caps the count returned.
	/// </summary>
	public async Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase
	{
		var records = new List<Record>();
		if (queryData.RecordId != null)
		{
			// An unknown RecordId leaves the list empty, so the result is empty.
			if (await LookupAsync<Record>(queryData.RecordId) is { } record)
			{
				records.Add(record);
			}
		}
		else
		{
			foreach (RecordType recordType in await GetRecordTypes())
			{
				await foreach (Record record in GetRecords(recordType))
				{
					records.Add(record);
				}
			}
		}

		var traitData = new List<T>();
		foreach (Record record in records)
		{
			IEnumerable<T> values = (await record.FetchTraitData()).Values.OfType<T>()
				.Where(t => (queryData.TraitId == null || t.TraitId == queryData.TraitId)
					&& (queryData.TraitDataId == null || t.Id == queryData.TraitDataId)
					&& (queryData.DisplayValueSearchText == null || (t.DisplayText?.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase) ?? false)));
			// Keeps at most the first match from each record.
			if (queryData.IsFirst == BooleanColumnQuery.TrueOrNull)
			{
				values = values.Take(1);
			}

			traitData.AddRange(values);
			// A null Limit makes this comparison false, so the results are not capped. With Limit
			// 5 and records yielding 3 and then 4 matches, the count reaches 7, and the first 5
			// are returned without reading further records.
			if (traitData.Count >= queryData.Limit)
			{
				return traitData.Take(queryData.Limit.Value).ToList();
			}
		}

		return traitData;
	}

	public Task<ICollection<TraitDataBase>> GetTraitData(Trait trait)
	{
		return GetTraitData<TraitDataBase>(new TraitDataQuery { TraitId = trait.Id });
	}

	public async Task<bool> IsDescendent(Record record, string recordTypeId)
	{
		// Uses the record's loaded RecordType when present, otherwise looks it up by RecordTypeId,
		// then passes it to the RecordType overload.
		return await IsDescendent(record.RecordType ?? await LookupAsync<RecordType>(record.RecordTypeId), recordTypeId);
	}
}
