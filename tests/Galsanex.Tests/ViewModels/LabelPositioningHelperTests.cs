/*
 * Checks where LabelPositioningHelper.GetLabelPositionForGeometry puts a label. A line gets its
 * middle vertex, or the midpoint of its two middle vertices. A polygon gets the blend of its
 * bounding-box centre and vertex mean when that point lies inside, and a point on an edge
 * otherwise. Empty geometry gets null.
 */
using System.Collections.Generic;
using GARRINIX.Geometry;
using Galsanex.ViewModel.Map;
using Xunit;

namespace Galsanex.Tests.ViewModels;

public class LabelPositioningHelperTests
{
    [Fact]
    public void LineLabelSitsOnTheMiddleVertexOrBetweenTheTwoMiddleOnes()
    {
        // Three vertices put the label on (2, 0). Four put it halfway between (2, 0) and (4, 2),
        // which is (3, 1).
        var odd = new Line2D(new[] { new Point2D(0, 0), new Point2D(2, 0), new Point2D(4, 2) });
        var even = new Line2D(new[] { new Point2D(0, 0), new Point2D(2, 0), new Point2D(4, 2), new Point2D(6, 2) });

        Point2D? oddLabel = LabelPositioningHelper.GetLabelPositionForGeometry(odd);
        Point2D? evenLabel = LabelPositioningHelper.GetLabelPositionForGeometry(even);

        Assert.Equal((2d, 0d), (oddLabel!.X, oddLabel.Y));
        Assert.Equal((3d, 1d), (evenLabel!.X, evenLabel.Y));
    }

    [Fact]
    public void PolygonLabelIsTheBlendOfBoxCentreAndMeanWhenThatLiesInside()
    {
        // Box centre (2, 2) and vertex mean (4/3, 4/3) average to (5/3, 5/3). That point lies
        // inside the triangle, since 5/3 + 5/3 < 4.
        var triangle = new Polygon2D(new List<Point2D> { new(0, 0), new(4, 0), new(0, 4) });

        Point2D? label = LabelPositioningHelper.GetLabelPositionForGeometry(triangle);

        Assert.Equal(5d / 3, label!.X, 9);
        Assert.Equal(5d / 3, label.Y, 9);
    }

    [Fact]
    public void ConcavePolygonLabelFallsBackToTheFirstEdgeCrossed()
    {
        // A U shape: the blended centre (3, 3.125) lies in the notch, outside the ring.
        var u = new Polygon2D(new List<Point2D>
        {
            new(0, 0), new(6, 0), new(6, 6), new(5, 6), new(5, 1), new(1, 1), new(1, 6), new(0, 6),
        });

        Point2D? label = LabelPositioningHelper.GetLabelPositionForGeometry(u);

        // The expected point lies on the outer edge at x = 6, not in the notch between x = 1 and x
        // = 5.
        Assert.Equal((6d, 3d), (label!.X, label.Y));
    }

    [Fact]
    public void EmptyGeometriesHaveNoLabel()
    {
        // Empty lines and empty polygons both give null, so callers must handle a missing label.
        Assert.Null(LabelPositioningHelper.GetLabelPositionForGeometry(new Line2D(new List<Point2D>())));
        Assert.Null(LabelPositioningHelper.GetLabelPositionForGeometry(new Polygon2D(new List<Point2D>())));
    }
}
