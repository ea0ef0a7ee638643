namespace Galsanex.ViewModel
{
    /// <summary>
    /// How coordinates are shown and which kind of coordinate-system choice a pick-list item is.
    /// Other is the value for systems that are neither lat/long nor UTM; Projected shows them in the
    /// chosen SRID (metric or imperial units for the drawing exports), ResultantGis in the SRID
    /// picked for a report.
    /// </summary>
    public enum CoordinateSystemType
    {
        LatitudeLongitude,
        Utm,
        Other,
        None,
        Default,
        Auto,
        Srid,
        Wgs84Utm,
        Custom,
        Projected,
        ProjectedMetric,
        ProjectedImperial,
        ProjectStorage,
        ResultantGis,
        StatePlane,
        Mercator,
        Unspecified
    }
}
