using System;

namespace Galsanex.Services;

/// <summary>
/// Transforms a rectangle into another coordinate system by sampling points along its four edges,
/// so that edges which bend in the target system are still enclosed by the returned box.
/// </summary>
public static class EdgeSampler
{
    /// <summary>
    /// Points taken on each edge, corners included.
    /// </summary>
    private const int SamplesPerEdge = 21;

    /// <summary>
    /// Returns the box (west, south, east, north) enclosing every transformed sample; points that
    /// do not transform to finite values are skipped.
    /// </summary>
    public static (double west, double south, double east, double north) SampleEdges(double west, double south, double east, double north,
        Func<double, double, (double x, double y)> transform)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        void Add(double x, double y)
        {
            var (tx, ty) = transform(x, y);
            if (!double.IsFinite(tx) || !double.IsFinite(ty))
            {
                return;
            }

            minX = Math.Min(minX, tx);
            minY = Math.Min(minY, ty);
            maxX = Math.Max(maxX, tx);
            maxY = Math.Max(maxY, ty);
        }

        for (int i = 0; i < SamplesPerEdge; i++)
        {
            double f = (double)i / (SamplesPerEdge - 1);
            double x = west + (east - west) * f;
            double y = south + (north - south) * f;
            Add(x, south);
            Add(x, north);
            Add(west, y);
            Add(east, y);
        }

        if (minX > maxX || minY > maxY)
        {
            throw new InvalidOperationException("No edge point of the extent could be transformed");
        }

        return (minX, minY, maxX, maxY);
    }
}
