/*
 * Maps one row of gpkg_spatial_ref_sys, the table of spatial reference systems keyed by srs id.
 * The organization code is read as a long, and only the description may be null.
 */
using SQLite;

namespace Galsanex.Data.GeoPackage
{
    [Table("gpkg_spatial_ref_sys")]
    public class GeoPackageSpatialReferenceSystem
    {
        [Column("srs_name"),                NotNull]    public string   Name        { get; set; }
        [Column("srs_id"),                  NotNull]    [PrimaryKey] public int SrsId    { get; set; }
        [Column("organization"),              NotNull]    public string   Organization { get; set; }
        [Column("organization_coordsys_id"),NotNull]    public long     OrganizationId { get; set; }
        [Column("definition"),              NotNull]    public string   Definition  { get; set; }
        [Column("Description")]                         public string?  Description { get; set; }
    }
}
