using System;
using Galsanex.Properties;

namespace Galsanex.Services;

/// <summary>
/// Upload limits of reference layer files: images up to 550 MB, other layers up to 2 GB.
/// </summary>
public static class ValidationHelper
{
    public const long MaxImageLayerSizeInBytes = 550L * 1024 * 1024;

    public const long MaxReferenceLayerSizeInBytes = 2048L * 1024 * 1024;

    public static bool ReferenceLayerWithinLimits(long fileSizeInBytes, string fileNameOrExtension, out long maxSizeInBytes)
    {
        maxSizeInBytes = FilePickerFilter.GeoImage.MatchesExtension("layer." + fileNameOrExtension.TrimStart('.').Split('.')[^1])
            ? MaxImageLayerSizeInBytes
            : MaxReferenceLayerSizeInBytes;
        return fileSizeInBytes <= maxSizeInBytes;
    }

    /// <summary>
    /// False with the reason in <paramref name="error"/> when the file is too large to upload.
    /// </summary>
    public static bool ReferenceLayerWithinLimits(long fileSizeInBytes, string fileName, ref string? error)
    {
        if (ReferenceLayerWithinLimits(fileSizeInBytes, fileName, out long maxSizeInBytes))
        {
            return true;
        }

        error = string.Format(StringResources.ReferenceLayer_UploadInvalidFileSize, fileName,
            StorageHelper.GetBytesReadable(fileSizeInBytes), StorageHelper.GetBytesReadable(maxSizeInBytes));
        return false;
    }
}
