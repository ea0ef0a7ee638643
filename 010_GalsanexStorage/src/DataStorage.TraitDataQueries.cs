/*
 * Adds raw local queries, trait and trait-data lookups, an attachment check and bulk-operation
 * tracking to DataStorage. The SQL helpers pass straight through to LocalTableStore, while the
 * lookups mix in-memory cache hits, table queries and full scans, and turn each row into its
 * cached object through Cache.GetOrCreate. LookupTraitDataWithTraitDataId resolves a trait data id
 * to its owning Record, then hands that Record to GetTraitDataByParentType, which picks the
 * Record's TraitData entry by the requested type. Bulk operations share a counter guarded by one
 * lock, and a commit happens only when a non-child handle brings that counter back to zero.
 */
using Galsanex.Storage.Extensions;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;
using Galsanex.Storage.Utils;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Galsanex.Storage
{
    public partial class DataStorage : IDisposable,ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {
        /// <summary>
        /// Executes a SELECT statement on a local table and returns the results
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string query) =>
            await LocalTableStore.ExecuteQueryAsync(tableName, query, new Dictionary<string, object>());

        /// <summary>
        /// Executes a SELECT statement on a local table and returns the results
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string query, IDictionary<string, object> parameters) =>
            await LocalTableStore.ExecuteQueryAsync(tableName, query, parameters);

        /// <summary>
        /// Fetches associated trait data using a cached trait data record pair
        /// </summary>
        /// <typeparam name="T">Returned T</typeparam>
        /// <param name="id">TraitData Id</param>
        /// <returns>Tuple of T and Record</returns>
        public async Task<(T, Record)> LookupTraitDataWithTraitDataId<T>(string id) where T : GalsanexObject
        {
            //See if we have an existing cached copy in memory already
            var traitData = Cache.TryGetCacheObject<T>(GalsanexDataType.TraitData, id);

            //Try to lookup so we can pass to GetTraitDataByParentType
            var tdrId = Cache.TryGetRecordIdFromTraitDataId(id);
            Record record = null;

            // A cached record id lets the Record be loaded directly by id, so the full scan
            // further down is avoided.
            if (tdrId != null)
            {
                var tdr = await LookupAsync<Record>(tdrId);
                record = tdr;
            }

            if (traitData != null)
            {
                if (tdrId != null)
                {
                    // When the trait data itself was cached, the Record is also taken from the
                    // cache and replaces the one just loaded. If the cache has no such entry,
                    // record becomes null and the warning below is logged, but the cached trait
                    // data is still returned.
                    record = Cache.TryGetCacheObject<Record>(GalsanexDataType.Record, tdrId);
                }

                if (record == null)
                {
                    Logger.Warn($"Failed to find associated trait data record in cache");
                }

                return (traitData, record);
            }

            //The fastest way is to lookup the data using the Record we already have cached
            if (tdrId != null)
            {
                // Passing id makes GetTraitDataByParentType look up this exact trait data id, but
                // the Record must still carry the trait key that matches T, otherwise the result
                // is null.
                return (await GetTraitDataByParentType<T>(record, id), record);
            }
            else
            {
                //This is the *slowest* way to get TraitData - Since we will be iterating *every single record* in the application.
                Logger.Warn($"Inefficient TraitData lookup query being executed for {typeof(T).Name} {id}");
                // This is a substring match on the serialized trait data, so a record that merely
                // mentions the id can also come back. Each candidate is therefore checked by
                // resolving T, and the first non-null result wins.
                var tdrs = RecordTable.Where(r => r.TraitDataJson.Contains(id)).ToAsyncEnumerable();
                await foreach (var TraitDataRecordEntity in tdrs)
                {
                    // Turns the table row into the cached Record instance, so later lookups of the
                    // same record reuse it.
                    var tdr = await Cache.GetOrCreate<Record>(TraitDataRecordEntity, this);
                    record = tdr;
                    var fTraitData = await GetTraitDataByParentType<T>(record, id);
                    if (fTraitData != null)
                    {
                        return (fTraitData, record);
                    }
                }
            }

            // Reached only when the scan finds no match; both elements of the tuple are their
            // defaults.
            return default;
        }

        /// <summary>
        /// Looks up all matching traits
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        public async Task<IReadOnlyCollection<Trait>> LookupTraitsAsync(TraitQuery queryData)
        {
            // Each non-null field of queryData adds one more Where, so the filters combine with
            // AND. A query whose fields are all null returns every trait.
            var query = TraitTable.CreateQuery();

            if (queryData.ValueType != null)
            {
                query = query.Where(t => t.ValueType == queryData.ValueType);
            }

            if (queryData.DataType != null)
            {
                // The DataType filter value is cast to int before it is compared with the stored
                // column.
                query = query.Where(t => t.DataType == (int)queryData.DataType);
            }

            if (queryData.MetaDataContains != null)
            {
                query = query.Where(t => t.MetaDataString.Contains(queryData.MetaDataContains));
            }

            if (queryData.RelatedRecordTypeId != null)
            {
                query = query.Where(t => t.RelatedRecordTypeId == queryData.RelatedRecordTypeId);
            }
            if (queryData.Limit != null)
            {
                // Take comes after every filter. For example, Limit = 5 with ValueType set yields
                // at most five traits of that value type.
                query = query.Take(queryData.Limit.Value);
            }

            var items = new List<Trait>();
            var range = query.ToAsyncEnumerable();
            await foreach (var t in range)
            {
                // Rows are converted one at a time through the cache, so the list holds the shared
                // cached Trait instances.
                items.Add(await Cache.GetOrCreate<Trait>(t, this));
            }

            return items;
        }

        /// <summary>
        /// Returns the trait data of type T attached to a Record. Each supported T maps to one or
        /// more trait keys in record.TraitData, and that key must be present. A non-empty
        /// traitDataId is looked up in place of the id stored under the key. The LookupAsync result
        /// is cast with as, so an object of another type also gives null.
        /// </summary>
        private async Task<T> GetTraitDataByParentType<T>(GalsanexEntity parent, string traitDataId = null) where T : GalsanexObject
        {
            // This is an exact type test, so a subclass of Record falls through to default.
            if (parent.GetType() == typeof(Record))
            {
                Record record = (parent as Record);
                string typeId;
                if (typeof(T) == typeof(NominalGeoTraitData))
                {
                    // If the Record lacks this key, the method returns default even when
                    // traitDataId was supplied; the same holds for every branch below.
                    if (record.TraitData.TryGetValue(Trait.Nominal.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(TextTraitData))
                {
                    if (record.TraitData.TryGetValue(Trait.ParentText.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(IntegerTraitData))
                {
                    //Integer can be Integer or IntegerRatio
                    if (record.TraitData.TryGetValue(Trait.Integer.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(DateTimeTraitData))
                {
                    if (record.TraitData.TryGetValue(Trait.DateTime.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(RecordParentsTraitData))
                {
                    //RecordParents can be RecordParents or RelatedRecord
                    if (record.TraitData.TryGetValue(Trait.RecordParents.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                    else if (record.TraitData.TryGetValue(Trait.RelatedRecord.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                    else if (record.TraitData.TryGetValue(Trait.RelatedGrid.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(DecimalTraitData))
                {
                    if (record.TraitData.TryGetValue(Trait.Decimal.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
                else if (typeof(T) == typeof(IntegerRatioTraitData))
                {
                    //Integer can be Integer or IntegerRatio
                    if (record.TraitData.TryGetValue(Trait.IntegerRatio.Id, out typeId))
                        return await LookupAsync((string.IsNullOrEmpty(traitDataId) ? typeId : traitDataId), cancellationToken: default) as T;
                }
            }

            // Reached for parents that are not Records, for types not listed above, and for
            // Records without the expected trait key.
            return default;
        }

        public async Task ExecuteNonQueryAsync(string tableName, string query, IDictionary<string, object> parameters) =>
            await LocalTableStore.ExecuteNonQueryAsync(tableName, query, parameters);

        /// <summary>
        /// This overload runs the statement against the trait data table.
        /// </summary>
        public async Task ExecuteNonQueryAsync(string query, IDictionary<string, object> parameters) =>
            await ExecuteNonQueryAsync(TraitDataTable.TableName, query, parameters);

        /// <summary>
        /// Returns true only when the local attachment table exists and already holds a row with
        /// the given id. It only counts rows.
        /// </summary>
        public async Task<bool> TryUpload(string attachmentId)
        {
            if (AttachmentTable != null)
            {
                // The table name is interpolated into the SQL, while the id is passed as the @p1
                // parameter.
                var queryString = $"select count(*) from {AttachmentTable.TableName} where id = @p1";

                var queryParams = new Dictionary<string, object>
                {
                    {"@p1",attachmentId}
                };

                var result = await ExecuteQueryAsync(AttachmentTable.TableName, queryString, queryParams);
                // The result column is named after the expression, hence the count(*) key. With no
                // row or no such column, count is null and the comparison below is false.
                Int64? count = result.FirstOrDefault()?["count(*)"]?.Value<long>();
                if (count > 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Locates one or more Records that have RecordTypeTrait associated using Trait.RecordParents
        /// </summary>
        /// <param name="recordTypeTrait"></param>
        /// <returns></returns>
        public async Task<bool> HasLinkedRecordsOfRecordType(RecordTypeTrait recordTypeTrait)
        {
            //Fastest first pass - Search SQLite for TraitData that is RecordParents which matches the value's id we're after
            var RecordParentsData = (this as IDataStorage).TraitDataTable.Select(c => (c as RecordParentsTraitData)).ToList().Where(c => c?.Value?.Contains(recordTypeTrait.Id) == true);

            //Second pass - serialize the whole TraitData value and look it up
            if (RecordParentsData.Count() == 0)
            {
                // Runs only when the first pass found nothing. It matches the id as a substring of
                // the JSON form of Value instead. Rows that are not RecordParentsTraitData become
                // null after the as cast, which is why both passes guard against null. Both
                // filters are lazy, so each Count() and the foreach below re-run them over the
                // list.
                RecordParentsData = (this as IDataStorage).TraitDataTable.Select(c => (c as RecordParentsTraitData)).ToList().Where(c => c != null && JsonConvert.SerializeObject(c.Value)?.Contains(recordTypeTrait.Id) == true);
            }

            // A candidate counts only if its Value has the RecordTypeTrait as a key and its parent
            // Record can be loaded through the cache. The first such candidate returns true.
            if (RecordParentsData != null && RecordParentsData.Count() > 0)
            {
                //Iterate over all
                foreach (var rpTraitData in RecordParentsData)
                {
                    if (rpTraitData != null)
                    {
                        //See if any of them match the specific RecordTypeTrait
                        if (rpTraitData.Value.ContainsKey(recordTypeTrait))
                        {
                            //Do a last minute full retrieval from the database to confirm
                            var record = await Cache.GetOrCreate<Record>(rpTraitData.ParentId, this);
                            if (record != null)
                            {
                                var traitData = await Cache.GetOrCreate<RecordParentsTraitData>(rpTraitData.Id, this);
                                return true;
                            }
                        }
                    }
                }
            }

            //fallback
            var recParentsTrait = (this as IDataStorage).TraitTable.Where(t => t.ValueType == TraitValueType.RecordParents).ToList();
            // Reached when no trait data matched. It returns true if any RecordParents trait names
            // this record type through record_type_id in its parameters, whether or not a record
            // uses that trait.
            foreach (var trait in recParentsTrait)
            {
                // Traits whose parameters entry is not a JObject are skipped.
                if (trait.MetaData[TraitMetaData.ParametersKey] is Newtonsoft.Json.Linq.JObject jobj)
                {
                    var rtId = jobj.GetValue("record_type_id")?.ToObject<string>();
                    if (rtId != null && rtId.Equals(recordTypeTrait.Id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #region IBulkOperationManager

        /// <summary>
        /// _bulkOperationCount counts handles from BeginBulkOperationAsync that have not yet been
        /// disposed, and it is only changed while this lock is held.
        /// </summary>
        readonly object _bulkOperationLock = new object();                //Bulk operation lock object
        int _bulkOperationCount = 0;
        /// <summary>
        /// Must be zero for the final dispose to commit.
        /// </summary>
        int _bulkOperationChildLevel = 0;
        /// <summary>
        /// Nothing is awaited, so the count is raised and the handle returned before the task
        /// completes. Each Dispose lowers the count by one, so every handle must be disposed
        /// exactly once.
        /// </summary>
        public async Task<IDisposable> BeginBulkOperationAsync(bool isChildOperation)
        {
            lock (_bulkOperationLock)
            {
                _bulkOperationCount += 1;

                return new BulkOperationDisposer(this, isChildOperation);
            }
        }

        /// <summary>
        /// Handle whose Dispose undoes one BeginBulkOperationAsync and may commit the open
        /// transaction.
        /// </summary>
        class BulkOperationDisposer : IDisposable
        {
            DataStorage _dataStorage = null;
            bool _isChildOperation = false;

            public BulkOperationDisposer(DataStorage dataStorage, bool isChildOperation)
            {
                _dataStorage = dataStorage;
                _isChildOperation = isChildOperation;
            }

            public void Dispose()
            {
                lock (_dataStorage._bulkOperationLock)
                {
                    _dataStorage._bulkOperationCount -= 1;

                    // Only a non-child handle can commit. For example: parent begin (count 1),
                    // child begin (2), child dispose (1), parent dispose (0) commits. If the child
                    // were disposed last, the count would reach zero without a commit.
                    if (_isChildOperation == false && _dataStorage._bulkOperationCount == 0)
                    {
                        //If we've completed all bulk operations now - we should commit to our cache
                        if (_dataStorage.DbTransaction != null)
                        {
                            if (_dataStorage._bulkOperationChildLevel == 0)
                            {
                                // Commit runs while the lock is held, so a concurrent
                                // BeginBulkOperationAsync waits until it returns.
                                _dataStorage.Commit();
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
