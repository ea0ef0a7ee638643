namespace Galsanex.ViewModel
{
    /// <summary>
    /// Other is the value for systems that are neither lat/long nor UTM.
    /// </summary>
    public enum CoordinateSystemType
    {
        LatitudeLongitude,
        Utm,
        Other
    }
}
