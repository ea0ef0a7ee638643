
namespace Galsanex.Storage.Model.Query;

/// <summary>
/// Carries count-only requests and the results that searches write back.
/// </summary>
public class QueryMetaData {
    /// <summary>
    /// Totalled across every table searched when CountOnly is set.
    /// </summary>
    public long? Count { get; set; }
    public bool CountOnly { get; set; }

    /// <summary>
    /// When searching, if the number of results returned is equal to the Limit in the search this indicates
    /// all the records matching the search were not returned
    /// </summary>
    public bool? LimitHit { get; set; }

    public GeoBounds? BoundingBox { get; set; }

    public BoundingBoxQueryOptions? BoundingBoxQueryOptions { get; set; }
}
