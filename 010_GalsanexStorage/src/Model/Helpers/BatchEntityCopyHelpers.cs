/*
 * Extension methods on DataStorage that read entities out of a typed table page by page and
 * bulk-write entities into the local store along with matching pending entries in the operations
 * queue. FetchEntities chooses the table from the data type of T, then applies skip and take.
 * BatchUpsertEntities turns each non-null object into a JObject and upserts it into the table
 * named after T's data type. It then calls BatchUpsertEntityOperations, which adds one pending
 * Update operation per non-null object. These operations are numbered after the highest sequence
 * already in __operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Datasync.Client.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Storage.Model.Entity;

namespace Galsanex.Storage.Model.Helpers;

static class BatchEntityCopyHelpers
{
    internal static IAsyncEnumerable<T> FetchEntities<T>(this DataStorage dataStore, int skip, int take) where T : GalsanexEntityBase
    {
        // Attachment and TraitData have no table here and throw NotSupportedException. Undefined
        // and MetaData throw ArgumentException. Any other value throws
        // ArgumentOutOfRangeException.
        switch (GalsanexDataTypeExtensions.GetDataType<T>())
        {
            case GalsanexDataType.ProjectUser:
                // OfType<T> keeps only the rows that are a T, so a T that does not match the
                // table's element type gives an empty sequence.
                return dataStore.UserTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.RecordType:
                return dataStore.RecordTypeTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.Trait:
                return dataStore.TraitTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.RecordTypeTrait:
                return dataStore.RecordTypeTraitTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.TemplateData:
                return dataStore.TemplateDataTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.Record:
                return dataStore.RecordTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.Link:
                return dataStore.LinkTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.Setting:
                return dataStore.SettingTable.Skip(skip).Take(take).ToAsyncEnumerable().OfType<T>();
            case GalsanexDataType.Attachment:
            case GalsanexDataType.TraitData:
                throw new NotSupportedException();
            case GalsanexDataType.Undefined:
            case GalsanexDataType.MetaData:
                throw new ArgumentException("Invalid type", nameof(T));
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    internal static async Task BatchUpsertEntities<T>(this DataStorage dataStore, IEnumerable<T> dataObjects) where T: GalsanexEntityBase
    {
        var dt = GalsanexDataTypeExtensions.GetDataType<T>();
        string tableName = dt.ToTableName();

        // Count() walks dataObjects, and nulls are included in it. A lazy sequence is enumerated
        // again by the upsert and by the operation loop.
        dataStore.Logger.Debug($"Batch upserting {dataObjects.Count()} {tableName}");

        var serializer = JsonSerializer.Create(JsonSerializeHelper.SerializerSettings);
        await dataStore.Store.UpsertAsync(tableName,
            dataObjects.Where(t => t is not null).Select(x => JObject.FromObject(x, serializer)), true);

        // Runs after the row upsert, so each queued operation refers to an item already written to
        // the table.
        await dataStore.BatchUpsertEntityOperations(tableName, dataObjects);
    }

    static async Task BatchUpsertEntityOperations<T>(this DataStorage dataStore, string tableName, IEnumerable<T> dataObjects) where T: GalsanexEntityBase
    {
        var store = dataStore.Store;
        // Reads the highest queued sequence, or 0 when the queue is empty or the max is null. For
        // example, with a max of 41 and three objects, the new operations get 42, 43 and 44.
        var sequence = (await store.ExecuteQueryAsync(tableName, "select max(sequence) from __operations", null)).FirstOrDefault()?.Value<int?>("max(sequence)") ?? 0;
        var operations = new List<JObject>();
        foreach (var data in dataObjects.Where(t => t is not null))
        {
            operations.Add(BatchInsertHelper.ToOperation(Microsoft.Datasync.Client.Offline.Queue.TableOperationKind.Update, sequence: ++sequence, state: Microsoft.Datasync.Client.Offline.Queue.TableOperationState.Pending, tableName: tableName, itemId: data.Id));
        }

        // Skips the insert when every object was null or the input was empty.
        if (operations.Count > 0)
        {
            await BatchInsertHelper.BatchInsertOperations(store, tableName, operations);
        }
    }
}
