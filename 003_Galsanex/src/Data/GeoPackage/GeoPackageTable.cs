using SQLite;

namespace Galsanex.Storage.GeoPackage
{
    /// <summary>
    /// A row of the GeoPackage contents table; a database that has the table is a GeoPackage.
    /// </summary>
    [Table("gpkg_contents")]
    public class GeoPackageTable
    {
        [Column("table_name"), PrimaryKey, NotNull] public string TableName { get; set; }
    }
}
