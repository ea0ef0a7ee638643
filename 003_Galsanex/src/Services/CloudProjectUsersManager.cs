/*
 * Fetches the members of a licensing subscription from the licensing web API for the signed-in
 * account. GetSubscriptionUsers refreshes the active account, gets a silent token for it, sends an
 * authenticated GET, parses the JSON list of users and drops the caller's own entry. One
 * HttpClient is created in the constructor and reused for every call.
 */
using DorneBex.Licensing;
using DorneBex.Licensing.Exceptions; using Galsanex.Exceptions;
using DorneBex.Licensing.Model;
using DorneBex.Licensing.Services;
using DorneBex.Licensing.Services.Interfaces;
using Galsanex.Subscription;
using DorneBex.WebApi.Shared.Models.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.Services;

public class CloudProjectUsersManager : ICloudProjectUsersManager
{
    private readonly IAccountManager _accountManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly IAppSettings _settings;
    private readonly ILogger _logger;
    private readonly HttpClient _httpClient;

    public CloudProjectUsersManager(
        IAccountManager accountManager,
        IAuthenticationService authenticationService,
        IAppSettings settings,
        ILogger logger)
    {
        _accountManager = accountManager;
        _authenticationService = authenticationService;
        _settings = settings;
        _logger = logger;
        _httpClient = new HttpClient();
    }

    public async Task<List<CloudUser>> GetSubscriptionUsers(string subscriptionId)
    {
        _logger.LogDebug("Requesting subscription users");

        var currentUser = await _accountManager.RefreshActiveUserAccount();
        // A missing active account stops the call here, before any token lookup or network
        // request.
        if (currentUser == null)
        {
            throw new NoActiveUserException("Failed to get current user when getting subscription users");
        }

        // A failed token lookup throws instead of sending an unauthenticated request.
        var idToken = await _authenticationService.GetTokenSilentAsync(
            currentUser.UserAccountId) ?? throw new InvalidOperationException("Failed to get a token for the subscription users request");

        var baseUrl = _settings.LicensingApiUrl;

        // The base URL and the endpoint path are joined as plain strings, so one of them must
        // supply the separator.
        var url = $"{baseUrl}{LicensingAPIEndpoints.GetSubscriptionUsers(subscriptionId)}";

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", idToken.AccessToken);

        using var response = await _httpClient.SendAsync(request);
        // A non-success status throws HttpRequestException, so an error body is never parsed as a
        // user list.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync();
        var raw = JsonConvert.DeserializeObject<List<CloudUser>>(json);

        return raw!
            .Where(x => x.Email != currentUser.Email)
            .ToList();
    }
}
