namespace NetTopologySuite.IO.Handlers
{
    /// <summary>
    /// Selects how a shapefile reader handles a geometry it cannot construct.
    /// </summary>
    public enum GeometryInstantiationErrorHandlingOption
    {
        /// <summary>Throw an exception immediately</summary>
        ThrowException,
        /// <summary>Return an empty geometry item (default)</summary>
        Empty,
        /// <summary>Try to fix the polygon and visit again (if unsuccessful return null)</summary>
        TryFix,
        /// <summary>Return null as the geometry</summary>
        Null,
    }
}
