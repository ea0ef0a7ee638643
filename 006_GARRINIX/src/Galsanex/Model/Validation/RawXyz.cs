using GARRINIX.Positioning;

namespace Galsanex.Model.Validation
{
    /// <summary>
    /// The coordinates of a position as the receiver gave them (X longitude, Y latitude, Z sea level
    /// altitude), kept before any correction changes the position. Two snapshots are equal when
    /// their coordinates are.
    /// </summary>
    public record RawXyz(double RawX, double RawY, double RawZ)
    {
        public static explicit operator RawXyz(GnssPosition position) => new RawXyz(position.X, position.Y, position.Z);
    }
}
