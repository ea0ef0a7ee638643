using System;

namespace DorneBex.Gis.Units
{
    /// <summary>
    /// The unit areas are shown in. Imperial and Metric are the sets of the choices each system
    /// offers; Dynamic (zero) belongs to both and picks the unit by size.
    /// </summary>
    [Flags]
    public enum UnitPreferenceArea
    {
        Dynamic = 0,
        SquareFeet = 1,
        SquareYards = 2,
        Acres = 4,
        SquareMiles = 8,
        SquareMeter = 16,
        Hectare = 32,
        SquareKilometer = 64,

        Imperial = SquareFeet | SquareYards | Acres | SquareMiles,
        Metric = SquareMeter | Hectare | SquareKilometer,

        /// <summary>
        /// Nothing chosen yet; outside both sets.
        /// </summary>
        None = 128,
    }
}
