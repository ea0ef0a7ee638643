using System;
using System.Collections.Generic;
using System.Reflection;
using DorneBex.DataSync.Georeferencing;
using Galsanex.ViewModel.Georeferencing;
using Xunit;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// The residual table flags at most one control point whose leverage-adjusted residual stands
/// out. The finder is internal to the georeferencing screen, so it is reached by reflection.
/// </summary>
public class GcpOutlierFinderTests
{
    private static readonly GroundControlPoint[] SquareWithCentre =
    [
        new(0, 0, 10, 50), new(100, 0, 11, 50), new(0, 100, 10, 51), new(100, 100, 11, 51), new(50, 50, 10.5, 50.5),
    ];

    private static int? FindOutlier(IReadOnlyList<GroundControlPoint> points, IReadOnlyList<double> residuals)
    {
        Type finder = typeof(GcpItemViewModel).Assembly.GetType("Galsanex.ViewModel.Georeferencing.GcpOutlierFinder", true)!;
        MethodInfo find = finder.GetMethod("FindOutlier", BindingFlags.Public | BindingFlags.Static)!;
        return (int?)find.Invoke(null, [points, residuals]);
    }

    [Fact]
    public void ClearlyLargestResidual_IsFlagged()
    {
        Assert.Equal(4, FindOutlier(SquareWithCentre, [1, 1, 1, 1, 5]));
    }

    [Fact]
    public void EqualResiduals_FlagNothing()
    {
        Assert.Null(FindOutlier(SquareWithCentre, [1, 1, 1, 1, 1]));
    }

    [Fact]
    public void CornerResidual_WeighsMoreThanCentreResidual_BecauseCornersPullTheFit()
    {
        // Raw residuals: the centre's 1.6 is the largest, but a corner has leverage 0.7 against
        // the centre's 0.2, so the corner's 1.5 is the one that stands out.
        Assert.Equal(0, FindOutlier(SquareWithCentre, [1.5, 1, 1, 1, 1.6]));
    }
}
