/*
 * Queues pending update entries in the offline store's operations table for a set of objects, then
 * writes them with batched, parameterized multi-row inserts. BatchUpsertOperations reads the
 * highest queued sequence and the item ids already queued for the table. It builds a row through
 * ToOperation for each object that still needs one and hands the rows to BatchInsertOperations.
 * That method uses Split to cut the rows into groups small enough to keep each INSERT under a
 * fixed parameter limit, binds every value through AddParameter, and runs all groups inside one
 * transaction.
 */
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanex.Storage.Model.Helpers;

internal static class BatchInsertHelper
{
    /// <summary>
    /// Name of the operations queue table; all queries and inserts below target it.
    /// </summary>
    public const string OperationsTableName = "__operations";

    /// <summary>
    /// Lazily cuts the sequence, in order, into lists of at most maxLength items: five items with
    /// maxLength 2 give lists of 2, 2 and 1. An empty source yields nothing, and no yielded list is
    /// empty. Because this is an iterator, the argument checks run on first enumeration, not at the
    /// call.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> source, int maxLength)
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (maxLength <= 0)
            throw new ArgumentOutOfRangeException("maxLength");
        using (var enumerator = source.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var temp = new List<T>(maxLength) { enumerator.Current };
                while (temp.Count < maxLength && enumerator.MoveNext())
                {
                    temp.Add(enumerator.Current);
                }

                yield return temp;
            }
        }
    }

    /// <summary>
    /// Sometimes data is stored in the operations table before adding to the record tables
    /// </summary>
    internal static async Task BatchUpsertOperations<T>(this DataStorage dataStore, string tableName, IReadOnlyCollection<T> dataObjects) where T : GalsanexObject
    {
        var store = dataStore.Store;
        // Numbering continues after the highest queued sequence. With an empty queue, max()
        // returns null and the count starts at 0, so the first new row gets 1.
        var result = await store.ExecuteQueryAsync(tableName, "select max(sequence) from " + Helpers.BatchInsertHelper.OperationsTableName, null, CancellationToken.None);
        var sequence = result.FirstOrDefault()?.Value<int?>("max(sequence)") ?? 0;

        var existingOperationResult = await store.ExecuteQueryAsync(tableName, $"select itemId from {Helpers.BatchInsertHelper.OperationsTableName} where tableName = @tableName", new Dictionary<string, object> { { "@tableName", tableName } }, CancellationToken.None);

        var existingOperationIds = existingOperationResult.Select(j => j.Value<string>("itemId")).ToHashSet();
        List<JObject> newOperations = new List<JObject>();
        foreach (var dataObject in dataObjects)
        {
            // An object is skipped only when the client reports pending operations and its id is
            // already queued. With no client or zero pending, every object gets a new row even if
            // its id is in the table.
            if ((dataStore.DataSyncClient?.PendingOperations ?? 0) > 0 && existingOperationIds.Contains(dataObject.Id))
            {
                dataStore.Logger.Debug("Separate update not required because " + tableName + " " + dataObject.Id + " already exists in operations queue");
            }
            else
                newOperations.Add(Helpers.BatchInsertHelper.ToOperation(TableOperationKind.Update, TableOperationState.Pending, tableName, dataObject.Id, ++sequence));
        }
        if (newOperations.Count > 0)
            await BatchInsertOperations(store, tableName, newOperations);
    }

    public static async Task BatchInsertOperations(this OfflineSQLiteStore store, string tableName, IEnumerable<JObject> toInsert)
    {
        //Transaction will ensure concurrency-safety and performance optimizations.
        var items = toInsert.ToList();
        // The first row's properties fix the column list and order for the whole insert, so every
        // row is expected to carry the same property names, matched case-insensitively in
        // AddParameter.
        var columns = items.First().Properties().ToArray();
        await store.ExecuteQueryAsync(tableName, "BEGIN TRANSACTION", null, CancellationToken.None);
        try
        {
            // INSERT OR IGNORE makes SQLite skip a row that breaks a uniqueness constraint instead
            // of failing the whole statement.
            var sqlBase = $"INSERT OR IGNORE INTO {Helpers.BatchInsertHelper.OperationsTableName} ({string.Join(", ", columns.Select(c => c.Name).Select(s => $"[{s}]"))}) VALUES ";
            var batchSize = ValidateParameterCount(columns.Length);

            foreach (IEnumerable<JObject> group in items.Split(batchSize))
            {
                StringBuilder sql = new StringBuilder(sqlBase);
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                foreach (var jo in group)
                {
                    AppendInsertValuesSql(sql, parameters, columns, jo);
                    sql.Append(",");
                }

                if (parameters.Any())
                {
                    // Drops the comma left after the last value tuple.
                    sql.Remove(sql.Length - 1, 1);
                    await store.ExecuteQueryAsync(tableName, sql.ToString(), parameters, CancellationToken.None);
                }
            }
            await store.ExecuteQueryAsync(tableName, "COMMIT TRANSACTION", null, CancellationToken.None);
        }
        catch
        {
            // A failure in any batch or in the commit rolls back the batches written so far in
            // this call, and then the exception is rethrown.
            await store.ExecuteQueryAsync(tableName, "ROLLBACK TRANSACTION", null, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Builds one queue row with a fresh id of 32 hex digits and no hyphens, and with kind and
    /// state stored as their integer values.
    /// </summary>
    public static JObject ToOperation(TableOperationKind kind, TableOperationState state, string tableName, string itemId, int sequence)
    {
        return new JObject()
        {
            {"id", Guid.NewGuid().ToString("N") },
            { "kind", (int)kind },
            { "state", (int)state },
            { "tableName", tableName },
            { "itemId", itemId },
            { "item", null }, // we didn't/won't send the value to the server
            { "sequence", sequence },
            { "version" , 1 }, // we should be able to handle any operation version
        };
    }

    private static int ValidateParameterCount(int parametersCount)
    {
        const int SQLITE_LIMIT_VARIABLE_NUMBER = 800;
        // Rows per INSERT are the limit divided by the column count. The eight columns of a
        // ToOperation row give 800 / 8 = 100 rows per statement, and more than 800 columns gives
        // 0, which throws.
        int maxBachSize = SQLITE_LIMIT_VARIABLE_NUMBER / parametersCount;
        if (maxBachSize == 0)
            throw new InvalidOperationException($"The number of fields per entity in an upsert operation is limited to {SQLITE_LIMIT_VARIABLE_NUMBER}.");
        return maxBachSize;
    }

    private static void AppendInsertValuesSql(StringBuilder sql, Dictionary<string, object> parameters, IEnumerable<JProperty> columns, JObject item)
    {
        sql.Append("(");
        int i = 0;
        foreach (var column in columns)
        {
            if (i > 0)
                sql.Append(",");

            sql.Append(AddParameter(item, parameters, column));
            ++i;
        }

        sql.Append(")");
    }

    private static string AddParameter(JObject item, Dictionary<string, object> parameters, JProperty column)
    {
        var token = item.GetValue(column.Name, StringComparison.OrdinalIgnoreCase);
        // Every value is bound as its string form, so numeric columns such as kind and sequence
        // are passed as text.
        var propertyValue = token.ToString();
        var parameterName = CreateParameter(parameters, propertyValue);
        return parameterName;
    }

    private static string CreateParameter(Dictionary<string, object> parameters, object value)
    {
        // Names run @p0, @p1 and so on in the order added. Each batch starts a new dictionary, so
        // numbering restarts per statement.
        var parameterName = "@p" + parameters.Count;
        parameters[parameterName] = value;
        return parameterName;
    }
}
