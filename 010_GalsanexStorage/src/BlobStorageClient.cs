/*
 * Moves attachment and reference-layer blobs between the app and Azure Blob Storage. Each upload
 * or download first asks the service for a read or write token through the shared HttpClient,
 * which carries the supplied authorization handler. The returned blob URI and SAS token are joined
 * into an address that a BlobClient then uses directly. Deletions skip the token step and call the
 * service alone. Attachment downloads race the transfer against a polling timer, so a transfer
 * that outlasts 120 seconds ends in a TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Newtonsoft.Json;

namespace Galsanex.Storage
{
    public class BlobStorageClient : IBlobStorageClient
    {
        private readonly IDebugLogger _logger;
        private readonly HttpClient _httpClient;

        public BlobStorageClient(Uri serviceUri, HttpMessageHandler authorizationHandler, IDebugLogger logger)
        {
            _logger = logger;
            // The request paths below start with "/", so they resolve against the host of
            // serviceUri and replace any path it has.
            _httpClient = new HttpClient(authorizationHandler);
            _httpClient.BaseAddress = serviceUri;
        }

        public async Task DeleteBlob(string id)
        {
            _logger.Info("Deleting blob " + id);
            // A non-success status becomes an IOException that carries only the status code; the
            // response body is not read.
            var result = await _httpClient.DeleteAsync("/attachments?attachmentId=" + id);
            if (!result.IsSuccessStatusCode)
                throw new IOException($"Failed to delete attachment with status code: {result.StatusCode}.");
        }

        public Task<Stream> DownloadBlob(string id) => DownloadBlob(id, CancellationToken.None);

        public async Task<Stream> DownloadBlob(string id, CancellationToken token)
        {
            var timeoutInSeconds = 120;

            var getDownloadStreamTask = GetBlobDownloadStream(id, token);
            // WhenAny finishes with whichever task completes first: the download, or the timer
            // when 120 seconds pass or the token is cancelled.
            var result = await Task.WhenAny(getDownloadStreamTask, CheckForCancellationAndTimeout(token, timeoutInSeconds))
                .ConfigureAwait(false);

            // A finished download returns its stream or rethrows its own exception.
            if (result == getDownloadStreamTask)
                return await getDownloadStreamTask.ConfigureAwait(false);
            
            // A cancelled token is reported as OperationCanceledException; only a real timeout
            // reaches the TimeoutException below.
            token.ThrowIfCancellationRequested();
            _logger.Warn("Failed to download blob with ID " + id);
            throw new TimeoutException("Failed to download blob");
        }

        public async Task<bool> UploadBlob(string attachmentId, string formTraitId, string recordId, Stream stream)
        {
            // Fetched outside the try, so a BlobAccessException from the token request reaches the
            // caller unchanged.
            var connectionString = await GetWriteConnectionString(attachmentId, formTraitId, recordId);
            try
            {
                var client = new BlobClient(new Uri(connectionString));
                var result = await client.UploadAsync(stream);

                // Only a 201 Created response counts as success; any other status returns false.
                return result.GetRawResponse().Status == (int)HttpStatusCode.Created;
            }
            catch (RequestFailedException e) when (e.ErrorCode == "BlobAlreadyExists")
            {
                // A blob that is already present counts as uploaded, so repeating an upload
                // returns true instead of throwing.
                _logger.Warn("Tried uploading an attachment that was already there.");
                return true;
            }
        }

        private async Task<Stream> GetBlobDownloadStream(string id, CancellationToken token)
        {
            // Get our connection string
            var connectionString = await GetReadConnectionString(id);

            // Create our blob client
            var stream = new MemoryStream();
            var client = new BlobClient(new Uri(connectionString));

            await client.DownloadToAsync(stream, token);
            // The download leaves the position at the end, so it is rewound for the caller to read
            // from the start.
            stream.Position = 0;
            return stream;
        }

        private Task<string> GetReadConnectionString(string attachmentId)
        {
            return GetConnectionString(false, new Dictionary<string, string>()
            {
                { "attachmentId", attachmentId }
            });
        }

        private Task<string> GetWriteConnectionString(string attachmentId, string formTraitId, string recordId)
        {
            var parameters = new Dictionary<string, string>
            {
                { "recordTypeTraitId", formTraitId },
                { "recordId", recordId },
                { "attachmentId", attachmentId }
            };
            return GetConnectionString(true, parameters);
        }

        private async Task<string> GetConnectionString(bool needsWriteAccess, Dictionary<string, string> parameters, string resource = "attachments")
        {
            // Values are escaped and a null value becomes empty, but keys are not escaped; for
            // example, attachmentId "a b" becomes "attachmentId=a%20b".
            var queryString = String.Join("&", parameters.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));
            var tokenType = needsWriteAccess ? "write-token" : "read-token";
            // For example, a read for attachment 42 requests
            // "/attachments/read-token?attachmentId=42".
            var uri = "/" + resource + "/" + tokenType + "?" + queryString;
            var response = await _httpClient.GetAsync(uri);

            SasTokenResult? sasTokenInformation = null;
            var readResult = await response.Content.ReadAsStringAsync();
            // Only a 200 response with a non-blank body is parsed; any other status, a blank body,
            // or a JSON null leaves the result null and triggers the exception below.
            if (response.StatusCode == HttpStatusCode.OK && !string.IsNullOrWhiteSpace(readResult))
            {
                sasTokenInformation = JsonConvert.DeserializeObject<SasTokenResult>(readResult);
            }

            if (sasTokenInformation == null)
            {
                throw new BlobAccessException($"Failed to get access to blob {uri} with status code: {response.StatusCode} response:\n{readResult}", response.StatusCode);
            }
            // The SAS token is appended as the query, so blob URI U and token T give "U?T".
            return sasTokenInformation.BlobUri + "?" + sasTokenInformation.SasToken;
        }

        /// <summary>
        /// Reference layers are kept under their blob key; like attachments, they are reached through a
        /// SAS link from the reference-layers token endpoints. An existing blob is overwritten.
        /// </summary>
        public async Task<bool> UploadReferenceLayer(string blobKey, Stream stream, CancellationToken token, IProgress<long> progressHandler = null)
        {
            var connectionString = await GetConnectionString(true, new Dictionary<string, string> { { "blobKey", blobKey } }, "reference-layers");
            var client = new BlobClient(new Uri(connectionString));
            // The progress handler receives the running count of bytes sent, and the token can
            // cancel the upload.
            var result = await client.UploadAsync(stream, new BlobUploadOptions { ProgressHandler = progressHandler }, token);
            return result.GetRawResponse().Status == (int)HttpStatusCode.Created;
        }

        public async Task<Stream> DownloadReferenceLayer(string blobKey, string fileName, CancellationToken token)
        {
            var connectionString = await GetConnectionString(false, new Dictionary<string, string> { { "blobKey", blobKey }, { "fileName", fileName } }, "reference-layers");
            var client = new BlobClient(new Uri(connectionString));
            // Unlike attachment downloads, this does not buffer the blob in memory; the returned
            // stream fetches data from the blob as it is read.
            return await client.OpenReadAsync(cancellationToken: token);
        }

        /// <summary>
        /// True when the service removed the layer's blob.
        /// </summary>
        public async Task<bool> DeleteReferenceLayer(string blobKey, string fileName)
        {
            _logger.Info("Deleting reference layer " + fileName);
            // Both values are escaped, and failure is reported as false rather than thrown as it
            // is in DeleteBlob.
            var result = await _httpClient.DeleteAsync("/reference-layers?blobKey=" + Uri.EscapeDataString(blobKey) + "&fileName=" + Uri.EscapeDataString(fileName));
            return result.IsSuccessStatusCode;
        }

        private async Task CheckForCancellationAndTimeout(CancellationToken token, int timeoutInSeconds)
        {
            // Polls the wall clock once a second; cancellation makes Task.Delay throw, which also
            // ends this task and so ends the race in DownloadBlob.
            var startTime = DateTime.Now;
            while ((DateTime.Now - startTime).TotalSeconds < timeoutInSeconds && !token.IsCancellationRequested)
                await Task.Delay(1000, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Filled from the token endpoint's JSON; the properties hold the two parts joined in
    /// GetConnectionString.
    /// </summary>
    public record SasTokenResult(string BlobUri, string SasToken);
}
