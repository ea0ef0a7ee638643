using System;

namespace DorneBex.Gis.Units
{
    /// <summary>
    /// The unit distances are shown in. Imperial and Metric are the sets of the choices each
    /// system offers; Dynamic (zero) belongs to both and picks the unit by size.
    /// </summary>
    [Flags]
    public enum UnitPreferenceDistance
    {
        Dynamic = 0,
        Feet = 1,
        Yard = 2,
        Mile = 4,
        Meter = 8,
        Kilometer = 16,

        Imperial = Feet | Yard | Mile,
        Metric = Meter | Kilometer,

        /// <summary>
        /// Nothing chosen yet; outside both sets.
        /// </summary>
        None = 32,
    }
}
