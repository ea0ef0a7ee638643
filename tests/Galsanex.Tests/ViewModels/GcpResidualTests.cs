using System;
using System.Linq;
using DorneBex.DataSync.Georeferencing;
using Xunit;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// The georeferencing screen fits an affine transform to the control points and shows each point's
/// pixel residual against it, refitting without a suspected outlier.
/// </summary>
public class GcpResidualTests
{
    // 0.001 degrees per pixel east, 0.002 per pixel south, a little shear, origin 10 E 50 N.
    private static readonly AffineTransformParameters Truth = new(10, 0.001, 0.0002, 50, 0.0001, -0.002);

    private static GroundControlPoint At(double column, double row, double shiftColumns = 0)
    {
        var (longitude, latitude) = Truth.Transform(column + shiftColumns, row);
        return new GroundControlPoint(column, row, longitude, latitude);
    }

    [Fact]
    public void Points_on_an_affine_map_give_back_the_map_with_no_residual_and_a_line_of_points_cannot_be_fitted()
    {
        var points = new[] { At(0, 0), At(400, 0), At(0, 300), At(400, 300), At(200, 150) };

        var fit = AffineTransformCalculator.Calculate(points);

        Assert.Equal(new[] { Truth.A, Truth.B, Truth.C, Truth.D, Truth.E, Truth.F },
            new[] { fit.A, fit.B, fit.C, fit.D, fit.E, fit.F }, (a, b) => Math.Abs(a - b) < 1e-9);
        Assert.Equal(0, AffineTransformCalculator.CalculatePixelRmsError(fit, points), 6);

        var line = new[] { At(0, 0), At(100, 100), At(200, 200), At(300, 300) };
        Assert.False(AffineTransformCalculator.CanCalculateTransform(line));
        Assert.False(AffineTransformCalculator.CanCalculateTransform(points.Take(2).ToArray()));
        Assert.Throws<ArgumentException>(() => AffineTransformCalculator.Calculate(line));
    }

    [Fact]
    public void A_misplaced_point_has_the_largest_residual_and_refitting_without_it_shows_its_full_error()
    {
        // The fifth point's map position belongs 8 pixels further east.
        var points = new[] { At(0, 0), At(400, 0), At(0, 300), At(400, 300), At(200, 150, 8), At(100, 250) };

        var fit = AffineTransformCalculator.Calculate(points);
        var residuals = points.Select(p => AffineTransformCalculator.CalculatePixelResidual(fit, p)).ToArray();
        Assert.Equal(4, Array.IndexOf(residuals, residuals.Max()));
        // The full fit is pulled towards the misplaced point, which hides part of its error.
        Assert.InRange(residuals[4], 0.1, 7.9);

        var reduced = AffineTransformCalculator.Calculate(points.Where((_, i) => i != 4).ToArray());
        Assert.Equal(8, AffineTransformCalculator.CalculatePixelResidual(reduced, points[4]), 6);
        Assert.Equal(0, AffineTransformCalculator.CalculatePixelResidual(reduced, points[5]), 6);
    }
}
