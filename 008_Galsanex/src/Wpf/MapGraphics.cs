using System.Windows;
using System.Windows.Media;

namespace Galsanex.Wpf;

/// <summary>
/// Provides common map graphics such as a north arrow for use
/// on maps for reports and navigation.
/// </summary>
public static class MapGraphics
{
    public const string NorthArrowPathData = "M122.6 116.8L96 58.4l-26.6 58.4L96 104L122.6 116.8z M104 42.9L89.6 18.3c-0.4-0.7-1.4-2.5-2-3.9h-0.1  c0.1 1.6 0.2 3.2 0.2 4.5v24h-5.8V5.4h6.5l13.5 23c0.7 1.2 1.4 2.6 2 3.9h0.1c-0.1-1.4-0.2-2.8-0.2-4.4V5.4h5.8v37.5H104z   M161.6 87.5c-3.4-25.9-21.7-47.1-46-54.7c0 0 31.8 34.7 31.8 63.2s-23.1 51.4-51.4 51.4S44.6 124.3 44.6 96s31.8-63.2 31.8-63.2  c-24.3 7.6-42.7 28.8-46 54.7H14.1v17.1h16.3c3.8 29.7 27.4 53.2 57.1 57.1V178h17.1v-16.3c29.7-3.8 53.2-27.4 57.1-57.1H178V87.5  H161.6z";

    static Geometry CreateNorthArrowGeometry()
    {
        // The "F1" prefix selects the Nonzero fill rule, so the ring and arrow shapes fill solidly
        // instead of leaving even-odd holes where subpaths overlap.
        var geometry = Geometry.Parse("F1 " + NorthArrowPathData);
        // Freezing makes the shared static geometry immutable and usable from any thread.
        geometry.Freeze();
        return geometry;
    }

    public static readonly Geometry NorthArrowGeometry = CreateNorthArrowGeometry();
}
