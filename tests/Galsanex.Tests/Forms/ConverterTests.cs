/*
 * Checks the Xamarin.Forms value converters one by one, calling Convert or ConvertBack with fixed
 * inputs and the invariant culture. Each test also pins how the converter handles input it does
 * not accept, such as a value of the wrong type, a null, or a missing parameter.
 */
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

        // 5,242,880 is 5 × 1024 × 1024, so binary units give "5MB".
        Assert.Equal("5MB", converter.Convert(5_242_880L, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("512B", converter.Convert(512L, typeof(string), null, CultureInfo.InvariantCulture));
        // The same number boxed as an int is not a long and gives an empty string.
        Assert.Equal(string.Empty, converter.Convert(5_242_880, typeof(string), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Thicknesses_AreAddedOntoTheParameterSeed_SkippingOtherValues()
    {
        var converter = new AccumulativeThicknessConverter();

        // The seed "5" adds 5 to every side; the null is skipped; Thickness(10) adds 10 to every
        // side: (1+5+10, 2+5+10, 3+5+10, 4+5+10) = (16, 17, 18, 19).
        var result = converter.Convert(new object[] { new Thickness(1, 2, 3, 4), null, new Thickness(10) }, typeof(Thickness), "5", CultureInfo.InvariantCulture);

        Assert.Equal(new Thickness(16, 17, 18, 19), result);
    }

    [Fact]
    public void Margins_WithoutSeed_StartFromZero()
    {
        var converter = new AccumulativeMarginConverter();

        // With no parameter the sum starts at zero, and the string "x" is ignored: (10,0,10,0) +
        // (0,8,0,8) = (10,8,10,8).
        var result = converter.Convert(new object[] { new Thickness(10, 0, 10, 0), new Thickness(0, 8, 0, 8), "x" }, typeof(Thickness), null, CultureInfo.InvariantCulture);

        Assert.Equal(new Thickness(10, 8, 10, 8), result);
    }

    [Fact]
    public void BottomThickness_ClampsNegativeValuesToZero()
    {
        var converter = new DoubleToBottomThicknessConverter();

        // The number becomes the bottom edge only, and a negative number gives zero on every side.
        Assert.Equal(new Thickness(0, 0, 0, 16), converter.Convert(16d, typeof(Thickness), null, CultureInfo.InvariantCulture));
        Assert.Equal(new Thickness(0), converter.Convert(-8d, typeof(Thickness), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ColorStrings_BecomeSolidBrushes_OtherValuesTheDefaultBrush()
    {
        var converter = new ColorToBrushConverter();

        // A color string becomes a SolidColorBrush; anything else, such as 42, gets the shared
        // Brush.Default instance.
        var brush = Assert.IsType<SolidColorBrush>(converter.Convert("#FF0000", typeof(Brush), null, CultureInfo.InvariantCulture));
        Assert.Equal(Color.FromHex("#FF0000"), brush.Color);
        Assert.Same(Brush.Default, converter.Convert(42, typeof(Brush), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void ImportModes_AreMatchedAgainstTheParameter_TheInvertedOneTellsASetModeWithoutParameter()
    {
        var matches = new NullableEnumToBoolConverter();
        var inverted = new InvertedNullableEnumToBoolConverter();

        // The plain converter is true only when the value equals the parameter, so null against
        // Mapped gives false.
        Assert.Equal(true, matches.Convert(Galsanex.Data.Import.ImportMode.Mapped, typeof(bool), Galsanex.Data.Import.ImportMode.Mapped, CultureInfo.InvariantCulture));
        Assert.Equal(false, matches.Convert(null, typeof(bool), Galsanex.Data.Import.ImportMode.Mapped, CultureInfo.InvariantCulture));
        // With no parameter, the inverted converter is true for any set mode and false for null.
        Assert.Equal(true, inverted.Convert(Galsanex.Data.Import.ImportMode.Create, typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(false, inverted.Convert(null, typeof(bool), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Opacity_IsShownAsARoundedPercentage_AndStoredBackAsAFraction()
    {
        var converter = new NormalizedPercentageConverter { RoundDigits = 0 };

        // The fraction is multiplied by 100 and rounded to RoundDigits: 0.355 is shown as 36, and
        // 50 goes back as 0.5.
        Assert.Equal(36d, converter.Convert(0.355, typeof(double), null, CultureInfo.InvariantCulture));
        Assert.Equal(0.5, converter.ConvertBack(50d, typeof(double), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void LineStyles_GiveTheirDashPattern_SolidNone()
    {
        var converter = new ScreenGeometryStrokeDashArrayConverter();

        // Dashed is {3,1} and DotDash is {3,1.5,1,1.5}; Solid gives an empty collection, which
        // draws an unbroken line.
        Assert.Equal(new double[] { 3, 1 }, (DoubleCollection)converter.Convert(global::Galsanex.StrokeStyle.Dashed, typeof(DoubleCollection), null, CultureInfo.InvariantCulture));
        Assert.Equal(new double[] { 3, 1.5, 1, 1.5 }, (DoubleCollection)converter.Convert(global::Galsanex.StrokeStyle.DotDash, typeof(DoubleCollection), null, CultureInfo.InvariantCulture));
        Assert.Empty((DoubleCollection)converter.Convert(global::Galsanex.StrokeStyle.Solid, typeof(DoubleCollection), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void Banners_AreToldApartByType_AndStateKeysRoundTripThroughTheEnumName()
    {
        // IsOfTypeConverter is false for null, since null has no type to match.
        var isText = new IsOfTypeConverter { Type = typeof(string) };
        Assert.Equal(true, isText.Convert("banner", typeof(bool), null, CultureInfo.InvariantCulture));
        Assert.Equal(false, isText.Convert(null, typeof(bool), null, CultureInfo.InvariantCulture));

        var names = new EnumToStringConverter();
        Assert.Equal("Mapped", names.Convert(Galsanex.Data.Import.ImportMode.Mapped, typeof(string), null, CultureInfo.InvariantCulture));
        // ConvertBack parses the name into the nullable enum type the binding asks for.
        Assert.Equal(Galsanex.Data.Import.ImportMode.Create, names.ConvertBack("Create", typeof(Galsanex.Data.Import.ImportMode?), null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void SliderBounds_AreFormattedWithTheSlidersFormat()
    {
        var converter = new Galsanex.Views.Controls.SliderValueFormatConverter();

        // The second value is used as a composite format string; when it is null the number is
        // formatted plainly, so 1d becomes "1".
        Assert.Equal("100 %", converter.Convert(new object[] { 100d, "{0:N0} %" }, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("1", converter.Convert(new object[] { 1d, null }, typeof(string), null, CultureInfo.InvariantCulture));
    }
}
