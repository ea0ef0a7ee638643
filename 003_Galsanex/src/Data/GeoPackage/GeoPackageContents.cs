/*
 * Maps one row of the GeoPackage gpkg_contents table through SQLite attributes, keyed by table
 * name. The four bounds and the description may be null, while data type and last change are
 * required text.
 */
using SQLite;

namespace Galsanex.Data.GeoPackage
{
    [Table("gpkg_contents")]
    public class GeoPackageContents
    {
        [Column("table_name"),   PrimaryKey, NotNull]    public string   TableName   { get; set; }
        [Column("data_type"),                NotNull]    public string   DataType    { get; set; }
        [Column("description")]                           public string?  Description { get; set; }
        /// <summary>
        /// Unique on identifier, though SQLite still lets several rows hold null here.
        /// </summary>
        [Column("identifier"),   Unique]                  public string?  Identifier  { get; set; }
        [Column("last_change"),              NotNull]     public string   LastChange  { get; set; }
        [Column("max_x")]                                 public double?  MaxX        { get; set; }
        [Column("max_y")]                                 public double?  MaxY        { get; set; }
        [Column("min_x")]                                 public double?  MinX        { get; set; }
        [Column("min_y")]                                 public double?  MinY        { get; set; }
        [Column("srs_id")]                                public int      SrsId       { get; set; }

    }
}
