using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Galsanex.Storage.Template;
using Newtonsoft.Json;

namespace Galsanex.Backend.Contracts
{
    /// <summary>
    /// The clients of the project service that get their own authorizing handler.
    /// </summary>
    public enum AuthClient
    {
        DataSyncClient = 0,
        RestApi = 1,
        BlobStorage = 2,
    }

    /// <summary>
    /// Supplies the licensed access token that requests to the project service carry.
    /// </summary>
    public interface IGalsanexAuthorizationTokenProvider
    {
        Task<string> GetLicensedToken();
    }

    /// <summary>
    /// Adds the project's access token and id to each request sent to the project service, after
    /// letting <see cref="PreviewRemoteSyncRequest"/> handlers see it.
    /// </summary>
    public class ProjectAuthorizationDelegatingHandler : DelegatingHandler
    {
        public const string ProjectIdHeader = "X-Project-Id";

        public ProjectAuthorizationDelegatingHandler(string projectId, IGalsanexAuthorizationTokenProvider tokenProvider, HttpMessageHandler innerHandler)
        {
            ProjectId = projectId;
            TokenProvider = tokenProvider;
            if (innerHandler != null)
            {
                InnerHandler = innerHandler;
            }
        }

        public string ProjectId { get; }

        public IGalsanexAuthorizationTokenProvider TokenProvider { get; }

        public bool IsDisposed { get; private set; }

        public event EventHandler<PreviewHttpRequestEventArgs> PreviewRemoteSyncRequest;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = await TokenProvider.GetLicensedToken().ConfigureAwait(false);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Remove(ProjectIdHeader);
            request.Headers.Add(ProjectIdHeader, ProjectId);
            PreviewRemoteSyncRequest?.Invoke(this, new PreviewHttpRequestEventArgs(request));
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            IsDisposed = true;
            base.Dispose(disposing);
        }
    }
}

namespace Galsanex.Storage.CloudSync
{
    /// <summary>
    /// A table and the time up to which it was pulled.
    /// </summary>
    public record PendingTableInformation(string TableName, DateTimeOffset LastSynchronized);

    /// <summary>
    /// Asks the project service how many items are waiting to be pulled.
    /// </summary>
    internal sealed class PendingPullTrackingService : IDisposable
    {
        private readonly HttpClient _client;
        private readonly IDebugLogger _logger;

        public PendingPullTrackingService(Uri serviceUri, HttpMessageHandler authorizationHandler, IDebugLogger logger)
        {
            ServiceUri = serviceUri;
            AuthorizationHandler = authorizationHandler;
            _logger = logger;
            if (authorizationHandler is DelegatingHandler { InnerHandler: null } delegating)
            {
                delegating.InnerHandler = new HttpClientHandler();
            }

            _client = new HttpClient(authorizationHandler ?? new HttpClientHandler(), false) { BaseAddress = serviceUri };
        }

        public Uri ServiceUri { get; }

        public HttpMessageHandler AuthorizationHandler { get; }

        /// <summary>
        /// The number of items changed on the service after the given times, over all the tables.
        /// </summary>
        public async Task<long> GetPendingPull(IEnumerable<PendingTableInformation> tables, CancellationToken cancellationToken = default)
        {
            var body = JsonConvert.SerializeObject(tables);
            using var response = await _client.PostAsync("api/sync/pending", new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warn($"Pending pull request failed: {response.StatusCode}");
                return 0;
            }

            return long.TryParse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), out var count) ? count : 0;
        }

        public void Dispose() => _client.Dispose();
    }
}

namespace Galsanex.Storage.Exceptions
{
    /// <summary>
    /// A storage operation failed.
    /// </summary>
    public class StorageException : Exception
    {
        public StorageException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An item could not be pushed after being requeued the allowed number of times.
    /// </summary>
    public class FailedToPushItemException : StorageException
    {
        public FailedToPushItemException(Galsanex.Storage.IGalsanexData item, string message) : base(message)
        {
            Item = item;
        }

        public Galsanex.Storage.IGalsanexData Item { get; }
    }
}
