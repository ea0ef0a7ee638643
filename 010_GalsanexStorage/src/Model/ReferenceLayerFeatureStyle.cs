using Galsanex.Storage.Model;

namespace Galsanex.Storage
{
    /// <summary>
    /// How the features of one layer of a reference (vector tile) layer are drawn: the layer name,
    /// the color (e.g. "#ff3366cc") and the geometry the style is for, with the size, width,
    /// line style, fill opacity and marker that apply to that geometry. Null values take the
    /// drawing defaults.
    /// </summary>
    public record ReferenceLayerFeatureStyle(string Name, string Color, ReferenceLayerFeatureStyle.Geometry TargetGeometry)
    {
        public enum Geometry
        {
            Point,
            Line,
            Polygon,
        }

        public double? PointSize { get; init; }

        public double? StrokeWidth { get; init; }

        public StrokeStyle? StrokeStyle { get; init; }

        /// <summary>
        /// Opacity of a polygon's fill, from 0 to 1.
        /// </summary>
        public double? FillOpacity { get; init; }

        public Marker? MarkerSymbol { get; init; }
    }

    /// <summary>
    /// The symbol point features are drawn with.
    /// </summary>
    public enum Marker
    {
        Circle,
        Square,
        Diamond,
        Triangle,
    }
}
