using System.Collections.Generic;
using System.Threading.Tasks;
using Galsanex.Abstractions;
using Galsanex.Auth;
using Galsanex.Storage;
using Galsanex.Subscription;
using Mvvm.Core.Notification;

namespace Galsanex.Services;

/// <summary>
/// The cloud side of projects: listing, creating, editing and deleting them, their members, the
/// attachment migration state and cascading template deletes.
/// </summary>
public interface ICloudProjectManager
{
    Task<IReadOnlyList<CloudStorageInfo>> GetProjects();

    /// <summary>
    /// The cloud project with this id, or null when the cloud has none.
    /// </summary>
    Task<CloudProjectInfo?> GetProject(string projectId);

    Task CreateProject(CreateProjectRequest request);

    Task EditProjectDetails(EditProjectRequest request);

    Task DeleteProject(string projectId);

    Task ChangeProjectSubscription(string projectId, string subscriptionId);

    /// <param name="role">"Admin" or "Editor"</param>
    Task AddUserToProject(string projectId, string email, string role);

    Task EditUserRole(EditProjectUserRoleRequest request);

    Task RevokeUserFromProject(string projectId, string userId);

    Task<bool> CheckIfUserHasACloudAccount(string email);

    /// <summary>
    /// The attachment migration of the project, or null when none was started.
    /// </summary>
    Task<AttachmentMigrationEntity?> CheckMigrationStatus(string projectId);

    /// <summary>
    /// Counts what deleting the master template item would remove in the consumer projects.
    /// </summary>
    Task<TemplateDeleteImpact> PreviewTemplateItemDelete(TemplateDeleteRequest request);

    /// <summary>
    /// Deletes the master template item and what depends on it in every consumer project.
    /// </summary>
    Task CascadeDeleteTemplateItem(TemplateDeleteRequest request);
}

/// <summary>
/// Moves, renames and deletes the virtual folders of cloud projects.
/// </summary>
public interface ICloudProjectFolderManager
{
    Task UpdateFolder(string oldPath, string newPath, IReadOnlyList<string> projectIds, bool isRename);

    Task DeleteFolder(string folderPath, IReadOnlyList<string> projectIds);
}

public enum AttachmentMigrationStatus
{
    NotStarted,
    InProgress,
    Completed,
    Failed
}

/// <summary>
/// Progress of moving a project's attachments; the counts are null until the total is known.
/// </summary>
public record AttachmentMigrationEntity(string ProjectId, AttachmentMigrationStatus Status, int? TotalAttachments = null, int? CopiedAttachments = null);

/// <summary>
/// The master template item (record type or trait) to delete from a project.
/// </summary>
public record TemplateDeleteRequest(string ProjectId, TemplateItemType ItemType, string ItemId);

/// <summary>
/// What a cascading template delete would remove across the consumer projects.
/// </summary>
public record TemplateDeleteImpact(int AffectedRecordCount, int AffectedLinkCount, int AffectedTraitDataCount, int AffectedConsumerProjectCount);
