namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Kind of geometry a screen view draws; Unknown is the zero default.
/// </summary>
public enum ScreenGeometryViewType
{
    /// <summary>
    ///   <para>The type is unknown.</para>
    /// </summary>
    Unknown,
    /// <summary>
    ///   <para>The type is a point.</para>
    /// </summary>
    Point,
    /// <summary>
    ///   <para>The type is a line.</para>
    /// </summary>
    Line,
    /// <summary>
    ///   <para>The type is a polygon.</para>
    /// </summary>
    Polygon,
    /// <summary>
    ///   <para>The type is a cluster.</para>
    /// </summary>
    Cluster
}
