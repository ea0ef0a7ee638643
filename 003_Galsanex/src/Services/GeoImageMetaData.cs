/*
 * Immutable record describing a geo image's type, extent, metadata source and pixel size, with
 * EPSG code, bits per sample and sidecar files defaulting to 4326, 8 and an empty array.
 */
using System.Drawing;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Services.GeoTiff;

namespace Galsanex.Services;

/// <summary>
/// GeoImage metadata
/// </summary>
public record GeoImageMetaData(GeoImageMetaDataReader.ImageType ImageType
                             , GeographicExtent BoundingBox
                             , GeoImageMetaDataReader.MetaDataSource MetaDataSource
                             , System.Drawing.Size ImageSize
                             , int SourceEpsgCode = 4326
                             , int BitsPerSample = 8
                             , params string[] SidecarFiles)
{
    /// <summary>
    /// Init-only and nullable, so it stays null unless set in an object initializer.
    /// </summary>
    public SourceCrsBounds? SourceBounds { get; init; }

    /// <summary>
    /// Has no default and is not a constructor parameter, so it is null unless an initializer sets
    /// it.
    /// </summary>
    public string SourceWkt { get; init; }
}
