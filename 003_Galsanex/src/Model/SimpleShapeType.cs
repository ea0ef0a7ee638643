/*
 * Twenty-one simple shape kinds numbered 0 to 20 in order, so inserting one mid-list renumbers
 * every later member.
 */
namespace Galsanex.Model
{
    public enum SimpleShapeType
    {
        Circle,
        Square,
        Dot,
        Plus,
        X,
        Triangle,
        Diamond,
        Star,
        Bore,
        Pentagon,
        Hexagon,
        Octagon,
        Rhombus,
        Star4,
        Diamond2,
        SquareCircle,
        HalfCircle,
        Bullseye,
        Radiobox,
        Valve,
        Focus
    }
}
