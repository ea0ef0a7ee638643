using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;

namespace Galsanex.ViewModel.Map;

/// <summary>
///     Helps to deal with the positioning of labels.
/// </summary>
public static class LabelPositioningHelper
{
    /// <summary>
    ///     Returns a 2d point that is in the middle of a given geometry should a label be placed
    /// </summary>
    /// <param name="geometry">IGeometry to find the middle of</param>
    /// <returns>
    ///     Point2D that is in the middle of the given geometry. It is fine if the point does not exist within the
    ///     geometry itself.
    /// </returns>
    public static Point2D? GetLabelPositionForGeometry(IGeometry geometry)
    {
        switch (geometry)
        {
            case Point2D point2D:
                return point2D;
            case Line2D line2D:
            {
                // Null or empty lines fall through and return null.
                if (line2D.Points?.Count > 0)
                {
                    // For an odd count the middle vertex is used. For an even count the two centre
                    // vertices are averaged, e.g. 4 points use indexes 1 and 2.
                    int middleIndex = line2D.Points.Count / 2;
                    Point2D middlePoint = line2D.Points[middleIndex];
                    if (line2D.Points.Count % 2 == 0 && middleIndex > 0)
                    {
                        Point2D previousToMiddle = line2D.Points[middleIndex - 1];
                        return new Point2D(
                            (middlePoint.X + previousToMiddle.X) / 2,
                            (middlePoint.Y + previousToMiddle.Y) / 2);
                    }
                    else
                    {
                        return middlePoint;
                    }
                }
                break;
            }
            case Line3D line3D:
            {
                if (line3D.Points?.Length > 0)
                {
                    int middleIndex = line3D.Points.Length / 2;
                    Point3D middlePoint = line3D.Points[middleIndex];
                    if (line3D.Points.Length % 2 == 0 && middleIndex > 0)
                    {
                        Point3D previousToMiddle = line3D.Points[middleIndex - 1];
                        // Check for GnssPosition so that the position can be averaged with any extra data
                        if (middlePoint is GnssPosition midGnss && previousToMiddle is GnssPosition ptm)
                        {
                            // Averaging as GnssPosition keeps the position's extra data, not only
                            // X, Y and Z.
                            return GnssPosition.Average(new[] { midGnss, ptm });
                        }
                        return new Point3D(
                            (middlePoint.X + previousToMiddle.X) / 2,
                            (middlePoint.Y + previousToMiddle.Y) / 2,
                            (middlePoint.Z + previousToMiddle.Z) / 2);
                    }
                    else
                    {
                        return middlePoint;
                    }
                }
                break;
            }
            // Only the outer ring, the first one, is used; a polygon with no points there returns
            // null.
            case Polygon2D polygon2D when polygon2D.Rings?.FirstOrDefault()?.Count > 0:
            {
                return GetAveragedWeightedCentroid(polygon2D.Rings[0]);
            }
            case Polygon3D polygon3D when polygon3D.Rings?.FirstOrDefault()?.Count > 0:
            {
                return GetAveragedWeightedCentroid(polygon3D.Rings[0]);
            }
        }

        return null;
    }

    /// <summary>
    ///     Gets the weighted centroid of a list of points
    /// </summary>
    /// <param name="points">A collecton of points for which to get the averaged weighted centroid</param>
    /// <returns>
    ///     Point2D of the average weighted centroid. It is guaranteed to be within or at the middle of the range of
    ///     points provided.
    /// </returns>
    public static Point2D GetAveragedWeightedCentroid<T>(IEnumerable<T> points) where T : Point2D
    {
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double sumX = 0;
        double sumY = 0;
        int count = 0;
        // Copied once so the sequence is enumerated a single time and can be indexed in the
        // crossing test.
        var pointsArray = points.ToArray();
        foreach (var point in pointsArray)
        {
            count += 1;
            if (point.Y > maxY)
            {
                maxY = point.Y;
            }
            if (point.X > maxX)
            {
                maxX = point.X;
            }
            if (point.X < minX)
            {
                minX = point.X;
            }
            if (point.Y < minY)
            {
                minY = point.Y;
            }
            sumX += point.X;
            sumY += point.Y;
        }

        // Example: points (0,0), (4,0), (0,4). The box centre is (2,2) and the mean is
        // (1.33,1.33), giving (1.67,1.67).
        var middlePoint = new Point2D((((maxX + minX) / 2) + (sumX / count)) / 2, (((maxY + minY) / 2) + (sumY / count)) / 2);
        var intersectedPoints = new List<Point2D>();
        bool isWithin = false;
        // Ray-casting even/odd test: j trails i, so every edge, including the closing edge, is
        // checked against a ray cast toward +X.
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            if ((pointsArray[i].Y > middlePoint.Y) != (pointsArray[j].Y > middlePoint.Y))
            {
                double atX = (((pointsArray[j].X - pointsArray[i].X) * (middlePoint.Y - pointsArray[i].Y)) / (pointsArray[j].Y - pointsArray[i].Y)) + pointsArray[i].X;

                // An edge crossing at the point itself within this tolerance counts as on the
                // boundary and does not toggle inside.
                if (Math.Abs(atX - middlePoint.X) < 0.0000000005)
                {
                    intersectedPoints.Add(pointsArray[i]);
                    continue;
                }

                if (middlePoint.X < atX)
                {
                    isWithin = !isWithin;
                    if (isWithin && intersectedPoints.Count == 0)
                    {
                        // Remembers the first edge crossed, for use as a fallback midpoint.
                        intersectedPoints.Add(pointsArray[i]);
                        intersectedPoints.Add(pointsArray[j]);
                    }
                }
            }
        }

        if (isWithin)
        {
            return middlePoint;
        }
        else if (intersectedPoints.Count > 1)
        {
            // Outside the ring: the midpoint of the recorded edge endpoints is used.
            return new Point2D((intersectedPoints[0].X + intersectedPoints[1].X) / 2, (intersectedPoints[0].Y + intersectedPoints[1].Y) / 2);
        }

        return intersectedPoints.Count > 0 ? intersectedPoints[0] : pointsArray.First();
    }
}
