/*
 * Answers record-level questions against the local store: whether any record holds live data for a
 * record-type trait, which record has a given name, and whether the stored project id matches a
 * given one. Record rows become Record objects through Cache.GetOrCreate. The trait check first
 * inspects one candidate row and then falls back to a raw SQLite JSON query.
 */
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {
        // Get whether the RecordType has any data
        public async Task<bool> HasRecordTypeDataAsync(RecordTypeTrait recordTypeTrait)
        {
            // Logic traits never count as having data, so the store is not queried for them.
            if (recordTypeTrait.Trait.DataType == DataType.Logic) return false;

            // The match is a substring test on the serialized JSON, so a row can match without
            // really holding the trait. The parsed record is checked below. Take(1) means only the
            // first candidate is examined here.
            var queryable = RecordTable
                                            .Where(t => t.TraitDataJson.Contains(recordTypeTrait.Id))
                                            .Take(1);

            await using (var iterator = queryable.ToAsyncEnumerable().GetAsyncEnumerator())
            {
                while (await iterator.MoveNextAsync())
                {
                    RecordEntity recordEntity = iterator.Current;
                    Record record = await Cache.GetOrCreate(recordEntity, this);

                    if (record.TraitData.ContainsKey(recordTypeTrait.Id))
                    {
                        ITraitData traitData = record.TraitData[recordTypeTrait.Id];
                        // Trait data marked deleted does not count; the search then moves on to
                        // the SQL query.
                        if (!traitData.Deleted)
                        {
                            return true;
                        }
                    }
                }
            }

            try
            {
                string name = "galsanex_record";
                var parameters = new Dictionary<string, object> { { "@key", recordTypeTrait.Id } };
                // json_each expands the traitData object into key/value rows. A row counts when
                // its key equals the trait id and its value has no deleted field. The table name
                // is interpolated, while the id is passed as a parameter.
                var results = await Store.ExecuteQueryAsync(name, $"select count(*) from {name}, json_each({name}.traitData) as 'RecordData' where key = @key and json_extract(RecordData.value,'$.deleted') is null", parameters);
                if (results.First().Value<long>("count(*)") > 0)
                {
                    return true;
                }
            }
            catch (SQLiteException ex)
            {
                Logger.Error("Failed to perform JSON query to detect deleted trait data:\n" + ex.SqliteMessage, ex);
                // The exception is rethrown after logging, so callers still see the SQLite
                // failure.
                throw;
            }

            return false;
        }

        public async Task<Model.Record> GetRecord(String name)
        {
            var queryable = RecordTable
                                            .Where(r => r.Name == name);

            await using (var iterator = queryable.ToAsyncEnumerable().GetAsyncEnumerator())
            {
                while (await iterator.MoveNextAsync())
                {
                    RecordEntity recordEntity = iterator.Current;
                    // Only the first row with the name is returned; null means no row matched.
                    return await Cache.GetOrCreate(recordEntity, this);
                }
            }

            return null;
        }

        private async Task UpdateProjectIdAsync(String projectId)
        {

            var databaseProjectId = await GetSetting<String>("project_id", null, SettingType.Project);
            // A stored id that differs from the given one is treated as absent, so the given id
            // overwrites it.
            if (databaseProjectId != null && projectId != databaseProjectId)
            {
                Logger.Warn("Local database setting " + databaseProjectId + " doesn't match cloud id " + projectId + " for the project.");
                databaseProjectId = null;
            }

            if (databaseProjectId == null)
            {
                await SaveSettingAsync("project_id", null, projectId, SettingType.Project);
                if (StorageInfo != null && projectId != StorageInfo.ProjectId)
                {
                    // StorageInfo is replaced by a copy only when it exists and its ProjectId
                    // differs.
                    StorageInfo = StorageInfo with
                    {
                        ProjectId = projectId
                    };
                }
            }
        }
    }
}
