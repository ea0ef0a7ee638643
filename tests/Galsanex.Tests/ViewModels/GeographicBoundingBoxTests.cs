/*
 * Checks GeographicBoundingBox. Parse reads four comma-separated numbers as south, west, north and
 * east. The constructor clamps latitudes, Contains counts the edges as inside, and Center crosses
 * the date line when west is greater than east.
 */
using System;
using GARRINIX.Geometry;
using Galsanex.ViewModel.Map;
using Xunit;

namespace Galsanex.Tests.ViewModels;

public class GeographicBoundingBoxTests
{
    [Fact]
    public void Parse_ReadsSouthWestNorthEast_WithInvariantDecimalPoint()
    {
        // Width is east minus west, 40.25 − 20 = 20.25. Height is north minus south, 30 − (−10.5)
        // = 40.5.
        var box = GeographicBoundingBox.Parse("-10.5,20,30,40.25");

        Assert.Equal(-10.5, box.South);
        Assert.Equal(20, box.West);
        Assert.Equal(30, box.North);
        Assert.Equal(40.25, box.East);
        Assert.Equal(20.25, box.Width);
        Assert.Equal(40.5, box.Height);
    }

    [Theory]
    [InlineData("1,2,3")]
    [InlineData("1,2,3,4,5")]
    [InlineData("1,2,x,4")]
    public void Parse_RejectsWrongFieldCountOrText(string text)
    {
        // Three or five fields, or a field that is not a number, all throw FormatException.
        Assert.Throws<FormatException>(() => GeographicBoundingBox.Parse(text));
    }

    [Fact]
    public void Latitudes_AreClampedToTheGlobe()
    {
        // Arguments are south, west, north and east. −95 becomes −90 and 120 becomes 90.
        var box = new GeographicBoundingBox(-95, -10, 120, 10);

        Assert.Equal(-90, box.South);
        Assert.Equal(90, box.North);
    }

    [Fact]
    public void Contains_CountsEdgesAsInside_AndOutsideAsOutside()
    {
        var box = new GeographicBoundingBox(10, 20, 30, 40);

        // X is longitude and Y is latitude, so (20, 10) is the south-west corner and (40, 30) the
        // north-east one.
        Assert.True(box.Contains(new Point2D(20, 10)));
        Assert.True(box.Contains(40, 30));
        Assert.False(box.Contains(40.0001, 20));
        Assert.False(box.Contains(25, 9.9999));
        Assert.True(box.Contains(new GeographicBoundingBox(15, 25, 25, 35)));
        Assert.False(box.Contains(new GeographicBoundingBox(15, 25, 31, 35)));
        // A null box counts as not contained, and no exception is thrown.
        Assert.False(box.Contains((GeographicBoundingBox)null!));
    }

    [Fact]
    public void Center_TakesTheShortWayAcrossTheDateLine()
    {
        Assert.Equal(30, new GeographicBoundingBox(10, 20, 30, 40).Center.X);
        Assert.Equal(20, new GeographicBoundingBox(10, 20, 30, 40).Center.Y);

        // West 170, East -170: the box spans the date line, its middle is 180, not 0.
        Assert.Equal(180, new GeographicBoundingBox(0, 170, 10, -170).Center.X);
        // From 170 eastward to −160 is 30 degrees across 180. The middle is 15 degrees past 170,
        // which is 185 and is reported as −175.
        Assert.Equal(-175, new GeographicBoundingBox(0, 170, 10, -160).Center.X);
    }
}
