/*
 * A pick-list entry for a coordinate system whose type is worked out from its SRID, with factory
 * properties for the standard choices. Equality and hashing use only the SRID, so fresh instances
 * from the factories match existing entries with the same SRID.
 */
using Galsanex.ViewModel;
using GARRINIX.Devices.Configurations;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Configuration;

public class CoordinateSystemPickListItem : PickListItem<CoordinateSystemItem>
{
    public const int Wgs84UtmSrid = -99;

    public CoordinateSystemPickListItem(CoordinateSystemItem item, CoordinateSystemType type)
        : base(item, item.Text)
    {
        // The SRID overrides the given type for the two reserved values. For example, an item with
        // SRID 0 becomes Auto even if passed as Other, while 4326 keeps whatever type is passed.
        Type = item.Srid switch
        {
            Wgs84UtmSrid => CoordinateSystemType.Wgs84Utm,
            0 => CoordinateSystemType.Auto,
            _ => type
        };

        Description = item.Description;
    }

    /// <summary>
    /// Each of these properties builds a new instance on every access. Comparisons still succeed
    /// because Equals matches on SRID.
    /// </summary>
    public static CoordinateSystemPickListItem Auto => new(new CoordinateSystemItem(0, StringResources.CoordSystem_Auto), CoordinateSystemType.Auto);

    public static CoordinateSystemPickListItem Wgs84Utm => new(new CoordinateSystemItem(Wgs84UtmSrid, StringResources.CoordSystem_Wgs84Utm), CoordinateSystemType.Wgs84Utm);

    public static CoordinateSystemPickListItem Wgs84Geographic => new(new CoordinateSystemItem(4326, StringResources.SpatialRef_GlobalWgs84), CoordinateSystemType.LatitudeLongitude);

    public static CoordinateSystemPickListItem WebMercator => new(new CoordinateSystemItem(3857, "WGS 84 / Pseudo-Mercator"), CoordinateSystemType.Mercator);

    public static CoordinateSystemPickListItem Other => new(new SearchCoordinateSystemsItem(), CoordinateSystemType.Other);

    public CoordinateSystemType Type { get; }

    public bool? IsGeographic { get; set; }

    public int Srid => (int)Item.Srid;

    public string Name => Item.Name;

    /// <summary>
    /// Auto (0) and the reserved negative WGS 84 UTM value both count as having no SRID.
    /// </summary>
    public bool HasSrid => Srid > 0;

    public bool HasSridOrDescription => HasSrid || Item.HasDescription || !string.IsNullOrWhiteSpace(Description);

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    protected bool Equals(CoordinateSystemPickListItem other)
    {
        return Srid == other.Srid;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The runtime type must match exactly, so a derived pick-list item with the same SRID is
        // not equal.
        return obj.GetType() == GetType() && Equals((CoordinateSystemPickListItem)obj);
    }

    public override int GetHashCode()
    {
        return Srid.GetHashCode();
    }
}
