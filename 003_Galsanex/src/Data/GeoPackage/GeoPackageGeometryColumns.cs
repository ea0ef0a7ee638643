/*
 * Maps one row of gpkg_geometry_columns, linking a table's geometry column to its geometry type
 * name, its srs id and its z and m settings, which are stored as ints. All six columns are
 * required, and none is marked as the key.
 */
using SQLite;

namespace Galsanex.Data.GeoPackage
{
    [Table("gpkg_geometry_columns")]
    public class GeoPackageGeometryColumns
    {
        [Column("column_name"),     NotNull]    public string   ColumnName        { get; set; }
        [Column("geometry_type_name"), NotNull] public string   GeometryTypeName  { get; set; }
        [Column("m"),               NotNull]    public int      M                 { get; set; }
        [Column("srs_id"),          NotNull]    public int      SrsId             { get; set; }
        [Column("table_name"),      NotNull]    public string   TableName         { get; set; }
        [Column("z"),               NotNull]    public int      Z                 { get; set; }
    }
}
