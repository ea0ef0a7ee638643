using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.Licensing;
using Galsanex.Subscription;
using DorneBex.Mvvm; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Utils;

namespace Galsanex.Services;

/// <summary>
/// Performs a version check against the cloud compatibility API.
/// The response is cached for 30 minutes to avoid unnecessary repeat checks.
/// Can be force-checked by setting the force parameter to true.
/// </summary>
public sealed class CloudVersionCheck : IDisposable, ICloudVersionCheck
{
    private readonly IApplication _app;
    private readonly IAccountManager _accountManager;
    private readonly IAppSettings _settings;
    private readonly ILogger _logger;

    /// <summary>
    /// This caches the last parsed response with its local-time timestamp. A null response is never
    /// served from the cache.
    /// </summary>
    private (VersionCheckResponse? response, DateTime timestamp) _versionInfo;
    
    private readonly HttpClient _client;

    public CloudVersionCheck(
        IApplication app, IAccountManager accountManager, IAppSettings settings, ILogger logger)
    {
        _app = app;
        _accountManager = accountManager;
        _settings = settings;
        _logger = logger;

        _client = new HttpClient();
    }

    /// <inheritdoc />
    public async Task<bool> CheckCloudVersionAsync(bool force = false)
    {
        // Check the cache
        if (_versionInfo.response != null && force == false)
        {
            // The cache is used only when not forced, a response exists and it is under 30 minutes
            // old. No request is made in that case.
            TimeSpan timeSince = DateTime.Now - _versionInfo.timestamp;
            if (timeSince.TotalMinutes < 30) // Only perform the check once every n minutes
            {
                return _versionInfo.response.Compatible;
            }
        }

        // No active user is allowed; the account and subscription ids are then sent as null.
        var currentUser = await _accountManager.RefreshActiveUserAccount();

        var version = _app.Version;
        var platformType = _app.Platform.ToPlatformType();
        var userAccountId = currentUser?.UserAccountId;

        // The subscription comes from the first selected licence assignment, or null if none is
        // selected.
        var subscriptionId = currentUser?.LicenseAssignments?
            .FirstOrDefault(l => l.IsSelected)?
            .SubscriptionId;

        // Get serialized request
        var versionCheckRequest = new VersionCheckRequest(version, platformType, userAccountId, subscriptionId);
        var requestBody = JsonConvert.SerializeObject(versionCheckRequest);
        _logger.LogDebug($"Posting cloud version check request: {requestBody}");

        // Send the request
        HttpResponseMessage httpResponse;
        // HttpRequestException and Java network exceptions pass through unchanged. Any other
        // failure, including a timeout, is wrapped so callers handle one exception type.
        try
        {
            // Plain concatenation means GalsanexBackendUrl must end with a separator, e.g. ".../api/"
            // gives ".../api/Version".
            httpResponse = await _client.PostAsync(
                _settings.GalsanexBackendUrl + "Version",
                new StringContent(requestBody, Encoding.UTF8, "application/json"));
        }
        catch (Exception ex) when (ex is not HttpRequestException && !ex.IsJavaNetworkException())
        {
            // Some connection error - Something has gone wrong with the connection so
            // need to convert to a type recognized by the app.
            _logger.LogWarning(ex, "Failed to post cloud version check");
            throw new HttpRequestException("Failed to post cloud version check", ex);
        }

        // Failures throw before the cache is written, so an expired entry stays expired and the
        // next call retries.
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                $"Cloud communication error [HTTP Code {httpResponse?.StatusCode}]: {httpResponse?.ReasonPhrase}");
            throw new HttpRequestException(StringResources.CloudVersionCheck_FailedMessage);
        }

        // Every successful call, forced or not, replaces the cache and restarts the 30 minutes.
        var body = await httpResponse.Content.ReadAsStringAsync();

        // Extract the compatibility response - should indicate that we can or can not sync data between
        // the cloud and the DAT
        _versionInfo = (JsonConvert.DeserializeObject<VersionCheckResponse>(body), DateTime.Now);

        _logger.LogInformation($"Client cloud compatibility: {body}");

        // A body that parses to null counts as not compatible.
        return _versionInfo.response?.Compatible ?? false;
    }

    public void Dispose()
    {
        _client?.Dispose();
    }
}
