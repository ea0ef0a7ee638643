namespace DorneBex.Core.Units
{
    /// <summary>
    /// The system of units values are shown in. The other names are spellings of the same two
    /// systems used across the code.
    /// </summary>
    public enum UnitSystem
    {
        Metric = 0,
        Imperial = 1,

        Meter = Metric,
        English = Imperial,
        Standard = Imperial,
        US = Imperial,
        Us = Imperial,
    }

    public static class UnitSystemExtensions
    {
        /// <summary>
        /// Lengths such as heights are shown in meters, or feet for the imperial system.
        /// </summary>
        public static Unit GetLengthUnit(this UnitSystem unitSystem)
        {
            return unitSystem == UnitSystem.Imperial ? Unit.Feet : Unit.Meter;
        }
    }
}
