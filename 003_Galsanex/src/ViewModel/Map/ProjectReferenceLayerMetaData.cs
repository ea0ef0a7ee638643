using Galsanex.Storage;
using Mvvm.Core.Notification;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// The project's setting for one reference layer file, stored under "reference-layers" by file
/// name: where the uploaded copy lives (BlobKey, ContainerName), who uploaded it and when, the hash
/// to compare local copies with, and the display choices (opacity, z-index, styles, image offsets).
/// A layer that was never uploaded has no BlobKey.
/// </summary>
public record ProjectReferenceLayerMetaData(
    string Name,
    string FileName,
    string? Hash,
    string? Drive,
    DateTimeOffset? UploadedAt,
    string? ContainerName,
    string? UploadFilePath,
    Version? UtaVersion,
    string? UploadedBy,
    ImageLayerMetaData? ImageMetaData = null,
    LayerType? LayerType = null)
{
    /// <summary>
    /// A setting for a local file that has not been uploaded: the name stands for the file name
    /// too, and the file goes in the root drive. Not public, so the stored setting reads back
    /// through the record's own (only public) constructor.
    /// </summary>
    internal ProjectReferenceLayerMetaData(string? blobKey, string name, long fileSize, string fileHash, bool required = false)
        : this(name, name, fileHash, "/", null, null, null, null, null)
    {
        BlobKey = blobKey;
        FileSizeInBytes = fileSize;
        Required = required;
    }

    public string? BlobKey { get; init; }

    public long FileSizeInBytes { get; init; }

    /// <summary>
    /// The project requires every device to keep this layer.
    /// </summary>
    public bool Required { get; init; }

    public string? SHA256 { get; init; }

    public string? SyncStateFileUrl { get; init; }

    public Uri? TileServerUrl { get; init; }

    /// <summary>
    /// The area an image layer covers; null until it has been read from the image.
    /// </summary>
    public GeographicExtent? Extent { get; init; }

    /// <summary>
    /// Null until the tiles have been looked at.
    /// </summary>
    public bool? IsVectorTile { get; set; }

    public ReferenceLayerFeatureStyle[]? StyleMetaData { get; init; }

    /// <summary>
    /// From 0 to 1.
    /// </summary>
    public double? Opacity { get; init; }

    public int? ZIndex { get; init; }

    /// <summary>
    /// Id of an unfinished upload of the file; cleared when a new upload starts.
    /// </summary>
    public string? TransferId { get; init; }
}
