using Galsanex.Model;
using Galsanex.Storage;
using Galsanex.ViewModel;
using Xunit;

namespace Galsanex.Tests.ViewModels;

/// <summary>
/// A reference layer's style opened for editing keeps the geometry it is for.
/// </summary>
public class FeatureStyleTests
{
    [Fact]
    public void A_point_style_with_a_stroke_width_and_fill_opacity_opens_as_a_point_style()
    {
        var style = new ReferenceLayerFeatureStyle("Wells", "#ff3366cc", ReferenceLayerFeatureStyle.Geometry.Point)
        {
            PointSize = 6,
            StrokeWidth = 2,
            FillOpacity = 0.5,
        };

        var viewModel = new FeatureStyleViewModel(style, null);

        Assert.Equal(ReferenceLayerFeatureStyle.Geometry.Point, viewModel.Style.TargetGeometry);
        Assert.Equal(AppIcon.Circle, viewModel.Icon);
    }
}
