using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Georeferencing;
using NetTopologySuite.Geometries;

namespace Galsanex.Services.Georeferencing;

/// <summary>
/// Represents the outcome of a successful georeferencing pipeline run.
/// </summary>
/// <param name="OutputImage"> The path to the georeferenced image file. </param>
/// <param name="WorldFile"> The path to the generated world file. </param>
/// <param name="PrjFile"> The path to the generated projection file (.prj). </param>
/// <param name="Extent"> The geographic extent of the georeferenced image. </param>
public record GeoreferencedImageResult(FilePath OutputImage, string WorldFile, string PrjFile, GeographicExtent Extent = null)
{
    #region Properties

    /// <summary>
    /// Gets the path to the georeferenced image file.
    /// </summary>
    public FilePath OutputImage { get; init; } = OutputImage;

    /// <summary>
    /// Gets the path to the generated world file.
    /// </summary>
    public string WorldFile { get; init; } = WorldFile;

    /// <summary>
    /// Gets the path to the generated projection file (.prj).
    /// </summary>
    public string PrjFile { get; init; } = PrjFile;

    /// <summary>
    /// Gets the geographic extent of the georeferenced image.
    /// </summary>
    public GeographicExtent Extent { get; init; } = Extent;

    #endregion

    /// <summary>
    /// Assumes a pixel-centered transform whose A and D give the first pixel center, so the extent
    /// runs from that center across width and height pixels. Example: A=100, B=2, width=50 gives
    /// minX=100 and maxX=200.
    /// </summary>
    public static GeographicExtent CalculateExtent(AffineTransformParameters pixelCenteredTransform, int width, int height)
    {
        // With a north-up image F is negative, so the value named maxY ends up below minY; the
        // constructor arguments below are ordered with that in mind.
        double minX = pixelCenteredTransform.A, minY = pixelCenteredTransform.D, maxX = minX + width * pixelCenteredTransform.B, maxY = minY + height * pixelCenteredTransform.F;
        return new GeographicExtent(maxY, minX, minY, maxX);
    }
}
