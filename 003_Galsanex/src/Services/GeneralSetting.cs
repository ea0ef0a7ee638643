namespace Galsanex.Services;

/// <summary>
/// The project's "general" setting (primary and secondary key "general"), set for the whole project.
/// </summary>
/// <param name="BlobStorageLimit">Upload limit of the project's blob storage in megabytes; null when none is set.</param>
public record GeneralSetting(long? BlobStorageLimit)
{
    public static long? UploadLimitInBytes(long? blobStorageLimit) => blobStorageLimit * 1024 * 1024;
}
