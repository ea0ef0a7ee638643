using System.Globalization;
using Galsanex.Views.Converters;
using Xamarin.Forms;
using Xunit;

namespace Galsanex.Tests.Forms;

/// <summary>The Forms converters that the configuration, file and separator views bind through.</summary>
public sealed class ConverterTests
{
    [Fact]
    public void FileSize_IsShownInBinaryUnits_AndOnlyForLongValues()
    {
        var converter = new BytesToReadableFileSizeConverter();

        Assert.Equal("5MB", converter.Convert(5_242_880L, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("512B", converter.Convert(512L, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal(string.Empty, converter.Convert(5_242_880, typeof(string), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Thicknesses_AreAddedOntoTheParameterSeed_SkippingOtherValues()
    {
        var converter = new AccumulativeThicknessConverter();

        var result = converter.Convert(new object[] { new Thickness(1, 2, 3, 4), null, new Thickness(10) }, typeof(Thickness), "5", CultureInfo.InvariantCulture);

        Assert.Equal(new Thickness(16, 17, 18, 19), result);
    }

    [Fact]
    public void Margins_WithoutSeed_StartFromZero()
    {
        var converter = new AccumulativeMarginConverter();

        var result = converter.Convert(new object[] { new Thickness(10, 0, 10, 0), new Thickness(0, 8, 0, 8), "x" }, typeof(Thickness), null, CultureInfo.InvariantCulture);

        Assert.Equal(new Thickness(10, 8, 10, 8), result);
    }

    [Fact]
    public void BottomThickness_ClampsNegativeValuesToZero()
    {
        var converter = new DoubleToBottomThicknessConverter();

        Assert.Equal(new Thickness(0, 0, 0, 16), converter.Convert(16d, typeof(Thickness), null, CultureInfo.InvariantCulture));
        Assert.Equal(new Thickness(0), converter.Convert(-8d, typeof(Thickness), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ColorStrings_BecomeSolidBrushes_OtherValuesTheDefaultBrush()
    {
        var converter = new ColorToBrushConverter();

        var brush = Assert.IsType<SolidColorBrush>(converter.Convert("#FF0000", typeof(Brush), null, CultureInfo.InvariantCulture));
        Assert.Equal(Color.FromHex("#FF0000"), brush.Color);
        Assert.Same(Brush.Default, converter.Convert(42, typeof(Brush), null, CultureInfo.InvariantCulture));
    }
}
