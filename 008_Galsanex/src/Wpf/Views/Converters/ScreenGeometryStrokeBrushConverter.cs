/*
 * Stroke variant that uses the metadata Stroke color at full opacity, whatever alpha the string
 * holds. It returns null when Stroke is empty, so the base converter falls back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Wpf.Views.Converters;

public class ScreenGeometryStrokeBrushConverter : ScreenGeometryBrushConverter
{
	protected override Color? GetColorFromMetadata(StyleMetaData styleMetaData)
	{
		if (!string.IsNullOrEmpty(styleMetaData.Stroke))
		{
			var color = (Color) ColorConverter.ConvertFromString(styleMetaData.Stroke);
			color.A = 0xff;
			return color;
		}

		return null;
	}
}
