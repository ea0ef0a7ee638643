// Stand-in for Microsoft.Datasync.Client (not served here): the client, its offline tables, the operations queue,
// and push / pull over HTTP to the service address.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client
{
    public class DatasyncClientOptions
    {
        /// <summary>
        /// Delegating handlers the requests pass through, outermost first.
        /// </summary>
        public IEnumerable<HttpMessageHandler> HttpPipeline { get; set; }

        public AbstractOfflineStore OfflineStore { get; set; }

        public DatasyncSerializerSettings SerializerSettings { get; set; }
    }

    public enum SynchronizationEventType
    {
        PushStarted,
        ItemWillBePushed,
        ItemWasPushed,
        PushFinished,
        PullStarted,
        ItemWillBeStored,
        ItemWasStored,
        PullEnded,
    }

    public class SynchronizationEventArgs : EventArgs
    {
        public SynchronizationEventType EventType { get; init; }
        public string TableName { get; init; }
        public string ItemId { get; init; }
        public bool? IsSuccessful { get; init; }
        public long ItemsProcessed { get; init; }
    }

    /// <summary>
    /// The client of one service: its offline tables live in <see cref="DatasyncClientOptions.OfflineStore"/>.
    /// </summary>
    public class DatasyncClient : IDisposable
    {
        private HttpClient _http;

        /// <summary>
        /// A null endpoint is stored here without a check, unlike the real client, which throws
        /// ArgumentNullException for it.
        /// </summary>
        public DatasyncClient(Uri endpoint, DatasyncClientOptions options)
        {
            Endpoint = endpoint;
            ClientOptions = options ?? new DatasyncClientOptions();
            ClientOptions.SerializerSettings ??= new DatasyncSerializerSettings();
        }

        public Uri Endpoint { get; }

        public DatasyncClientOptions ClientOptions { get; }

        public AbstractOfflineStore OfflineStore => ClientOptions.OfflineStore;

        public JsonSerializer Serializer => JsonSerializer.Create(ClientOptions.SerializerSettings);

        public event EventHandler<SynchronizationEventArgs> SynchronizationProgress;

        /// <summary>
        /// The number of operations waiting to be pushed.
        /// </summary>
        public long PendingOperations
        {
            get
            {
                if (OfflineStore == null || !OfflineStore.IsInitialized)
                {
                    return 0;
                }

                var result = OfflineStore.ExecuteQueryAsync(AbstractOfflineStore.OperationsTable, $"SELECT COUNT(*) AS [count] FROM [{AbstractOfflineStore.OperationsTable}]", null).GetAwaiter().GetResult();
                return result.FirstOrDefault()?.Value<long>("count") ?? 0;
            }
        }

        public async Task InitializeOfflineStoreAsync(CancellationToken cancellationToken = default)
        {
            if (OfflineStore != null && !OfflineStore.IsInitialized)
            {
                await OfflineStore.InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public IOfflineTable<T> GetOfflineTable<T>(string tableName = null) => new OfflineTable<T>(tableName ?? DataTableAttribute.GetTableName(typeof(T)), this);

        public IOfflineTable GetOfflineTable(string tableName) => new OfflineTable<JObject>(tableName, this);

        internal HttpClient Http => _http ??= CreateHttpClient();

        private HttpClient CreateHttpClient()
        {
            HttpMessageHandler inner = new HttpClientHandler();
            foreach (var handler in (ClientOptions.HttpPipeline ?? Enumerable.Empty<HttpMessageHandler>()).Reverse())
            {
                if (handler is DelegatingHandler delegating)
                {
                    delegating.InnerHandler ??= inner;
                    inner = delegating;
                }
            }

            return new HttpClient(inner, false) { BaseAddress = Endpoint };
        }

        internal void RaiseProgress(SynchronizationEventArgs e) => SynchronizationProgress?.Invoke(this, e);

        internal Uri TableUri(string tableName, string id = null) =>
            new(Endpoint, "tables/" + Uri.EscapeDataString(tableName) + (id == null ? string.Empty : "/" + Uri.EscapeDataString(id)));

        /// <summary>
        /// Pushes the pending operations of <paramref name="tableNames"/> in queue order. Throws
        /// <see cref="PushFailedException"/> when some failed or the push stopped.
        /// </summary>
        public async Task PushTablesAsync(IEnumerable<string> tableNames, PushOptions options = null, CancellationToken cancellationToken = default)
        {
            // The options argument is never read, so operations always go one at a time in queue
            // order, unlike the real client, which can push up to PushOptions.ParallelOperations
            // at once.
            var tables = tableNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var operations = (await OfflineStore.ExecuteQueryAsync(AbstractOfflineStore.OperationsTable,
                $"SELECT * FROM [{AbstractOfflineStore.OperationsTable}] ORDER BY [sequence]", null, cancellationToken).ConfigureAwait(false))
                .Where(o => tables.Contains(o.Value<string>("tableName"))).ToList();
            var errors = new List<TableOperationError>();
            var status = PushStatus.Complete;
            RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.PushStarted });
            foreach (var operation in operations)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    status = PushStatus.CancelledByToken;
                    break;
                }

                try
                {
                    var error = await PushOperationAsync(operation, cancellationToken).ConfigureAwait(false);
                    if (error != null)
                    {
                        errors.Add(error);
                    }
                }
                catch (HttpRequestException)
                {
                    status = PushStatus.CancelledByNetworkError;
                    break;
                }
                catch (OperationCanceledException)
                {
                    status = PushStatus.CancelledByToken;
                    break;
                }
            }

            RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.PushFinished, IsSuccessful = status == PushStatus.Complete && errors.Count == 0 });
            if (status != PushStatus.Complete || errors.Count > 0)
            {
                throw new PushFailedException(new PushResult(status, errors));
            }
        }

        private async Task<TableOperationError> PushOperationAsync(JObject operation, CancellationToken cancellationToken)
        {
            var kind = (TableOperationKind)operation.Value<int>("kind");
            var tableName = operation.Value<string>("tableName");
            var itemId = operation.Value<string>("itemId");
            var item = kind == TableOperationKind.Delete
                ? ParseItem(operation["item"]) ?? new JObject { { "id", itemId } }
                : await OfflineStore.GetItemAsync(tableName, itemId, cancellationToken).ConfigureAwait(false);
            if (item == null)
            {
                await OfflineTable<JObject>.RemoveOperationAsync(OfflineStore, operation.Value<string>("id")).ConfigureAwait(false);
                return null;
            }

            using var request = new HttpRequestMessage(kind switch
            {
                TableOperationKind.Insert => HttpMethod.Post,
                TableOperationKind.Update => HttpMethod.Put,
                _ => HttpMethod.Delete
            }, TableUri(tableName, kind == TableOperationKind.Insert ? null : itemId));
            if (kind != TableOperationKind.Delete)
            {
                request.Content = new StringContent(item.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }

            var version = item.Value<string>("version");
            if (kind != TableOperationKind.Insert && !string.IsNullOrEmpty(version))
            {
                request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + version + "\""));
            }

            RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.ItemWillBePushed, TableName = tableName, ItemId = itemId });
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var raw = response.Content == null ? null : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var result = ParseItem(raw);
            RaiseProgress(new SynchronizationEventArgs { EventType = SynchronizationEventType.ItemWasPushed, TableName = tableName, ItemId = itemId, IsSuccessful = response.IsSuccessStatusCode });
            if (response.IsSuccessStatusCode)
            {
                await OfflineTable<JObject>.RemoveOperationAsync(OfflineStore, operation.Value<string>("id")).ConfigureAwait(false);
                if (kind != TableOperationKind.Delete && result != null)
                {
                    await OfflineStore.UpsertAsync(tableName, new[] { result }, true, cancellationToken).ConfigureAwait(false);
                }

                return null;
            }

            var error = new TableOperationError(this, operation.Value<string>("id"), kind, tableName, item, response.StatusCode, raw, result);
            await OfflineStore.UpsertAsync(AbstractOfflineStore.ErrorsTable, new[]
            {
                new JObject
                {
                    { "id", operation.Value<string>("id") }, { "httpStatus", (int)response.StatusCode }, { "operationVersion", operation.Value<long?>("version") ?? 1 },
                    { "operationKind", (int)kind }, { "tableName", tableName }, { "tableKind", 0 }, { "item", item.ToString(Formatting.None) }, { "rawResult", raw }
                }
            }, true, cancellationToken).ConfigureAwait(false);
            return error;
        }

        private static JObject ParseItem(JToken token)
        {
            var text = token?.Type == JTokenType.String ? token.Value<string>() : token?.Type == JTokenType.Object ? token.ToString() : null;
            return ParseItem(text);
        }

        private static JObject ParseItem(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{')
            {
                return null;
            }

            try
            {
                return JObject.Parse(text);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _http?.Dispose();
            _http = null;
        }
    }
}

namespace Microsoft.Datasync.Client.Offline
{
    public enum PushStatus
    {
        Complete,
        CancelledByNetworkError,
        CancelledByToken,
        CancelledByOfflineStoreError,
        CancelledByAuthenticationError,
        InternalError,
    }

    public class PushOptions
    {
        public int ParallelOperations { get; set; } = 1;
    }

    public class PullOptions
    {
        /// <summary>
        /// Names the incremental pull; its delta token is kept in __config under "dt.{table}.{QueryId}".
        /// </summary>
        public string QueryId { get; set; }

        /// <summary>
        /// How many items are stored between writes of the delta token.
        /// </summary>
        public int WriteDeltaTokenInterval { get; set; } = 1;
    }

    public class PushResult
    {
        public PushResult(PushStatus status, IReadOnlyCollection<TableOperationError> errors)
        {
            Status = status;
            Errors = errors;
        }

        public PushStatus Status { get; }

        public IReadOnlyCollection<TableOperationError> Errors { get; }
    }

    public class PushFailedException : Exception
    {
        public PushFailedException(PushResult pushResult, Exception innerException = null)
            : base($"Push failed: {pushResult.Status}, {pushResult.Errors?.Count ?? 0} error(s)", innerException)
        {
            PushResult = pushResult;
        }

        public PushResult PushResult { get; }
    }

    /// <summary>
    /// A pushed operation that the service refused. Its resolution methods change the queued operation
    /// and the local item.
    /// </summary>
    public class TableOperationError
    {
        private readonly DatasyncClient _client;

        internal TableOperationError(DatasyncClient client, string id, TableOperationKind kind, string tableName, JObject item, HttpStatusCode? status, string rawResult, JObject result)
        {
            _client = client;
            Id = id;
            OperationKind = kind;
            TableName = tableName;
            Item = item;
            Status = status;
            RawResult = rawResult;
            Result = result;
        }

        internal string Id { get; }

        public TableOperationKind OperationKind { get; }

        public string TableName { get; }

        public JObject Item { get; }

        public HttpStatusCode? Status { get; }

        public string RawResult { get; }

        public JObject Result { get; }

        public bool Handled { get; set; }

        /// <summary>
        /// Drops the operation and takes <paramref name="item"/> (the service's copy) as the local item.
        /// </summary>
        public async Task CancelAndUpdateItemAsync(JObject item, CancellationToken cancellationToken = default)
        {
            await OfflineTable<JObject>.RemoveOperationAsync(_client.OfflineStore, Id).ConfigureAwait(false);
            if (item != null)
            {
                await _client.OfflineStore.UpsertAsync(TableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
            }

            Handled = true;
        }

        /// <summary>
        /// Drops the operation and the local item.
        /// </summary>
        public async Task CancelAndDiscardItemAsync(CancellationToken cancellationToken = default)
        {
            await OfflineTable<JObject>.RemoveOperationAsync(_client.OfflineStore, Id).ConfigureAwait(false);
            var id = Item?.Value<string>("id");
            if (id != null)
            {
                await _client.OfflineStore.DeleteAsync(TableName, new[] { id }, cancellationToken).ConfigureAwait(false);
            }

            Handled = true;
        }

        /// <summary>
        /// Keeps the operation, to be pushed again with <paramref name="item"/> as the local item.
        /// </summary>
        public async Task UpdateOperationAsync(JObject item, CancellationToken cancellationToken = default)
        {
            if (OperationKind != TableOperationKind.Delete)
            {
                await _client.OfflineStore.UpsertAsync(TableName, new[] { item }, true, cancellationToken).ConfigureAwait(false);
            }

            await _client.OfflineStore.ExecuteQueryAsync(AbstractOfflineStore.OperationsTable,
                $"UPDATE [{AbstractOfflineStore.OperationsTable}] SET [state] = @state, [item] = @item WHERE [id] = @id",
                new Dictionary<string, object>
                {
                    { "@state", (int)TableOperationState.Pending },
                    { "@item", OperationKind == TableOperationKind.Delete ? item?.ToString(Formatting.None) : null },
                    { "@id", Id }
                }, cancellationToken).ConfigureAwait(false);
            Handled = true;
        }

        public override string ToString() => $"{OperationKind} {TableName} {Item?.Value<string>("id")}: {Status}";
    }
}

namespace Microsoft.Datasync.Client.Offline
{
    /// <summary>
    /// An error of the offline store; the SQLite error is the inner exception.
    /// </summary>
    public class OfflineStoreException : Exception
    {
        public OfflineStoreException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace Microsoft.Datasync.Client
{
    /// <summary>
    /// The service refused a request; <see cref="Response"/> is its answer.
    /// </summary>
    public class DatasyncInvalidOperationException : InvalidOperationException
    {
        public DatasyncInvalidOperationException(string message, HttpResponseMessage response) : base(message)
        {
            Response = response;
        }

        public HttpResponseMessage Response { get; }
    }
}
