/*
 * Gives long-lived consumers one IProjectStorage to hold while the project manager swaps the
 * storage underneath. The constructor and the manager's changing and initialised events drive
 * Relay, which moves the wrapper's event handlers from the old storage to the new one. During a
 * switch it detaches, so events from the outgoing storage stop at once. Members read the manager's
 * active storage at call time: most go through Storage and throw InvalidOperationException when
 * none is active, while a few properties use ActiveStorage and return null or false instead.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using DorneBex.DataSync.CloudSync;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using DorneBex.DataSync.Template;
using GARRINIX.CoordinateSystems;
using Mvvm.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Services;

namespace Galsanex.Storage;

/// <summary>
/// The project storage of whichever project is active: every member is forwarded to the project
/// manager's current <see cref="IProjectManager.ActiveStorage"/>, and the events of that storage are
/// raised again to the subscribers here, so a subscription made once outlives project switches.
/// <see cref="Initialized"/> is raised when a newly active storage has been initialised.
/// </summary>
public sealed class ProjectStorageWrapper : IProjectStorage
{
	/// <summary>
	/// The keys are weak: an entry doesn't keep its project manager alive, and the wrapper goes
	/// with it; Dispose removes the entry early.
	/// </summary>
	private static readonly ConditionalWeakTable<IProjectManager, ProjectStorageWrapper> Wrappers = new();

	private readonly IProjectManager _projectManager;

	// The storage whose events are relayed; null between a project switch and its initialisation.
	private IProjectStorage _relayedStorage;

	/// <summary>
	/// Private, so every instance comes from Get and is registered in the table.
	/// </summary>
	private ProjectStorageWrapper(IProjectManager projectManager, IApplication app)
	{
		_projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
		App = app;
		// The manager's events are hooked before the current storage is relayed; if that same
		// storage is later reported initialised, Relay sees the same reference and doesn't
		// subscribe twice.
		_projectManager.ActiveStorageChanging += OnActiveStorageChanging;
		_projectManager.ActiveStorageInitialized += OnActiveStorageInitialized;
		// ActiveStorage may be null here, which leaves nothing relayed until the first
		// initialisation.
		Relay(_projectManager.ActiveStorage);
	}

	/// <summary>
	/// One shared wrapper per project manager.
	/// </summary>
	public static ProjectStorageWrapper Get(IProjectManager projectManager, IApplication app)
	{
		// GetValue runs the factory only when the manager has no wrapper yet, so app is used only
		// by that first call; later calls get the existing wrapper and their app is ignored.
		return Wrappers.GetValue(projectManager, manager => new ProjectStorageWrapper(manager, app));
	}

	public IApplication App { get; }

	/// <summary>
	/// Goes through Storage, so reading Logger with no active project throws instead of returning
	/// null.
	/// </summary>
	public ILogger Logger => Storage.Logger;

	/// <summary>
	/// The nullable view, used by members that must still work with no project open.
	/// </summary>
	private IProjectStorage ActiveStorage => _projectManager.ActiveStorage;

	/// <summary>
	/// Read on every call rather than cached, so forwarded calls reach whatever the manager reports
	/// now, even between a switch and its initialisation, when no events are relayed.
	/// </summary>
	private IProjectStorage Storage => _projectManager.ActiveStorage ?? throw new InvalidOperationException("No project storage is active");

	/// <summary>
	/// Stops relaying; the active storage belongs to the project manager and is not disposed. A
	/// later <see cref="Get"/> makes a new wrapper.
	/// </summary>
	public void Dispose()
	{
		// Detaching from the manager first stops a later initialisation from re-attaching the
		// relay after the Relay(null) below.
		_projectManager.ActiveStorageChanging -= OnActiveStorageChanging;
		_projectManager.ActiveStorageInitialized -= OnActiveStorageInitialized;
		Relay(null);
		// Removing the table entry is what lets Get build a fresh wrapper instead of returning
		// this disposed one.
		Wrappers.Remove(_projectManager);
	}

	private void OnActiveStorageChanging(object sender, LocalStorageInfoEventArgs e)
	{
		// Events from the outgoing storage stop being forwarded as soon as a switch starts; the
		// new storage is attached only when it is reported initialised.
		Relay(null);
	}

	private void OnActiveStorageInitialized(object sender, LocalStorageInfoEventArgs e)
	{
		// Relay runs before Initialized is raised, so subscribers that react to it already get the
		// new storage's events, and forwarded members already reach it.
		Relay(_projectManager.ActiveStorage);
		Initialized?.Invoke(this, EventArgs.Empty);
	}

	private void Relay(IProjectStorage storage)
	{
		// The same reference, including null to null, is a no-op; without this check a storage
		// relayed twice would get every handler added twice and every event forwarded twice.
		if (ReferenceEquals(storage, _relayedStorage))
		{
			return;
		}

		if (_relayedStorage != null)
		{
			// Every event hooked below must also be unhooked here, or the old storage keeps
			// forwarding into this wrapper and keeps a reference to it.
			_relayedStorage.SyncCompleted -= OnSyncCompleted;
			_relayedStorage.SyncStateChanged -= OnSyncStateChanged;
			_relayedStorage.SyncFailed -= OnSyncFailed;
			_relayedStorage.PreviewHttpRequest -= OnPreviewHttpRequest;
			_relayedStorage.Closed -= OnClosed;
			_relayedStorage.DataInserted -= OnDataInserted;
			_relayedStorage.DataDeleted -= OnDataDeleted;
			_relayedStorage.DataUpdated -= OnDataUpdated;
			_relayedStorage.DataChanged -= OnDataChanged;
		}

		// Assigned between the unhook and the hook, so _relayedStorage always names the storage
		// that currently holds the handlers.
		_relayedStorage = storage;

		if (storage != null)
		{
			storage.SyncCompleted += OnSyncCompleted;
			storage.SyncStateChanged += OnSyncStateChanged;
			storage.SyncFailed += OnSyncFailed;
			storage.PreviewHttpRequest += OnPreviewHttpRequest;
			storage.Closed += OnClosed;
			storage.DataInserted += OnDataInserted;
			storage.DataDeleted += OnDataDeleted;
			storage.DataUpdated += OnDataUpdated;
			storage.DataChanged += OnDataChanged;
		}
	}

	// The storage's own sender and args are passed on, so handlers see what direct subscribers see
	// (and handling tasks added to the args are awaited by the storage).
	private void OnSyncCompleted(object sender, SyncCompletedEventArgs e) => SyncCompleted?.Invoke(sender, e);

	private void OnSyncStateChanged(object sender, EventArgs e) => SyncStateChanged?.Invoke(sender, e);

	private void OnSyncFailed(object sender, SyncFailedEventArgs e) => SyncFailed?.Invoke(sender, e);

	private void OnPreviewHttpRequest(object sender, PreviewHttpRequestEventArgs e) => PreviewHttpRequest?.Invoke(sender, e);

	/// <summary>
	/// A Closed from the storage is only passed on; the relay stays attached until the manager
	/// reports a switch.
	/// </summary>
	private void OnClosed(object sender, EventArgs e) => Closed?.Invoke(sender, e);

	private void OnDataInserted(object sender, DataObjectChangedEventArgs e) => DataInserted?.Invoke(sender, e);

	private void OnDataDeleted(object sender, DataObjectChangedEventArgs e) => DataDeleted?.Invoke(sender, e);

	private void OnDataUpdated(object sender, DataObjectChangedEventArgs e) => DataUpdated?.Invoke(sender, e);

	private void OnDataChanged(object sender, DataObjectChangedEventArgs e) => DataChanged?.Invoke(sender, e);

	#region IProjectStorage Forwards

	/// <summary>
	/// Returns null rather than throwing when no project is active, unlike
	/// GeodatabaseConversionClient just below.
	/// </summary>
	public IBlobStorageClient BlobStorageClient => ActiveStorage?.BlobStorageClient;

	public IGeodatabaseConversionClient GeodatabaseConversionClient => Storage.GeodatabaseConversionClient;

	public Task SyncUserTable(CancellationToken token)
	{
		return Storage.SyncUserTable(token);
	}

	public Task SynchronizeAsync()
	{
		return Storage.SynchronizeAsync();
	}

	public Task SynchronizeAsync(CancellationToken token)
	{
		return Storage.SynchronizeAsync(token);
	}

	public Task PullTable<T>() where T : GalsanexData
	{
		return Storage.PullTable<T>();
	}

	public Task Push()
	{
		return Storage.Push();
	}

	public Task Push(CancellationToken token)
	{
		return Storage.Push(token);
	}

	public void UpdateSyncingPaused(bool syncingPaused)
	{
		Storage.UpdateSyncingPaused(syncingPaused);
	}

	/// <summary>
	/// Opens through the storage that is already active; with none active, this throws before
	/// anything is opened.
	/// </summary>
	public Task Open(LocalStorageInfo info, IProjectUser currentUser)
	{
		return Storage.Open(info, currentUser);
	}

	public Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template = null, bool isEmpty = false)
	{
		return Storage.Create(info, currentUser, template, isEmpty);
	}

	/// <summary>
	/// Closes the active storage but leaves the relay attached; only the manager's changing event
	/// detaches it.
	/// </summary>
	public void Close()
	{
		Storage.Close();
	}

	public Task<IReadOnlyCollection<TraitDataBase>> GetTraitDatas(RecordTypeTrait recordTypeTrait)
	{
		return Storage.GetTraitDatas(recordTypeTrait);
	}

	public Task<IReadOnlyCollection<Record>> GetChildRecords(Record record, bool recurse = false)
	{
		return Storage.GetChildRecords(record, recurse);
	}

	/// <summary>
	/// The SQL and its parameters are passed to the active storage exactly as given; nothing is
	/// checked here.
	/// </summary>
	public void ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
	{
		Storage.ExecuteNonQuery(sql, parameters);
	}

	public Task PushAttachments(bool deleteLocalCopyAfterUpload)
	{
		return Storage.PushAttachments(deleteLocalCopyAfterUpload);
	}

	public Task PullTemplateAsync()
	{
		return Storage.PullTemplateAsync();
	}

	/// <summary>
	/// Asks the storage to count, whereas PendingPullOperations below reads the storage's current
	/// value, which may be null.
	/// </summary>
	public Task<long> GetPendingPullCount(CancellationToken token)
	{
		return Storage.GetPendingPullCount(token);
	}

	public Task Reinitialize()
	{
		return Storage.Reinitialize();
	}

	/// <summary>
	/// These status properties throw when no storage is active, so callers that may run with no
	/// project open can first test StorageInfo, which returns null then.
	/// </summary>
	public bool IsOfflineOnly => Storage.IsOfflineOnly;

	public long PendingPushOperations => Storage.PendingPushOperations;

	public long? PendingPullOperations => Storage.PendingPullOperations;

	public long PendingAttachmentPushOperations => Storage.PendingAttachmentPushOperations;

	public bool HasPendingPushData => Storage.HasPendingPushData;

	public bool CloudAuthorizationRequired => Storage.CloudAuthorizationRequired;

	public bool SyncInProgress => Storage.SyncInProgress;

	/// <summary>
	/// No value is kept here: both accessors go straight to the active storage, so after a switch
	/// the value read is the new storage's own.
	/// </summary>
	public bool SyncingPaused
	{
		get => Storage.SyncingPaused;
		set => Storage.SyncingPaused = value;
	}

	public TimeSpan LastSync => Storage.LastSync;

	public Uri ServiceUri => ActiveStorage?.ServiceUri;

	/// <summary>
	/// These events are raised only by the relay handlers above, with the storage, not the wrapper,
	/// as sender.
	/// </summary>
	public event EventHandler<SyncCompletedEventArgs> SyncCompleted;

	public event EventHandler SyncStateChanged;

	public event EventHandler<SyncFailedEventArgs> SyncFailed;

	public event EventHandler<PreviewHttpRequestEventArgs> PreviewHttpRequest;

	public Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference geoidModel)
	{
		return Storage.UpdateProjectVerticalDatumAsync(datum, geoidModel);
	}

	/// <summary>
	/// Reads the cache of the storage active at call time, so after a switch lookups go to the new
	/// project's cache.
	/// </summary>
	public T TryGetFromCache<T>(string id) where T : class, IGalsanexData
	{
		return Storage.TryGetFromCache<T>(id);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string recordTypeId)
	{
		return Storage.GetRecordTypeTraits(recordTypeId);
	}

	public Task<RecordTypeTrait> GetRecordTypeTrait(RecordType recordType, Trait trait, int index)
	{
		return Storage.GetRecordTypeTrait(recordType, trait, index);
	}

	public Task<IProjectUser> GetUser(string userId)
	{
		return Storage.GetUser(userId);
	}

	public IAsyncEnumerable<IProjectUser> GetUsers()
	{
		return Storage.GetUsers();
	}

	public Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : GalsanexObject
	{
		return Storage.BatchUpsert(dataobjects);
	}

	public Task<Record> LookupRecordByName(string name)
	{
		return Storage.LookupRecordByName(name);
	}

	public Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase
	{
		return Storage.GetTraitData<T>(queryData);
	}

	public Task<ICollection<TraitDataBase>> GetTraitData(Trait trait)
	{
		return Storage.GetTraitData(trait);
	}

	public Task Update(TraitDataBase traitData, Record record)
	{
		return Storage.Update(traitData, record);
	}

	public Task Insert(TraitDataBase traitData, Record record)
	{
		return Storage.Insert(traitData, record);
	}

	public IAsyncEnumerable<Record> GetRecords(RecordType recordType)
	{
		return Storage.GetRecords(recordType);
	}

	/// <summary>
	/// The enumeration belongs to the storage active when it was requested; a switch during
	/// iteration doesn't redirect one already started.
	/// </summary>
	public IAsyncEnumerable<T> FetchAll<T>() where T : GalsanexObject
	{
		return Storage.FetchAll<T>();
	}

	/// <summary>
	/// The predicate is handed to the storage unchanged; how it is applied is up to that storage.
	/// </summary>
	public IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : GalsanexObject
	{
		return Storage.FetchWhere(predicate);
	}

	public Task<bool> IsDescendent(Record record, string recordTypeId)
	{
		return Storage.IsDescendent(record, recordTypeId);
	}

	public Task<long> GetLocalCount<T>() where T : GalsanexData
	{
		return Storage.GetLocalCount<T>();
	}

	public Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token)
	{
		return Storage.SearchRecords(queryData, token);
	}

	public Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type)
	{
		return Storage.SaveSettingAsync(primaryKey, secondaryKey, value, type);
	}

	public Task<Setting> GetSetting(string primaryKey, string secondaryKey, SettingType? type)
	{
		return Storage.GetSetting(primaryKey, secondaryKey, type);
	}

	public Task DeleteSetting(string primaryKey, string secondaryKey, SettingType type)
	{
		return Storage.DeleteSetting(primaryKey, secondaryKey, type);
	}

	public Task<IReadOnlyCollection<Setting>> GetSettings(string primaryKey)
	{
		return Storage.GetSettings(primaryKey);
	}

	public Task<IEnumerable<(T value, string secondaryKey)>> GetSettings<T>(string primaryKey)
	{
		return Storage.GetSettings<T>(primaryKey);
	}

	public Task<T> GetSetting<T>(string key, string secondaryKey, SettingType? type)
	{
		return Storage.GetSetting<T>(key, secondaryKey, type);
	}

	public Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
	{
		return Storage.GetLinksToRecord(record);
	}

	/// <summary>
	/// The table name, SQL and parameters go through untouched, as with ExecuteNonQuery.
	/// </summary>
	public Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters)
	{
		return Storage.ExecuteQueryAsync(tableName, sql, parameters);
	}

	public Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
	{
		return Storage.SaveProjectTemplateInfo(info);
	}

	public Task DeleteAttachment(string id)
	{
		return Storage.DeleteAttachment(id);
	}

	public Task<Record> GetTraitDataRecord(string traitDataId)
	{
		return Storage.GetTraitDataRecord(traitDataId);
	}

	public Task<bool> HasAttachment(string attachmentId)
	{
		return Storage.HasAttachment(attachmentId);
	}

	public Task<bool> Exists(GalsanexDataType dataType, string id)
	{
		return Storage.Exists(dataType, id);
	}

	public Task DeleteLocalAttachments(Record record)
	{
		return Storage.DeleteLocalAttachments(record);
	}

	public Task DeleteOrphanedRecords(string recordTypeId)
	{
		return Storage.DeleteOrphanedRecords(recordTypeId);
	}

	/// <summary>
	/// Properties from here to ActiveDatabasePath read the storage through ?., so they return null,
	/// or false for IsInitialized, when no project is active.
	/// </summary>
	public int? ProjectSrid => ActiveStorage?.ProjectSrid;

	public VerticalDatum ProjectVerticalDatum => Storage.ProjectVerticalDatum;

	public GeoidModelReference ProjectGeoidModel => ActiveStorage?.ProjectGeoidModel;

	/// <summary>
	/// Comparing with true turns the null from a missing storage into false.
	/// </summary>
	public bool IsInitialized => ActiveStorage?.IsInitialized == true;

	public IProjectUser CurrentUser => ActiveStorage?.CurrentUser;

	public ProjectTemplateInfo ProjectTemplateInfo => ActiveStorage?.ProjectTemplateInfo;

	public LocalStorageInfo StorageInfo => ActiveStorage?.StorageInfo;

	public String ActiveDatabaseName => ActiveStorage?.ActiveDatabaseName;

	public String ActiveDatabasePath => ActiveStorage?.ActiveDatabasePath;

	/// <summary>
	/// Raised by this wrapper, with itself as sender, after each storage initialisation the manager
	/// reports; the storage's own Initialized event is never subscribed to.
	/// </summary>
	public event EventHandler Initialized;

	public event EventHandler Closed;

	public event EventHandler<DataObjectChangedEventArgs> DataInserted;

	public event EventHandler<DataObjectChangedEventArgs> DataDeleted;

	public event EventHandler<DataObjectChangedEventArgs> DataUpdated;

	#endregion

	#region ITemplateStorage Members

	/// <summary>
	/// The template members below forward the same way, so they also throw when no storage is
	/// active.
	/// </summary>
	public Task<string[]> GetProjectHierarchy()
	{
		return Storage.GetProjectHierarchy();
	}

	public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes()
	{
		return Storage.GetRootRecordTypes();
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
	{
		return Storage.GetRecordTypeTraits(recordType);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
	{
		return Storage.GetRecordTypeTraits(query);
	}

	public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
	{
		return Storage.GetTemplateData(query);
	}

	public Task Insert<T>(T data) where T : GalsanexObject
	{
		return Storage.Insert(data);
	}

	public Task Update<T>(T data) where T : GalsanexObject
	{
		return Storage.Update(data);
	}

	public Task Delete<T>(T data) where T : GalsanexObject
	{
		return Storage.Delete(data);
	}

	public Task<T> LookupAsync<T>(string id) where T : GalsanexObject
	{
		return Storage.LookupAsync<T>(id);
	}

	public Task<T> LookupReservedAsync<T>(string reservedName) where T : GalsanexObject
	{
		return Storage.LookupReservedAsync<T>(reservedName);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
	{
		return Storage.GetTraits(recordType);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId)
	{
		return Storage.GetTraits(recordTypeId);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
	{
		return Storage.GetTraits(queryData);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse)
	{
		return Storage.GetChildRecordTypes(recordType, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse)
	{
		return Storage.GetChildRecordTypes(recordTypeId, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType)
	{
		return Storage.GetLeafRecordTypes(recordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType)
	{
		return Storage.GetChildRecordTypesWithRelationship(recordType, relatedRecordType);
	}

	public Task<IReadOnlyList<RecordType>> GetRecordTypes()
	{
		return Storage.GetRecordTypes();
	}

	public Task<bool> HasData(RecordTypeTrait recordTypeTrait)
	{
		return Storage.HasData(recordTypeTrait);
	}

	public Task<bool> HasData(Trait trait, string recordTypeId)
	{
		return Storage.HasData(trait, recordTypeId);
	}

	public Task<bool> HasData(RecordType recordType, bool recordsOnly)
	{
		return Storage.HasData(recordType, recordsOnly);
	}

	public Task<bool> IsDescendent(RecordType recordType, string recordTypeId)
	{
		return Storage.IsDescendent(recordType, recordTypeId);
	}

	public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType)
	{
		return Storage.GetRelatedRecordTypes(recordType);
	}

	/// <summary>
	/// Explicit implementation: ITemplateStorage's Logger is an IDebugLogger, separate from the
	/// ILogger Logger above, so the cast selects the storage's template-storage member.
	/// </summary>
	IDebugLogger ITemplateStorage.Logger => ((ITemplateStorage)Storage).Logger;

	public Task<IReadOnlyCollection<RecordType>> GetRootForms()
	{
		return Storage.GetRootForms();
	}

	public Task<IReadOnlyList<RecordType>> GetForms()
	{
		return Storage.GetForms();
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false)
	{
		return Storage.GetChildForms(recordType, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false)
	{
		return Storage.GetChildForms(formId, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType)
	{
		return Storage.GetLeafForms(recordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType, RecordType relatedRecordType)
	{
		return Storage.GetChildFormsWithRelationship(recordType, relatedRecordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType)
	{
		return Storage.GetRelatedForms(recordType);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType)
	{
		return Storage.GetExternalRelationships(recordType);
	}

	public Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)> GetRelationships(RecordType recordType)
	{
		return Storage.GetRelationships(recordType);
	}

	/// <summary>
	/// The returned object comes from the storage itself, so a caller holding it keeps using that
	/// storage after a project switch.
	/// </summary>
	public IDataStorage GetDataStorage()
	{
		return Storage.GetDataStorage();
	}

	public Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken)
	{
		return Storage.ExportTemplate(cancellationToken);
	}

	public DateTime LastLocalChange => Storage.LastLocalChange;

	/// <summary>
	/// Declared among the template members but wired in Relay like the other data events.
	/// </summary>
	public event EventHandler<DataObjectChangedEventArgs> DataChanged;

	#endregion

	#region ITransactionalStorage Members

	/// <summary>
	/// The whole transaction runs on the storage that is active when the call starts; a later
	/// switch doesn't move it.
	/// </summary>
	public ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken)
	{
		return Storage.DoInTransaction(action, cancellationToken);
	}

	public int PendingTransactions => Storage.PendingTransactions;

	/// <summary>
	/// StartBulkOperation and CompleteBulkOperation each look up the active storage separately, so
	/// a pair that spans a project switch reaches two different storages.
	/// </summary>
	public Task StartBulkOperation()
	{
		return Storage.StartBulkOperation();
	}

	public Task CompleteBulkOperation()
	{
		return Storage.CompleteBulkOperation();
	}

	#endregion
}
