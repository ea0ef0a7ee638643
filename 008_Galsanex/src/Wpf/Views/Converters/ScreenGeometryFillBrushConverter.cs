/*
 * Fill variant of the screen geometry brush converter, taking its color from the metadata's Color
 * string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Converters;

public class ScreenGeometryFillBrushConverter : ScreenGeometryBrushConverter
{
	protected override Color? GetColorFromMetadata(StyleMetaData styleMetaData)
	{
		if (!string.IsNullOrEmpty(styleMetaData.Color))
		{
			var color = (Color) ColorConverter.ConvertFromString(styleMetaData.Color);
			// An explicit Opacity from 0 to 1 is scaled and clamped, so 0.5 gives 127 after the
			// byte cast. Without it, the base class's alpha reduction applies.
			if (styleMetaData.Opacity != null)
				color.A = (byte) Math.Max(0.0, Math.Min(255.0, 255.0 * styleMetaData.Opacity.Value));
			else
				color.A = AdjustAlpha(color.A);

			return color;
		}

		return null;
	}
}
