namespace Galsanex.Storage.Model.Query
{
    public static class TraitFilterExtensions
    {
        /// <summary>
        /// Determines if a filter is a viewport or GeoSpatial query.
        /// </summary>
        /// <param name="filter">The trait filter that is being evaluated.</param>
        /// <returns>If the supplied filter is a viewport or GeoSpatial query.</returns>
        public static bool IsViewportFilter(this TraitFilter filter)
        {
            // A null filter gives false here instead of throwing.
            if (filter?.Value?.ToString() == "Viewport")
            {
                return true;
            }

            // A "GeoSpatialQuery" metadata key counts whatever its value is.
            if (filter?.MetaData?.ContainsKey("GeoSpatialQuery") == true)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Determines if the filter is a GeoSpatial query.
        /// </summary>
        /// <param name="filter">The trait filter that is being evaluated.</param>
        /// <returns>If the supplied filter is a GeoSpatial query.</returns>
        public static bool IsGeoSpatialQuery(this TraitFilter filter)
        {
            // Unlike IsViewportFilter, this dereferences the filter, so a null filter throws.
            if (filter.MetaData?.ContainsKey("GeoSpatialQuery") == true)
            {
                return true;
            }
            return false;
        }
    }
}
