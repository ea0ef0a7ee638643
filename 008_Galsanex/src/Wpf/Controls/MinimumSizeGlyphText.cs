using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsanex.Wpf.Controls;

/// <summary>
/// A symbol glyph (the backspace symbol unless Glyph is set) that keeps a legible size: its font
/// size never goes below MinimumFontSize, whatever the size its parent would give it.
/// </summary>
public class MinimumSizeGlyphText : TextBlock
{
	public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
		nameof(Glyph), typeof(string), typeof(MinimumSizeGlyphText), new PropertyMetadata("\uE750", (d, e) => ((MinimumSizeGlyphText)d).Text = (string)e.NewValue));

	public static readonly DependencyProperty MinimumFontSizeProperty = DependencyProperty.Register(
		nameof(MinimumFontSize), typeof(double), typeof(MinimumSizeGlyphText), new PropertyMetadata(18d, (d, _) => ((MinimumSizeGlyphText)d).CoerceValue(FontSizeProperty)));

	static MinimumSizeGlyphText()
	{
		FontSizeProperty.OverrideMetadata(typeof(MinimumSizeGlyphText), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, null,
			(d, value) => System.Math.Max((double)value, ((MinimumSizeGlyphText)d).MinimumFontSize)));
	}

	public MinimumSizeGlyphText()
	{
		FontFamily = new FontFamily("Segoe MDL2 Assets");
		HorizontalAlignment = HorizontalAlignment.Center;
		VerticalAlignment = VerticalAlignment.Center;
		Text = Glyph;
	}

	public string Glyph
	{
		get => (string)GetValue(GlyphProperty);
		set => SetValue(GlyphProperty, value);
	}

	public double MinimumFontSize
	{
		get => (double)GetValue(MinimumFontSizeProperty);
		set => SetValue(MinimumFontSizeProperty, value);
	}
}
