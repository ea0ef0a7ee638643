namespace Galsanex.Storage.Model.Query;

/// <summary>
/// A viewport a geospatial trait filter keeps records in (stored in the filter's metadata).
/// </summary>
public record GeoSpatialQuery
{
    public double? MinLongitude { get; init; }
    public double? MinLatitude { get; init; }
    public double? MaxLongitude { get; init; }
    public double? MaxLatitude { get; init; }
}
