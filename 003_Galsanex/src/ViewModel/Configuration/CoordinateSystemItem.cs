namespace Galsanex.ViewModel.Configuration;

public class CoordinateSystemItem : MenuItem
{
    /// <summary>
    /// A menu entry showing the system's name; what choosing it does is left to the list that
    /// holds it.
    /// </summary>
    public CoordinateSystemItem(long srid, string name, Galsanex.Model.AppIcon icon = Galsanex.Model.AppIcon.None)
        : base(null, name, icon)
    {
        Srid = srid;
        Name = name;
    }

    /// <summary>
    /// Spatial reference id of the coordinate system this menu entry selects.
    /// </summary>
    public long Srid { get; }
    public string Name { get; }
}
