namespace Galsanex.Abstractions;

/// <summary>
/// A new cloud project; OldTenantId is set when a project moves over from another tenant.
/// </summary>
public record CreateProjectRequest(string ProjectId, string Name, string Color, int? Icon, string FolderPath, string SubscriptionId)
{
    public string? OldTenantId { get; init; }

    public bool IsMasterTemplate { get; init; }

    public string? MasterTemplateProjectId { get; init; }
}
