namespace Galsanex.ViewModel
{
    /// <summary>
    /// How coordinates are shown and which kind of coordinate-system choice a pick-list item is.
    /// Other is the value for systems that are neither lat/long nor UTM: the chosen SRID (Srid from
    /// the pick list, Custom and ResultantGis for an export, Projected for an export's default).
    /// LatitudeLongitude shows the project's own system, WGS84 when it has none (None, and Auto in
    /// the pick list); Utm the UTM zone of each point (Wgs84Utm in the pick list). Each name follows
    /// its member, so ToString gives the member's own name. ProjectedMetric and ProjectedImperial
    /// are the drawing export's own kinds.
    /// </summary>
    public enum CoordinateSystemType
    {
        LatitudeLongitude,
        None = LatitudeLongitude,
        Auto = LatitudeLongitude,
        Utm,
        Wgs84Utm = Utm,
        Other,
        Srid = Other,
        Custom = Other,
        Projected = Other,
        ResultantGis = Other,
        Default,
        ProjectedMetric,
        ProjectedImperial,
        ProjectStorage,
        StatePlane,
        Mercator,
        Unspecified
    }
}
