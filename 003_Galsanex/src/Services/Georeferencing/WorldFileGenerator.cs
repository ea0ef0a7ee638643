using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using DorneBex.DataSync.Georeferencing;

namespace Galsanex.Services.Georeferencing;

/// <summary>
/// Writes the world file and the projection file (.prj, WGS84) beside an image, so that map
/// renderers place it.
/// </summary>
public static class WorldFileGenerator
{
    /// <summary>
    /// WGS84 geographic coordinates, the system the writers' transforms are in.
    /// </summary>
    public const string Wgs84Wkt =
        "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

    /// <summary>
    /// The transform must be pixel-centred: A and D give the centre of the top-left pixel.
    /// Returns the paths of the world file and of the projection file.
    /// </summary>
    public static async Task<(string WorldFile, string PrjFile)> GenerateGeoreferencingFilesAsync(string imagePath, AffineTransformParameters pixelCenteredTransform)
    {
        string worldFilePath = Path.ChangeExtension(imagePath, GetWorldFileExtension(imagePath));
        string prjFilePath = Path.ChangeExtension(imagePath, ".prj");

        // World file line order: X pixel size, Y rotation, X rotation, Y pixel size, X and Y of the
        // top-left pixel centre.
        string[] lines =
        [
            Format(pixelCenteredTransform.B),
            Format(pixelCenteredTransform.E),
            Format(pixelCenteredTransform.C),
            Format(pixelCenteredTransform.F),
            Format(pixelCenteredTransform.A),
            Format(pixelCenteredTransform.D),
        ];
        await File.WriteAllLinesAsync(worldFilePath, lines).ConfigureAwait(false);
        await File.WriteAllTextAsync(prjFilePath, Wgs84Wkt).ConfigureAwait(false);
        return (worldFilePath, prjFilePath);
    }

    /// <summary>
    /// ".tif" gives ".tfw", ".png" ".pgw", ".jpeg" ".jgw": first and last letter of the image
    /// extension followed by "w".
    /// </summary>
    public static string GetWorldFileExtension(string imagePath)
    {
        string extension = Path.GetExtension(imagePath).TrimStart('.').ToLowerInvariant();
        if (extension.Length < 2)
            return ".wld";
        return "." + extension[0] + extension[^1] + "w";
    }

    private static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
