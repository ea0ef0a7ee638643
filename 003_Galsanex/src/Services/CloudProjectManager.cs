/*
 * Sends calls to the cloud project service over HTTP to list, read, create, edit and delete
 * projects, change their subscription and members, check attachment migration, preview and run
 * template-item deletes, and update project folders. CloudProjectManager and
 * CloudProjectFolderManager each build their own CloudProjectServiceClient and route every call
 * through its Send. Send refreshes the active account, gets a token silently, adds it as a bearer
 * header and sends any body as JSON to a path under the backend URL from settings. Callers either
 * check the status themselves, turning 404 into null where a missing item is expected, or use
 * SendAndEnsureSuccess. Response bodies are parsed as JSON by Read.
 */
using DorneBex.Licensing.Services.Interfaces;
using Galsanex.Abstractions;
using Galsanex.Auth;
using Galsanex.Exceptions;
using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.Subscription;
using Microsoft.Extensions.Logging;
using Mvvm.Core.Notification;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Galsanex.Services;

public class CloudProjectManager : ICloudProjectManager
{
    /// <summary>
    /// Each manager instance builds its own client, and with it its own HttpClient.
    /// </summary>
    private readonly CloudProjectServiceClient _client;
    private readonly ILogger _logger;

    public CloudProjectManager(
        IAccountManager accountManager,
        IAuthenticationService authenticationService,
        IAppSettings settings,
        ILogger logger)
    {
        _client = new CloudProjectServiceClient(accountManager, authenticationService, settings);
        _logger = logger;
    }

    public async Task<IReadOnlyList<CloudStorageInfo>> GetProjects()
    {
        _logger.LogDebug("Requesting cloud projects");
        try
        {
            // Only HttpRequestException, which EnsureSuccessStatusCode throws on a non-success
            // status, is wrapped in GetProjectsException; NoActiveUserException and the
            // token-lookup InvalidOperationException from Send reach the caller unchanged.
            using var response = await _client.Send(HttpMethod.Get, ProjectAPIEndpoints.Projects);
            response.EnsureSuccessStatusCode();
            return await CloudProjectServiceClient.Read<List<CloudStorageInfo>>(response);
        }
        catch (HttpRequestException ex)
        {
            throw new GetProjectsException("Failed to get the cloud projects", ex);
        }
    }

    public async Task<CloudProjectInfo?> GetProject(string projectId)
    {
        using var response = await _client.Send(HttpMethod.Get, ProjectAPIEndpoints.Project(projectId));
        // A 404 means the project does not exist and is returned as null; any other failure status
        // throws from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await CloudProjectServiceClient.Read<CloudProjectInfo>(response);
    }

    public Task CreateProject(CreateProjectRequest request) =>
        _client.SendAndEnsureSuccess(HttpMethod.Post, ProjectAPIEndpoints.Projects, request);

    public Task EditProjectDetails(EditProjectRequest request) =>
        _client.SendAndEnsureSuccess(HttpMethod.Put, ProjectAPIEndpoints.Project(request.ProjectId), request);

    public Task DeleteProject(string projectId) =>
        _client.SendAndEnsureSuccess(HttpMethod.Delete, ProjectAPIEndpoints.Project(projectId));

    /// <summary>
    /// The anonymous object becomes the JSON body and holds only the subscription id.
    /// </summary>
    public Task ChangeProjectSubscription(string projectId, string subscriptionId) =>
        _client.SendAndEnsureSuccess(HttpMethod.Put, ProjectAPIEndpoints.ProjectSubscription(projectId), new { SubscriptionId = subscriptionId });

    public Task AddUserToProject(string projectId, string email, string role) =>
        _client.SendAndEnsureSuccess(HttpMethod.Post, ProjectAPIEndpoints.ProjectUsers(projectId), new { Email = email, Role = role });

    /// <summary>
    /// The role is sent as its ToString text, so an enum value goes out as its name rather than its
    /// number.
    /// </summary>
    public Task EditUserRole(EditProjectUserRoleRequest request) =>
        _client.SendAndEnsureSuccess(HttpMethod.Put, ProjectAPIEndpoints.ProjectUser(request.ProjectId, request.UserId), new { Role = request.Role.ToString() });

    public Task RevokeUserFromProject(string projectId, string userId) =>
        _client.SendAndEnsureSuccess(HttpMethod.Delete, ProjectAPIEndpoints.ProjectUser(projectId, userId));

    public async Task<bool> CheckIfUserHasACloudAccount(string email)
    {
        using var response = await _client.Send(HttpMethod.Get, ProjectAPIEndpoints.UserExists(email));
        response.EnsureSuccessStatusCode();
        // The whole body is parsed as a single JSON boolean.
        return await CloudProjectServiceClient.Read<bool>(response);
    }

    public async Task<AttachmentMigrationEntity?> CheckMigrationStatus(string projectId)
    {
        using var response = await _client.Send(HttpMethod.Get, ProjectAPIEndpoints.AttachmentMigration(projectId));
        // A 404 means the project has no migration record, returned as null.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await CloudProjectServiceClient.Read<AttachmentMigrationEntity>(response);
    }

    public async Task<TemplateDeleteImpact> PreviewTemplateItemDelete(TemplateDeleteRequest request)
    {
        // Posts the same request that CascadeDeleteTemplateItem sends, but to the preview
        // endpoint, so the impact can be read before the delete is run.
        using var response = await _client.Send(HttpMethod.Post, ProjectAPIEndpoints.TemplateItemDeletePreview(request.ProjectId), request);
        response.EnsureSuccessStatusCode();
        return await CloudProjectServiceClient.Read<TemplateDeleteImpact>(response);
    }

    public Task CascadeDeleteTemplateItem(TemplateDeleteRequest request) =>
        _client.SendAndEnsureSuccess(HttpMethod.Post, ProjectAPIEndpoints.TemplateItemCascadeDelete(request.ProjectId), request);
}

public class CloudProjectFolderManager : ICloudProjectFolderManager
{
    private readonly CloudProjectServiceClient _client;

    public CloudProjectFolderManager(
        IAccountManager accountManager,
        IAuthenticationService authenticationService,
        IAppSettings settings)
    {
        _client = new CloudProjectServiceClient(accountManager, authenticationService, settings);
    }

    /// <summary>
    /// A single PUT carries both paths and every affected project id; isRename is passed to the
    /// service unchanged.
    /// </summary>
    public Task UpdateFolder(string oldPath, string newPath, IReadOnlyList<string> projectIds, bool isRename) =>
        _client.SendAndEnsureSuccess(HttpMethod.Put, ProjectAPIEndpoints.ProjectFolders,
            new { OldPath = oldPath, NewPath = newPath, ProjectIds = projectIds, IsRename = isRename });

    /// <summary>
    /// This DELETE carries a JSON body, because Send attaches content whenever body is non-null,
    /// whatever the method.
    /// </summary>
    public Task DeleteFolder(string folderPath, IReadOnlyList<string> projectIds) =>
        _client.SendAndEnsureSuccess(HttpMethod.Delete, ProjectAPIEndpoints.ProjectFolders,
            new { FolderPath = folderPath, ProjectIds = projectIds });
}

/// <summary>
/// Sends signed-in requests to the project service at <see cref="IAppSettings.GalsanexBackendUrl"/>.
/// </summary>
internal sealed class CloudProjectServiceClient
{
    private readonly IAccountManager _accountManager;
    private readonly IAuthenticationService _authenticationService;
    private readonly IAppSettings _settings;
    /// <summary>
    /// One HttpClient for the lifetime of this client, reused for every request; no base address is
    /// set because Send builds the full URL.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public CloudProjectServiceClient(IAccountManager accountManager, IAuthenticationService authenticationService, IAppSettings settings)
    {
        _accountManager = accountManager;
        _authenticationService = authenticationService;
        _settings = settings;
    }

    /// <summary>
    /// The response is disposed right after the status check, so use this only when the body isn't
    /// needed.
    /// </summary>
    public async Task SendAndEnsureSuccess(HttpMethod method, string path, object? body = null)
    {
        using var response = await Send(method, path, body);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Without an active user, no request is sent and NoActiveUserException is thrown; a failed
    /// token lookup throws instead of sending an unauthenticated request.
    /// </summary>
    public async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null)
    {
        // The account is refreshed on every request, before the token lookup that needs its
        // UserAccountId.
        var currentUser = await _accountManager.RefreshActiveUserAccount();
        if (currentUser == null)
        {
            throw new NoActiveUserException($"Failed to get current user for the project service request {path}");
        }

        var idToken = await _authenticationService.GetTokenSilentAsync(
            currentUser.UserAccountId) ?? throw new InvalidOperationException($"Failed to get a token for the project service request {path}");

        // The URL is a plain concatenation of the setting and the path, with no slash added
        // between them.
        var request = new HttpRequestMessage(method, $"{_settings.GalsanexBackendUrl}{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken.AccessToken);
        if (body != null)
        {
            // The body is serialised with Json.NET and sent as UTF-8 application/json; a null body
            // leaves the request without content.
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        // The caller owns the returned response and must dispose it; every caller here does so
        // with using.
        return await _httpClient.SendAsync(request);
    }

    public static async Task<T> Read<T>(HttpResponseMessage response)
    {
        var json = await response.Content.ReadAsStringAsync();
        return JsonConvert.DeserializeObject<T>(json)!;
    }
}
