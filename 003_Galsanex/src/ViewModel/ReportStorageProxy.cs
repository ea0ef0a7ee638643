/*
 * Wraps an existing project storage and hands nearly every storage, template and transaction call
 * straight to it, adding only report-side pieces: a wrapped application, that wrapper's settings
 * proxy, and a spatial reference service looked up from the wrapper's container. The wrapped
 * storage is fixed once at construction and cannot be null, so every forwarding member reads it
 * without a check. Events use custom add and remove accessors that attach handlers to the wrapped
 * storage itself, so this object keeps no subscriber list of its own. Disposal touches only the
 * settings proxy; opening, closing and syncing the project stay with Open, Close and the sync
 * methods, which pass through unchanged.
 */
using System.Threading;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.CloudSync;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Galsanex.Model;

namespace Galsanex.ViewModel;

[Decorator(typeof(IProjectStorage))]
internal sealed class ReportStorageProxy : IProjectStorage, IDisposable
{
	#region Constructors

	/// <summary>
	/// Chains to the private constructor first, so the null check on decoratee runs before the
	/// application wrapper is built; a null decoratee throws ArgumentNullException and no
	/// ReportApplicationProxy is created. The application argument goes to ReportApplicationProxy
	/// without any check here.
	/// </summary>
	public ReportStorageProxy(IApplication application, IProjectStorage decoratee)
		: this(decoratee)
	{
		_app = new ReportApplicationProxy(application);
	}

	/// <summary>
	/// Private, so the only way to build an instance is through the public constructor, which also
	/// creates the application wrapper; left on its own this path would keep _app null, and
	/// SettingsProxy, SpatialReferenceServices, App users and Dispose would then fail.
	/// </summary>
	private ReportStorageProxy(IProjectStorage decoratee)
	{
		SetDecoratee(decoratee);
	}

	#endregion

	#region Fields

	/// <summary>
	/// Set once in the public constructor; SettingsProxy, SpatialReferenceServices and App all go
	/// through this wrapper rather than through the application object that was passed in.
	/// </summary>
	private readonly ReportApplicationProxy _app;
	/// <summary>
	/// Not readonly because it is assigned inside SetDecoratee, an ordinary method, and C# lets
	/// readonly fields be assigned only in constructors or initializers. Nothing else in the class
	/// reassigns it after construction.
	/// </summary>
	private IProjectStorage _decoratee;

	#endregion

	/// <summary>
	/// Taken from the application wrapper; this is the one object that Dispose releases.
	/// </summary>
	public ReportAppSettings SettingsProxy => _app.SettingsProxy;

	/// <summary>
	/// Resolved from the wrapper's container on every read; nothing in this class caches the
	/// result.
	/// </summary>
	public ISpatialReferenceServices SpatialReferenceServices => _app.Ioc.Get<ISpatialReferenceServices>();

	/// <summary>
	/// Returns the ReportApplicationProxy built in the constructor, not the application object that
	/// was passed in.
	/// </summary>
	public IApplication App => _app;

	#region IProjectStorage Members

	/// <summary>
	/// This is the Microsoft.Extensions.Logging logger of the wrapped storage; the ITemplateStorage
	/// logger further down is a separate IDebugLogger member implemented explicitly.
	/// </summary>
	public Microsoft.Extensions.Logging.ILogger Logger => _decoratee.Logger;

	/// <summary>
	/// Disposes only the settings proxy. The wrapped storage is neither closed nor disposed here,
	/// so code that owns the open project must still call Close; a second Dispose call reaches the
	/// settings proxy again, and how that behaves is up to ReportAppSettings.
	/// </summary>
	public void Dispose()
	{
		SettingsProxy.Dispose();
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Guards the single assignment of the wrapped storage: a null argument throws before the field
	/// is set, which is why the forwarding members below can dereference _decoratee without
	/// checking.
	/// </summary>
	private void SetDecoratee(IProjectStorage decoratee)
	{
		_decoratee = decoratee ?? throw new ArgumentNullException(nameof(decoratee));
	}

	#endregion

	#region IDataStorage Forwards

	/// <summary>
	/// Apart from the longer SearchRecords overload, each member in this region passes its
	/// arguments to the wrapped storage and returns its value or Task as received, without awaiting
	/// it, so results, exceptions and cancellation surface exactly as the wrapped storage produces
	/// them.
	/// </summary>
	public IBlobStorageClient BlobStorageClient => _decoratee.BlobStorageClient;

	public IGeodatabaseConversionClient GeodatabaseConversionClient => _decoratee.GeodatabaseConversionClient;

	public Task SyncUserTable(CancellationToken token)
	{
		return _decoratee.SyncUserTable(token);
	}

	public Task SynchronizeAsync()
	{
		return _decoratee.SynchronizeAsync();
	}

	public Task SynchronizeAsync(CancellationToken token)
	{
		return _decoratee.SynchronizeAsync(token);
	}

	public Task PullTable<T>() where T : GalsanexData
	{
		return _decoratee.PullTable<T>();
	}

	public Task Push()
	{
		return _decoratee.Push();
	}

	public Task Push(CancellationToken token)
	{
		return _decoratee.Push(token);
	}

	public void UpdateSyncingPaused(bool syncingPaused)
	{
		_decoratee.UpdateSyncingPaused(syncingPaused);
	}

	public Task Open(LocalStorageInfo info, IProjectUser currentUser)
	{
		return _decoratee.Open(info, currentUser);
	}

	public Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template = null, bool isEmpty = false)
	{
		return _decoratee.Create(info, currentUser, template, isEmpty);
	}

	public void Close()
	{
		_decoratee.Close();
	}

	public Task<IReadOnlyCollection<TraitDataBase>> GetTraitDatas(RecordTypeTrait recordTypeTrait)
	{
		return _decoratee.GetTraitDatas(recordTypeTrait);
	}

	public Task<IReadOnlyCollection<Record>> GetChildRecords(Record record, bool recurse = false)
	{
		return _decoratee.GetChildRecords(record, recurse);
	}

	public void ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
	{
		_decoratee.ExecuteNonQuery(sql, parameters);
	}

	public Task PushAttachments(bool deleteLocalCopyAfterUpload)
	{
		return _decoratee.PushAttachments(deleteLocalCopyAfterUpload);
	}

	public Task PullTemplateAsync()
	{
		return _decoratee.PullTemplateAsync();
	}

	public Task<long> GetPendingPullCount(CancellationToken token)
	{
		return _decoratee.GetPendingPullCount(token);
	}

	public Task Reinitialize()
	{
		return _decoratee.Reinitialize();
	}

	public bool IsOfflineOnly => _decoratee.IsOfflineOnly;

	public long PendingPushOperations => _decoratee.PendingPushOperations;

	public long? PendingPullOperations => _decoratee.PendingPullOperations;

	public long PendingAttachmentPushOperations => _decoratee.PendingAttachmentPushOperations;

	public bool HasPendingPushData => _decoratee.HasPendingPushData;

	public bool CloudAuthorizationRequired => _decoratee.CloudAuthorizationRequired;

	public bool SyncInProgress => _decoratee.SyncInProgress;

	/// <summary>
	/// Both accessors read and write the wrapped storage directly; this wrapper keeps no copy of
	/// the paused flag.
	/// </summary>
	public bool SyncingPaused
	{
		get => _decoratee.SyncingPaused;
		set => _decoratee.SyncingPaused = value;
	}

	public TimeSpan LastSync => _decoratee.LastSync;

	public Uri ServiceUri => _decoratee.ServiceUri;

	/// <summary>
	/// Adding or removing a handler here subscribes or unsubscribes it on the wrapped storage, so
	/// removal must use the same delegate instance, and the sender each handler receives is
	/// whatever the wrapped storage passes when it raises the event.
	/// </summary>
	public event EventHandler<SyncCompletedEventArgs> SyncCompleted
	{
		add => _decoratee.SyncCompleted += value;
		remove => _decoratee.SyncCompleted -= value;
	}

	public event EventHandler SyncStateChanged
	{
		add => _decoratee.SyncStateChanged += value;
		remove => _decoratee.SyncStateChanged -= value;
	}

	public event EventHandler<SyncFailedEventArgs> SyncFailed
	{
		add => _decoratee.SyncFailed += value;
		remove => _decoratee.SyncFailed -= value;
	}

	public event EventHandler<PreviewHttpRequestEventArgs> PreviewHttpRequest
	{
		add => _decoratee.PreviewHttpRequest += value;
		remove => _decoratee.PreviewHttpRequest -= value;
	}

	public Task UpdateProjectVerticalDatumAsync(VerticalDatum datum, GeoidModelReference geoidModel)
	{
		return _decoratee.UpdateProjectVerticalDatumAsync(datum, geoidModel);
	}

	/// <summary>
	/// The cache consulted is the wrapped storage's; this wrapper keeps none.
	/// </summary>
	public T TryGetFromCache<T>(string id) where T : class, IGalsanexData
	{
		return _decoratee.TryGetFromCache<T>(id);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string recordTypeId)
	{
		return _decoratee.GetRecordTypeTraits(recordTypeId);
	}

	public Task<RecordTypeTrait> GetRecordTypeTrait(RecordType recordType, Trait trait, int index)
	{
		return _decoratee.GetRecordTypeTrait(recordType, trait, index);
	}

	public Task<IProjectUser> GetUser(string userId)
	{
		return _decoratee.GetUser(userId);
	}

	public IAsyncEnumerable<IProjectUser> GetUsers()
	{
		return _decoratee.GetUsers();
	}

	public Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : GalsanexObject
	{
		return _decoratee.BatchUpsert(dataobjects);
	}

	public Task<Record> LookupRecordByName(string name)
	{
		return _decoratee.LookupRecordByName(name);
	}

	public Task<ICollection<T>> GetTraitData<T>(TraitDataQuery queryData) where T : TraitDataBase
	{
		return _decoratee.GetTraitData<T>(queryData);
	}

	public Task<ICollection<TraitDataBase>> GetTraitData(Trait trait)
	{
		return _decoratee.GetTraitData(trait);
	}

	public Task Update(TraitDataBase traitData, Record record)
	{
		return _decoratee.Update(traitData, record);
	}

	public Task Insert(TraitDataBase traitData, Record record)
	{
		return _decoratee.Insert(traitData, record);
	}

	public IAsyncEnumerable<Record> GetRecords(RecordType recordType)
	{
		return _decoratee.GetRecords(recordType);
	}

	public IAsyncEnumerable<T> FetchAll<T>() where T : GalsanexObject
	{
		return _decoratee.FetchAll<T>();
	}

	public IAsyncEnumerable<T> FetchWhere<T>(Func<T, bool> predicate) where T : GalsanexObject
	{
		return _decoratee.FetchWhere(predicate);
	}

	public Task<bool> IsDescendent(Record record, string recordTypeId)
	{
		return _decoratee.IsDescendent(record, recordTypeId);
	}

	public Task<long> GetLocalCount<T>() where T : GalsanexData
	{
		return _decoratee.GetLocalCount<T>();
	}

	public Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token)
	{
		return _decoratee.SearchRecords(queryData, token);
	}

	/// <summary>
	/// Packs the loose arguments into a RecordQuery and calls the query-based overload on the
	/// wrapped storage, not the overload on this class; the token is passed alongside the query
	/// rather than inside it.
	/// </summary>
	public Task<IReadOnlyList<Record>> SearchRecords(Record originRecord, string searchString, SortOption sortOption, bool descending, int? limit, CancellationToken? token, DateTimeOffset? startDate, DateTimeOffset? endDate,
		params RecordType[] recordTypes)
	{
		// A null originRecord gives a null RecordId. recordTypes becomes an array of their ids:
		// types with ids "a" and "b" give ["a", "b"]; calling with no types makes params supply an
		// empty array, so the filter is an empty array, and only an explicit null gives a null
		// filter.
		return _decoratee.SearchRecords(new RecordQuery
		{
			RecordId = originRecord?.Id,
			SearchString = searchString,
			SortOption = sortOption,
			Descending = descending,
			Limit = limit,
			StartDate = startDate,
			EndDate = endDate,
			RecordTypeFilters = recordTypes?.Select(r => r.Id).ToArray()
		}, token);
	}

	public Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type)
	{
		return _decoratee.SaveSettingAsync(primaryKey, secondaryKey, value, type);
	}

	public Task<Setting> GetSetting(string primaryKey, string secondaryKey, SettingType? type)
	{
		return _decoratee.GetSetting(primaryKey, secondaryKey, type);
	}

	public Task DeleteSetting(string primaryKey, string secondaryKey, SettingType type)
	{
		return _decoratee.DeleteSetting(primaryKey, secondaryKey, type);
	}

	public Task<IReadOnlyCollection<Setting>> GetSettings(string primaryKey)
	{
		return _decoratee.GetSettings(primaryKey);
	}

	public Task<IEnumerable<(T value, string secondaryKey)>> GetSettings<T>(string primaryKey)
	{
		return _decoratee.GetSettings<T>(primaryKey);
	}

	public Task<T> GetSetting<T>(string key, string secondaryKey, SettingType? type)
	{
		return _decoratee.GetSetting<T>(key, secondaryKey, type);
	}

	public Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
	{
		return _decoratee.GetLinksToRecord(record);
	}

	/// <summary>
	/// The table name, SQL text and parameter dictionary reach the wrapped storage untouched; this
	/// layer adds no parameter handling of its own.
	/// </summary>
	public Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters)
	{
		return _decoratee.ExecuteQueryAsync(tableName, sql, parameters);
	}

	public Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
	{
		return _decoratee.SaveProjectTemplateInfo(info);
	}

	public Task DeleteAttachment(string id)
	{
		return _decoratee.DeleteAttachment(id);
	}

	public Task<Record> GetTraitDataRecord(string traitDataId)
	{
		return _decoratee.GetTraitDataRecord(traitDataId);
	}

	public Task<bool> HasAttachment(string attachmentId)
	{
		return _decoratee.HasAttachment(attachmentId);
	}

	public Task<bool> Exists(GalsanexDataType dataType, string id)
	{
		return _decoratee.Exists(dataType, id);
	}

	public Task DeleteLocalAttachments(Record record)
	{
		return _decoratee.DeleteLocalAttachments(record);
	}

	public Task DeleteOrphanedRecords(string recordTypeId)
	{
		return _decoratee.DeleteOrphanedRecords(recordTypeId);
	}

	public int? ProjectSrid => _decoratee.ProjectSrid;

	public VerticalDatum ProjectVerticalDatum => _decoratee.ProjectVerticalDatum;

	public GeoidModelReference ProjectGeoidModel => _decoratee.ProjectGeoidModel;

	public bool IsInitialized => _decoratee.IsInitialized;

	public IProjectUser CurrentUser => _decoratee.CurrentUser;

	public ProjectTemplateInfo ProjectTemplateInfo => _decoratee.ProjectTemplateInfo;

	public LocalStorageInfo StorageInfo => _decoratee.StorageInfo;

	public String ActiveDatabaseName => _decoratee.ActiveDatabaseName;

	public String ActiveDatabasePath => _decoratee.ActiveDatabasePath;

	public event EventHandler Initialized
	{
		add => _decoratee.Initialized += value;
		remove => _decoratee.Initialized -= value;
	}

	public event EventHandler Closed
	{
		add => _decoratee.Closed += value;
		remove => _decoratee.Closed -= value;
	}

	public event EventHandler<DataObjectChangedEventArgs> DataInserted
	{
		add => _decoratee.DataInserted += value;
		remove => _decoratee.DataInserted -= value;
	}

	public event EventHandler<DataObjectChangedEventArgs> DataDeleted
	{
		add => _decoratee.DataDeleted += value;
		remove => _decoratee.DataDeleted -= value;
	}

	public event EventHandler<DataObjectChangedEventArgs> DataUpdated
	{
		add => _decoratee.DataUpdated += value;
		remove => _decoratee.DataUpdated -= value;
	}

	#endregion

	#region ITemplateStorage Members

	public Task<string[]> GetProjectHierarchy()
	{
		return _decoratee.GetProjectHierarchy();
	}

	public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes()
	{
		return _decoratee.GetRootRecordTypes();
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
	{
		return _decoratee.GetRecordTypeTraits(recordType);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
	{
		return _decoratee.GetRecordTypeTraits(query);
	}

	public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
	{
		return _decoratee.GetTemplateData(query);
	}

	public Task Insert<T>(T data) where T : GalsanexObject
	{
		return _decoratee.Insert(data);
	}

	public Task Update<T>(T data) where T : GalsanexObject
	{
		return _decoratee.Update(data);
	}

	public Task Delete<T>(T data) where T : GalsanexObject
	{
		return _decoratee.Delete(data);
	}

	public Task<T> LookupAsync<T>(string id) where T : GalsanexObject
	{
		return _decoratee.LookupAsync<T>(id);
	}

	public Task<T> LookupReservedAsync<T>(string reservedName) where T : GalsanexObject
	{
		return _decoratee.LookupReservedAsync<T>(reservedName);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
	{
		return _decoratee.GetTraits(recordType);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId)
	{
		return _decoratee.GetTraits(recordTypeId);
	}

	public Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
	{
		return _decoratee.GetTraits(queryData);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse)
	{
		return _decoratee.GetChildRecordTypes(recordType, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse)
	{
		return _decoratee.GetChildRecordTypes(recordTypeId, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType)
	{
		return _decoratee.GetLeafRecordTypes(recordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType)
	{
		return _decoratee.GetChildRecordTypesWithRelationship(recordType, relatedRecordType);
	}

	public Task<IReadOnlyList<RecordType>> GetRecordTypes()
	{
		return _decoratee.GetRecordTypes();
	}

	public Task<bool> HasData(RecordTypeTrait recordTypeTrait)
	{
		return _decoratee.HasData(recordTypeTrait);
	}

	public Task<bool> HasData(Trait trait, string recordTypeId)
	{
		return _decoratee.HasData(trait, recordTypeId);
	}

	public Task<bool> HasData(RecordType recordType, bool recordsOnly)
	{
		return _decoratee.HasData(recordType, recordsOnly);
	}

	public Task<bool> IsDescendent(RecordType recordType, string recordTypeId)
	{
		return _decoratee.IsDescendent(recordType, recordTypeId);
	}

	public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType)
	{
		return _decoratee.GetRelatedRecordTypes(recordType);
	}

	/// <summary>
	/// Implemented explicitly because the public Logger above has a different type; the cast to
	/// ITemplateStorage selects the wrapped storage's IDebugLogger member rather than its ILogger
	/// one.
	/// </summary>
	IDebugLogger ITemplateStorage.Logger => ((ITemplateStorage)_decoratee).Logger;

	public Task<IReadOnlyCollection<RecordType>> GetRootForms()
	{
		return _decoratee.GetRootForms();
	}

	public Task<IReadOnlyList<RecordType>> GetForms()
	{
		return _decoratee.GetForms();
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false)
	{
		return _decoratee.GetChildForms(recordType, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false)
	{
		return _decoratee.GetChildForms(formId, recurse);
	}

	public Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType)
	{
		return _decoratee.GetLeafForms(recordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType, RecordType relatedRecordType)
	{
		return _decoratee.GetChildFormsWithRelationship(recordType, relatedRecordType);
	}

	public Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType)
	{
		return _decoratee.GetRelatedForms(recordType);
	}

	public Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType)
	{
		return _decoratee.GetExternalRelationships(recordType);
	}

	public Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)> GetRelationships(RecordType recordType)
	{
		return _decoratee.GetRelationships(recordType);
	}

	/// <summary>
	/// Returns the wrapped storage's data storage directly, so calls made through the returned
	/// object do not pass through this wrapper.
	/// </summary>
	public IDataStorage GetDataStorage()
	{
		return _decoratee.GetDataStorage();
	}

	public Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken)
	{
		return _decoratee.ExportTemplate(cancellationToken);
	}

	public DateTime LastLocalChange => _decoratee.LastLocalChange;

	public event EventHandler<DataObjectChangedEventArgs> DataChanged
	{
		add => _decoratee.DataChanged += value;
		remove => _decoratee.DataChanged -= value;
	}

	#endregion

	#region ITransactionalStorage Members

	/// <summary>
	/// The ValueTask is returned as received rather than awaited here; since a ValueTask should be
	/// awaited only once, callers must not await the returned value twice.
	/// </summary>
	public ValueTask DoInTransaction(Func<CancellationToken, ValueTask<TransactionCompletionBehavior>> action, CancellationToken cancellationToken)
	{
		return _decoratee.DoInTransaction(action, cancellationToken);
	}

	public int PendingTransactions => _decoratee.PendingTransactions;

	/// <summary>
	/// Start and completion are forwarded as two separate calls, so pairing every start with a
	/// completion is left to the caller; this wrapper tracks no bulk-operation state.
	/// </summary>
	public Task StartBulkOperation()
	{
		return _decoratee.StartBulkOperation();
	}

	public Task CompleteBulkOperation()
	{
		return _decoratee.CompleteBulkOperation();
	}

	#endregion
}
