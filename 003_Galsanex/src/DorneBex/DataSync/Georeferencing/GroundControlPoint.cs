namespace DorneBex.DataSync.Georeferencing
{
    /// <summary>
    /// A point picked on an image (pixel column and row) and the map position it stands for
    /// (longitude and latitude, or X and Y of the map projection).
    /// </summary>
    public record GroundControlPoint(double PixelX, double PixelY, double Longitude, double Latitude);
}
