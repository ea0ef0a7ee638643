namespace DorneBex.Core.Units
{
    /// <summary>
    /// The system of units values are shown in.
    /// </summary>
    public enum UnitSystem
    {
        Metric = 0,
        Imperial = 1,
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
