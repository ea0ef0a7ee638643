using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Newtonsoft.Json.Linq;

namespace Galsanex.Storage
{
    /// <summary>
    /// A project storage: open/create/close, data objects, records, settings and queries.
    /// </summary>
    public interface IDataStorage : ITemplateStorage, IDisposable
    {
        LocalStorageInfo StorageInfo { get; }
        IProjectUser CurrentUser { get; }
        ProjectTemplateInfo ProjectTemplateInfo { get; }
        bool IsInitialized { get; }
        bool IsOfflineOnly { get; }
        string ActiveDatabaseName { get; }
        string ActiveDatabasePath { get; }
        int? ProjectSrid { get; }

        event EventHandler Initialized;
        event EventHandler Closed;
        event EventHandler<DataObjectChangedEventArgs> DataInserted;
        event EventHandler<DataObjectChangedEventArgs> DataUpdated;
        event EventHandler<DataObjectChangedEventArgs> DataDeleted;

        Task Open(LocalStorageInfo info, IProjectUser currentUser);
        Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template = null, bool isEmpty = false);
        void Close();

        T TryGetFromCache<T>(string id) where T : class, IGalsanexData;
        Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string formId);
        Task<RecordTypeTrait> GetRecordTypeTrait(RecordType recordType, Trait trait, int index = 0);
        Task<IProjectUser> GetUser(string userId);
        IAsyncEnumerable<IProjectUser> GetUsers();
        Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : GalsanexObject;
        Task<Record> LookupRecordByName(string name);
        Task Insert(TraitDataBase traitData, Record record);
        Task Update(TraitDataBase traitData, Record record);

        /// <summary>
        /// The trait data stored for <paramref name="recordTypeTrait"/> in the records of its record type.
        /// </summary>
        Task<IReadOnlyCollection<TraitDataBase>> GetTraitDatas(RecordTypeTrait recordTypeTrait);

        /// <summary>
        /// The records that <paramref name="record"/> links to; with <paramref name="recurse"/> also theirs, and so on down.
        /// </summary>
        Task<IReadOnlyCollection<Record>> GetChildRecords(Record record, bool recurse = false);
        Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = default);
        Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type = SettingType.Project);
        Task<T> GetSetting<T>(string key, string secondaryKey = null, SettingType? type = null);
        Task DeleteSetting(string primaryKey, string secondaryKey = null, SettingType type = SettingType.Project);
        Task<IEnumerable<(T value, string secondaryKey)>> GetSettings<T>(string key);
        Task<IReadOnlyCollection<Setting>> GetSettings(string key);
        Task<Setting> GetSetting(string primaryKey, string secondaryKey, SettingType? type);
        IAsyncEnumerable<T> FetchAll<T>() where T : GalsanexObject;
        IAsyncEnumerable<Record> GetRecords(RecordType recordType);
        Task<long> GetLocalCount<T>() where T : GalsanexData;
        Task<IReadOnlyList<Link>> GetLinksToRecord(Record record);
        Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object> parameters = null);
        void ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null);
        Task SaveProjectTemplateInfo(ProjectTemplateInfo info);
        Task DeleteAttachment(string id);
        Task<Record> GetTraitDataRecord(string traitDataId);
        Task<bool> HasAttachment(string attachmentId);
        Task<bool> Exists(GalsanexDataType dataType, string id);
        Task DeleteLocalAttachments(Record record);
        Task DeleteOrphanedRecords(string recordTypeId);
    }

    /// <summary>
    /// A storage that keeps the objects it hands out in a cache and tracks them, so they can be updated
    /// in place.
    /// </summary>
    internal interface ICachedDataStorage : IDataStorage
    {
        DataStorageCache Cache { get; }
        IGenericSqlite Store { get; }
        string DefaultTableName { get; }
        bool IsTracked(GalsanexObject galsanexObject);
        bool StopTracking(GalsanexObject galsanexObject);
        bool StopTracking(GalsanexDataType type, string id, bool dispose = true);
        T TryGetFromCache<T>(GalsanexDataType entityType, string id) where T : class;
    }

    /// <summary>
    /// A storage that runs work in a transaction which the work commits or cancels.
    /// </summary>
    public interface ITransactionalStorage
    {
        int PendingTransactions { get; }

        ValueTask DoInTransaction(Func<CancellationToken, ValueTask<DorneBex.DataSync.CloudSync.TransactionCompletionBehavior>> action, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Moves attachment data to and from the project's blob store.
    /// </summary>
    public interface IBlobStorageClient
    {
        Task DeleteBlob(string id);
        Task<Stream> DownloadBlob(string id);
        Task<Stream> DownloadBlob(string id, CancellationToken token);
        Task<bool> UploadBlob(string attachmentId, string formTraitId, string recordId, Stream stream);
        Task<bool> UploadReferenceLayer(string blobKey, Stream stream, CancellationToken token, IProgress<long> progressHandler = null);
        Task<Stream> DownloadReferenceLayer(string blobKey, string fileName, CancellationToken token);
        Task<bool> DeleteReferenceLayer(string blobKey, string fileName);
    }

    /// <summary>
    /// Groups many changes into one bulk operation (one transaction).
    /// </summary>
    public interface IBulkOperationManager
    {
        bool IsBulkOperationStarted { get; }
        event EventHandler<SimpleAsyncEventArgs> BulkOperationStarted;
        event EventHandler<SimpleAsyncEventArgs> BulkOperationCompleted;
        Task StartBulkOperation();
        Task CompleteBulkOperation();
    }

}

namespace DorneBex.DataSync.CloudSync
{
    /// <summary>
    /// What a transaction does when its work returns.
    /// </summary>
    public enum TransactionCompletionBehavior
    {
        Commit = 0,
        Cancel = 1,
    }
}
