// Stand-in for Microsoft.Datasync.Client (not served here): offline tables. Changes are written to the local
// store and queued in __operations; pull fetches the service's changes since the stored delta token.
using System.Linq.Expressions;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client
{
    public interface IOfflineTable
    {
        string TableName { get; }

        DatasyncClient ServiceClient { get; }

        Task PullItemsAsync(PullOptions options, CancellationToken cancellationToken = default);

        Task PullItemsAsync(string query, PullOptions options, CancellationToken cancellationToken = default);

        Task PushItemsAsync(PushOptions options = null, CancellationToken cancellationToken = default);
    }

    public interface IOfflineTable<T> : IOfflineTable
    {
        ITableQuery<T> CreateQuery();

        ITableQuery<T> Where(Expression<Func<T, bool>> predicate);
        ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector);
        ITableQuery<T> Skip(int count);
        ITableQuery<T> Take(int count);
        ITableQuery<U> Select<U>(Expression<Func<T, U>> selector);
        IAsyncEnumerable<T> GetAsyncItems();
        IAsyncEnumerable<T> ToAsyncEnumerable();
        Task<long> LongCountAsync(CancellationToken cancellationToken = default);
        Task<int> CountAsync(CancellationToken cancellationToken = default);

        Task<T> GetItemAsync(string id, CancellationToken cancellationToken = default);
        Task InsertItemAsync(T item, CancellationToken cancellationToken = default);
        Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default);
        Task DeleteItemAsync(T item, CancellationToken cancellationToken = default);
    }

    internal sealed class OfflineTable<T> : IOfflineTable<T>
    {
        internal OfflineTable(string tableName, DatasyncClient client)
        {
            TableName = tableName;
            ServiceClient = client;
        }

        public string TableName { get; }

        public DatasyncClient ServiceClient { get; }

        private AbstractOfflineStore Store => ServiceClient.OfflineStore ?? throw new InvalidOperationException("The client has no offline store");

        /// <summary>
        /// Every query first reads all of the table's rows from the store and deserializes them.
        /// Any filter, order or paging is applied only after that. The library instead passes the
        /// query to the store, which runs it as SQL.
        /// </summary>
        public ITableQuery<T> CreateQuery() =>
            new TableQuery<T>(async token => (await Store.GetItemsAsync(TableName, token).ConfigureAwait(false)).Select(Deserialize).ToList());

        public ITableQuery<T> Where(Expression<Func<T, bool>> predicate) => CreateQuery().Where(predicate);
        public ITableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderBy(keySelector);
        public ITableQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector) => CreateQuery().OrderByDescending(keySelector);
        public ITableQuery<T> Skip(int count) => CreateQuery().Skip(count);
        public ITableQuery<T> Take(int count) => CreateQuery().Take(count);
        public ITableQuery<U> Select<U>(Expression<Func<T, U>> selector) => CreateQuery().Select(selector);
        public IAsyncEnumerable<T> GetAsyncItems() => CreateQuery().ToAsyncEnumerable();
        public IAsyncEnumerable<T> ToAsyncEnumerable() => CreateQuery().ToAsyncEnumerable();
        public Task<long> LongCountAsync(CancellationToken cancellationToken = default) => CreateQuery().LongCountAsync(cancellationToken);
        public Task<int> CountAsync(CancellationToken cancellationToken = default) => CreateQuery().CountAsync(cancellationToken);

        public async Task<T> GetItemAsync(string id, CancellationToken cancellationToken = default)
        {
            var row = await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false);
            return row == null ? default : Deserialize(row);
        }

        public async Task InsertItemAsync(T item, CancellationToken cancellationToken = default)
        {
            var json = Serialize(item);
            var id = json.Value<string>("id");
            if (string.IsNullOrEmpty(id))
            {
                json["id"] = id = Guid.NewGuid().ToString("N");
            }

            if (await Store.GetItemAsync(TableName, id, cancellationToken).ConfigureAwait(false) != null)
            {
                throw new InvalidOperationException($"An item with id {id} already exists in {TableName}");
            }

            await Store.UpsertAsync(TableName, new[] { json }, true, cancellationToken).ConfigureAwait(false);
            await EnqueueAsync(TableOperationKind.Insert, id, null).ConfigureAwait(false);
        }

        public async Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default)
        {
            var json = Serialize(item);
            var id = json.Value<string>("id") ?? throw new ArgumentException("The item has no id", nameof(item));
            await Store.UpsertAsync(TableName, new[] { json }, true, cancellationToken).ConfigureAwait(false);
            await EnqueueAsync(TableOperationKind.Update, id, null).ConfigureAwait(false);
        }

        public async Task DeleteItemAsync(T item, CancellationToken cancellationToken = default)
        {
            var json = Serialize(item);
            var id = json.Value<string>("id") ?? throw new ArgumentException("The item has no id", nameof(item));
            await Store.DeleteAsync(TableName, new[] { id }, cancellationToken).ConfigureAwait(false);
            await EnqueueAsync(TableOperationKind.Delete, id, json).ConfigureAwait(false);
        }

        /// <summary>
        /// Queues an operation for the item, folded into one already queued for it.
        /// </summary>
        private async Task EnqueueAsync(TableOperationKind kind, string itemId, JObject item)
        {
            var table = AbstractOfflineStore.OperationsTable;
            var existing = (await Store.ExecuteQueryAsync(table, $"SELECT * FROM [{table}] WHERE [tableName] = @t AND [itemId] = @i",
                new Dictionary<string, object> { { "@t", TableName }, { "@i", itemId } }).ConfigureAwait(false)).FirstOrDefault();
            if (existing != null)
            {
                var existingKind = (TableOperationKind)existing.Value<int>("kind");
                // In this stub, a queued delete followed by an insert folds into an update, and
                // any other pair takes the newer kind. In the library, a pending delete makes any
                // later operation on the same item throw.
                TableOperationKind? folded = (existingKind, kind) switch
                {
                    (TableOperationKind.Insert, TableOperationKind.Update) => TableOperationKind.Insert,
                    (TableOperationKind.Insert, TableOperationKind.Delete) => null,
                    (TableOperationKind.Delete, TableOperationKind.Insert) => TableOperationKind.Update,
                    _ => kind
                };
                if (folded == null)
                {
                    await RemoveOperationAsync(Store, existing.Value<string>("id")).ConfigureAwait(false);
                    return;
                }

                existing["kind"] = (int)folded.Value;
                existing["state"] = (int)TableOperationState.Pending;
                existing["item"] = folded == TableOperationKind.Delete ? item?.ToString(Formatting.None) : null;
                existing["version"] = (existing.Value<long?>("version") ?? 1) + 1;
                await Store.UpsertAsync(table, new[] { existing }, true).ConfigureAwait(false);
                return;
            }

            var sequence = (await Store.ExecuteQueryAsync(table, $"SELECT MAX([sequence]) AS [max] FROM [{table}]", null).ConfigureAwait(false))
                .FirstOrDefault()?.Value<long?>("max") ?? 0;
            await Store.UpsertAsync(table, new[]
            {
                new JObject
                {
                    { "id", Guid.NewGuid().ToString("N") }, { "kind", (int)kind }, { "state", (int)TableOperationState.Pending }, { "tableName", TableName },
                    { "itemId", itemId }, { "item", kind == TableOperationKind.Delete ? item?.ToString(Formatting.None) : null }, { "sequence", sequence + 1 }, { "version", 1 }
                }
            }, true).ConfigureAwait(false);
        }

        internal static Task RemoveOperationAsync(AbstractOfflineStore store, string operationId) =>
            store.ExecuteQueryAsync(AbstractOfflineStore.OperationsTable, $"DELETE FROM [{AbstractOfflineStore.OperationsTable}] WHERE [id] = @id",
                new Dictionary<string, object> { { "@id", operationId } });

        public Task PushItemsAsync(PushOptions options = null, CancellationToken cancellationToken = default) =>
            ServiceClient.PushTablesAsync(new[] { TableName }, options, cancellationToken);

        public Task PullItemsAsync(PullOptions options, CancellationToken cancellationToken = default) =>
            PullItemsAsync(string.Empty, options, cancellationToken);

        /// <summary>
        /// Pushes the table's pending operations, then fetches the service's items changed since the
        /// delta token page by page, storing them and advancing the token.
        /// </summary>
        public async Task PullItemsAsync(string query, PullOptions options, CancellationToken cancellationToken = default)
        {
            options ??= new PullOptions();
            var pending = await Store.ExecuteQueryAsync(AbstractOfflineStore.OperationsTable,
                $"SELECT COUNT(*) AS [count] FROM [{AbstractOfflineStore.OperationsTable}] WHERE [tableName] = @t",
                new Dictionary<string, object> { { "@t", TableName } }, cancellationToken).ConfigureAwait(false);
            if ((pending.FirstOrDefault()?.Value<long>("count") ?? 0) > 0)
            {
                await PushItemsAsync(null, cancellationToken).ConfigureAwait(false);
            }

            var key = $"dt.{TableName}.{options.QueryId ?? "default"}";
            var stored = (await Store.ExecuteQueryAsync(AbstractOfflineStore.ConfigTable, $"SELECT [value] FROM [{AbstractOfflineStore.ConfigTable}] WHERE [id] = @id",
                new Dictionary<string, object> { { "@id", key } }, cancellationToken).ConfigureAwait(false)).FirstOrDefault()?.Value<string>("value");
            long deltaToken = long.TryParse(stored, out var ms) ? ms : 0;

            ServiceClient.RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.PullStarted, TableName = TableName });
            var since = DateTimeOffset.FromUnixTimeMilliseconds(deltaToken).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            var filter = $"(updatedAt gt cast({since},Edm.DateTimeOffset))" + (string.IsNullOrWhiteSpace(query) ? string.Empty : $" and ({query})");
            Uri next = new(ServiceClient.TableUri(TableName) + $"?$filter={Uri.EscapeDataString(filter)}&$orderby=updatedAt&__includedeleted=true");
            long stored_ = 0;
            while (next != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var received = await ServiceClient.Http.GetAsync(next, cancellationToken).ConfigureAwait(false);
                if (!received.IsSuccessStatusCode)
                {
                    throw new DatasyncInvalidOperationException($"Pulling {TableName} failed: {received.StatusCode}", received);
                }

                using var response = received;
                var page = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                foreach (var item in page["items"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    var id = item.Value<string>("id");
                    ServiceClient.RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.ItemWillBeStored, TableName = TableName, ItemId = id });
                    if (item.Value<bool?>("deleted") == true)
                    {
                        await Store.DeleteAsync(TableName, new[] { id }, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await Store.UpsertAsync(TableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
                    }

                    if (DateTimeOffset.TryParse(item.Value<string>("updatedAt"), out var updatedAt))
                    {
                        deltaToken = Math.Max(deltaToken, updatedAt.ToUnixTimeMilliseconds());
                    }

                    ServiceClient.RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.ItemWasStored, TableName = TableName, ItemId = id, IsSuccessful = true, ItemsProcessed = ++stored_ });
                    if (stored_ % Math.Max(1, options.WriteDeltaTokenInterval) == 0)
                    {
                        await WriteDeltaTokenAsync(key, deltaToken).ConfigureAwait(false);
                    }
                }

                var nextLink = page.Value<string>("nextLink");
                next = string.IsNullOrEmpty(nextLink) ? null : new Uri(ServiceClient.Endpoint, nextLink);
            }

            await WriteDeltaTokenAsync(key, deltaToken).ConfigureAwait(false);
            ServiceClient.RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.PullEnded, TableName = TableName, ItemsProcessed = stored_ });
        }

        private Task WriteDeltaTokenAsync(string key, long deltaToken) =>
            Store.UpsertAsync(AbstractOfflineStore.ConfigTable, new[] { new JObject { { "id", key }, { "value", deltaToken.ToString() } } }, true);

        private JObject Serialize(T item) => item as JObject ?? JObject.FromObject(item, ServiceClient.Serializer);

        private T Deserialize(JObject row) => row is T t ? t : row.ToObject<T>(ServiceClient.Serializer);
    }
}
