using JetBrains.Annotations;

namespace Galsanex.Views.Map
{
    /// <summary>
    /// Indicates a request made by the user for the map to move somewhere.
    /// </summary>
    public sealed class SmartMapRegionRequestEventArgs : System.AsyncEventArgs
    {
        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="requestedRegion">
        /// The new region of the map requested by the user.
        /// </param>
        public SmartMapRegionRequestEventArgs([NotNull] SmartMapRegion requestedRegion)
        {
            // The region is stored as given. [NotNull] only guides static analysis, and every
            // listener reads this same record instance.
            this.RequestedRegion = requestedRegion;
        }

        /// <summary>
        /// Gets where the user has requested the map to move.
        /// </summary>
        [NotNull]
        public SmartMapRegion RequestedRegion { get; }
    }
}
