namespace Galsanex.ViewModel.Configuration;

public class CoordinateSystemItem : MenuItem
{
    /// <summary>
    /// Spatial reference id of the coordinate system this menu entry selects.
    /// </summary>
    public long Srid { get; }
    public string Name { get; }
}
