using Galsanex.Storage;

namespace Galsanex.Subscription;

/// <summary>
/// Which details of a cloud project an edit changes: all of them, or only the metadata (such as
/// the location).
/// </summary>
public enum CloudProjectDetailsEditType
{
    All,
    Metadata
}

/// <summary>
/// The details of a cloud project as the cloud keeps them.
/// </summary>
public record CloudProjectInfo(string Name, string? Color, int? Icon, string? FolderPath, string? Location, string? MetaData)
{
    public DateTime CreatedAt { get; init; }

    public string? OwnerEmail { get; init; }
}

public record EditProjectRequest(string ProjectId, CloudProjectInfo Details, CloudProjectDetailsEditType EditType = CloudProjectDetailsEditType.All);

public static class CloudProjectInfoExtensions
{
    public static CloudProjectInfo ToCloudProjectInfo(this LocalStorageInfo info) =>
        new(info.Name, info.Color, info.Icon, info.FolderPath, info.Location, info.MetaData);

    /// <summary>
    /// True when the registered project already holds the cloud project's details; otherwise
    /// <paramref name="updated"/> is the registered project with them.
    /// </summary>
    public static bool Matches(this CloudStorageInfo cloud, LocalStorageInfo local, out LocalStorageInfo updated)
    {
        updated = local with
        {
            Name = cloud.Name,
            SubscriptionId = cloud.SubscriptionId,
            Color = cloud.Color,
            Icon = cloud.Icon,
            FolderPath = cloud.FolderPath
        };
        return updated == local;
    }
}
