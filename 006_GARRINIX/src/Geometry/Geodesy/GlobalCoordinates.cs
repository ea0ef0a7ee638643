namespace GARRINIX.Geometry.Geodesy
{
    /// <summary>
    /// Latitude and longitude on the ellipsoid.
    /// </summary>
    public readonly struct GlobalCoordinates
    {
        public GlobalCoordinates(Angle latitude, Angle longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Angle Latitude { get; }

        public Angle Longitude { get; }
    }
}
