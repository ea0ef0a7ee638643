using SQLite;
using DorneBex.Gis; using Galsanex.ViewModel;

namespace Galsanex.Data
{
    /// <summary>
    /// Resource caches needed by the application.
    /// </summary>
    public static class ReservedCaches
    {
        /// <summary>
        /// DEPRECATED
        /// </summary>
        [Table( "CacheEntry" )]
        private class LegacyCacheEntry
        {
            /// <summary>
            /// The key alone must be unique, so the tenant does not take part in it.
            /// </summary>
            [PrimaryKey]
            public string Key { get; set; }
            /// <summary>
            /// Mapped to the existing CacheEntry table so rows written in the older layout can
            /// still be read.
            /// </summary>
            public bool   Synchronized { get; set; }
            public string TenantId { get; set; }
        }
    }
}
