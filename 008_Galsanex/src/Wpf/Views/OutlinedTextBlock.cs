/*
 * Draws a single line of text as glyphs painted with Fill over an outline painted with Stroke, and
 * can end it with an ellipsis when the text is wider than MaxWidth. Font property changes go
 * through UpdateTypeface, which resolves the glyph typeface and caches the ellipsis glyphs and
 * their widths for the current FontSize. Any other property change only discards the cached
 * GlyphRun. MeasureOverride and OnRender both call CheckGlyphRun, which rebuilds the GlyphRun and
 * its widened outline geometry only when the cache was discarded or MaxWidth changed. The desired
 * size is the outline's bounds, and rendering shifts the drawing so the outline's top-left corner
 * sits at the element's origin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galsanex.Wpf.Views;

/// <summary>
///     An outline TextBlock widget that displays an outline around the text.
/// </summary>
public class OutlinedTextBlock : FrameworkElement
{
    /// <summary>
    /// Used as the FontFamily default and substituted by UpdateTypeface when the plain family is
    /// requested.
    /// </summary>
    public static readonly FontFamily SymbolEmojiFont = new("Segoe UI Symbol");

    /// <summary>
    /// Shares TextBlock's Text property. A change discards the cached glyph run, and through
    /// AffectsMeasure and AffectsRender layout calls MeasureOverride and OnRender again, which
    /// rebuild it.
    /// </summary>
    public static readonly DependencyProperty TextProperty = System.Windows.Controls.TextBlock.TextProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnDependencyPropertyChanged)
        {
            AffectsMeasure = true,
            AffectsRender = true
        });

    /// <summary>
    /// Every font property routes through OnTypefacePropertyChanged, so the glyph typeface and the
    /// ellipsis widths, which scale with FontSize, are recomputed before the next measure.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty = System.Windows.Controls.TextBlock.FontSizeProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnTypefacePropertyChanged) { AffectsMeasure = true });

    public static readonly DependencyProperty FontFamilyProperty = System.Windows.Controls.TextBlock.FontFamilyProperty.AddOwner(
        typeof(OutlinedTextBlock),
        new FrameworkPropertyMetadata(OnTypefacePropertyChanged) { AffectsMeasure = true, DefaultValue = SymbolEmojiFont }
    );

    public static readonly DependencyProperty FontStyleProperty = System.Windows.Controls.TextBlock.FontStyleProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnTypefacePropertyChanged) { AffectsMeasure = true });

    public static readonly DependencyProperty FontWeightProperty = System.Windows.Controls.TextBlock.FontWeightProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnTypefacePropertyChanged) { AffectsMeasure = true });

    public static readonly DependencyProperty FontStretchProperty = System.Windows.Controls.TextBlock.FontStretchProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnTypefacePropertyChanged) { AffectsMeasure = true });

    public static readonly DependencyProperty FillProperty = Shape.FillProperty.AddOwner(
        typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnDependencyPropertyChanged)
        {
            AffectsMeasure = true,
            AffectsRender = true
        });

    public static readonly DependencyProperty StrokeProperty = Shape.StrokeProperty.AddOwner(
        typeof(OutlinedTextBlock),
        new FrameworkPropertyMetadata(Brushes.White, OnDependencyPropertyChanged)
        {
            AffectsMeasure = true,
            AffectsRender = true
        });

    /// <summary>
    /// The outline is made by widening with a pen twice this thickness, so it reaches
    /// StrokeThickness beyond each glyph edge. A change affects measure because the outline bounds
    /// grow with it.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(OutlinedTextBlock),
        new FrameworkPropertyMetadata(1.0d, FrameworkPropertyMetadataOptions.AffectsMeasure,
            OnDependencyPropertyChanged));

    public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register(
        nameof(TextWrapping), typeof(TextWrapping), typeof(OutlinedTextBlock),
        new FrameworkPropertyMetadata(TextWrapping.NoWrap, OnDependencyPropertyChanged));

    public static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register(
        nameof(TextTrimming), typeof(TextTrimming), typeof(OutlinedTextBlock),
        new FrameworkPropertyMetadata(OnDependencyPropertyChanged));

    /// <summary>
    /// Cached glyph run. Null means CheckGlyphRun must rebuild it.
    /// </summary>
    private GlyphRun _glyphRun;
    /// <summary>
    /// Widened geometry built together with _glyphRun. Its bounds give both the measured size and
    /// the render offset.
    /// </summary>
    private Geometry _outline;
    /// <summary>
    /// Assigned only in UpdateTypeface. It is null when the font has no glyph data, and then
    /// nothing is measured or drawn.
    /// </summary>
    private GlyphTypeface _glyphTypeface;
    /// <summary>
    /// Ellipsis glyph data computed by UpdateTypeface for _ellipsisFontSize. The widths are already
    /// multiplied by the font size, so they are in device-independent units.
    /// </summary>
    private double _ellipsisTotalWidth;
    private double[] _ellipsisAdvanceWidths;
    private ushort[] _ellipsisGlyphIndices;
    private double _ellipsisFontSize;
    /// <summary>
    /// MaxWidth at the time _glyphRun was built, so a layout with a different MaxWidth trims the
    /// text again.
    /// </summary>
    private double _glyphRunMaxWidth;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public TextWrapping TextWrapping
    {
        get => (TextWrapping)GetValue(TextWrappingProperty);
        set => SetValue(TextWrappingProperty, value);
    }

    public TextTrimming TextTrimming
    {
        get => (TextTrimming)GetValue(TextTrimmingProperty);
        set => SetValue(TextTrimmingProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public FontFamily FontFamily
    {
        get => (FontFamily)GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    public FontStyle FontStyle
    {
        get => (FontStyle)GetValue(FontStyleProperty);
        set => SetValue(FontStyleProperty, value);
    }

    public FontWeight FontWeight
    {
        get => (FontWeight)GetValue(FontWeightProperty);
        set => SetValue(FontWeightProperty, value);
    }

    public FontStretch FontStretch
    {
        get => (FontStretch)GetValue(FontStretchProperty);
        set => SetValue(FontStretchProperty, value);
    }

    public Brush Fill
    {
        get => (Brush)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    /// <summary>
    /// Recomputes the typeface first, then discards the glyph run, so the next CheckGlyphRun uses
    /// the new typeface and ellipsis widths.
    /// </summary>
    private static void OnTypefacePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not OutlinedTextBlock outlinedTextBlock)
        {
            return;
        }

        // Update typeface
        outlinedTextBlock.UpdateTypeface();

        // Mark glyph run as dirty
        outlinedTextBlock._glyphRun = null;
    }

    /// <summary>
    /// Builds the typeface from the four font properties and caches the ellipsis glyphs. It prefers
    /// the single '…' glyph, then three '.' glyphs, then none.
    /// </summary>
    private void UpdateTypeface()
    {
        // Bugfix for Comm 5x, where Segoe UI symbols are rendered with White Square
        if (FontFamily?.Source == "Segoe UI")
        {
            // Assigning FontFamily raises OnTypefacePropertyChanged again, so this method runs
            // once more with the substituted family before this call continues.
            FontFamily = SymbolEmojiFont;
        }

        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        // If the font cannot provide glyph data, _glyphTypeface becomes null and CheckGlyphRun
        // returns false, so the element measures as zero size and draws nothing.
        if (!typeface.TryGetGlyphTypeface(out var glyphTypeFace))
        {
            _glyphTypeface = null;
            return;
        }

        // Skips the work when neither the glyph typeface nor the font size changed. This also
        // makes the outer call return early after the nested call caused by the FontFamily
        // substitution.
        if (Equals(_glyphTypeface, glyphTypeFace) && _ellipsisFontSize.Equals(FontSize))
        {
            return;
        }

        _glyphTypeface = glyphTypeFace;

        double ellipsisTotalWidth;
        ushort[] ellipsisGlyphIndices;
        double[] ellipsisAdvanceWidths;

        if (glyphTypeFace.CharacterToGlyphMap.TryGetValue('…', out var ellipsisGlyphIndex))
        {
            // AdvanceWidths are in em units, so multiplying by FontSize gives device-independent
            // pixels; for example, an advance of 0.5 em at FontSize 20 is 10.
            ellipsisTotalWidth = glyphTypeFace.AdvanceWidths[ellipsisGlyphIndex] * FontSize;
            ellipsisGlyphIndices = [ellipsisGlyphIndex];
            ellipsisAdvanceWidths = [ellipsisTotalWidth];
        }
        else if (glyphTypeFace.CharacterToGlyphMap.TryGetValue('.', out var dotGlyphIndex))
        {
            var dotWidth = glyphTypeFace.AdvanceWidths[dotGlyphIndex] * FontSize;
            ellipsisGlyphIndices = [dotGlyphIndex, dotGlyphIndex, dotGlyphIndex];
            ellipsisAdvanceWidths = [dotWidth, dotWidth, dotWidth];
            ellipsisTotalWidth = dotWidth * 3;
        }
        else
        {
            // With no usable glyph the total width stays 0, and that turns trimming off in
            // CheckGlyphRun.
            ellipsisGlyphIndices = [];
            ellipsisAdvanceWidths = [];
            ellipsisTotalWidth = 0;
        }

        _ellipsisTotalWidth = ellipsisTotalWidth;
        _ellipsisAdvanceWidths = ellipsisAdvanceWidths;
        _ellipsisGlyphIndices = ellipsisGlyphIndices;
        _ellipsisFontSize = FontSize;
    }

    /// <summary>
    /// Used by the non-font properties. It only discards the cached run, because the typeface and
    /// ellipsis data stay valid.
    /// </summary>
    private static void OnDependencyPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Mark glyph run as dirty
        ((OutlinedTextBlock)o)._glyphRun = null;
    }

    /// <summary>
    /// The desired size is the widened outline's bounds, so it includes the stroke. Empty text or a
    /// missing typeface gives zero size. availableSize is not consulted, so width is limited only
    /// through MaxWidth.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        return CheckGlyphRun() ? _outline.Bounds.Size : new Size();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (!CheckGlyphRun())
        {
            return;
        }

        // Glyphs are laid out from a baseline origin of (0,0), so most of the outline has negative
        // Y. Translating by the bounds' top-left corner puts the outline at the element's origin,
        // matching the size from MeasureOverride.
        var transformedLocation = _outline.Bounds.Location;
        drawingContext.PushTransform(new TranslateTransform(-transformedLocation.X, -transformedLocation.Y));
        // The outline is drawn first and the glyphs over it, so the fill covers the inner half of
        // the widened stroke and only the outer part shows.
        drawingContext.DrawGeometry(Stroke, null, _outline);
        drawingContext.DrawGlyphRun(Fill, _glyphRun);
    }

    /// <summary>
    /// Returns true when a glyph run is available. It reuses the cached run while MaxWidth is
    /// unchanged; otherwise it builds glyph indices and widths from Text, trims them, and creates
    /// _glyphRun and _outline. Equals, unlike ==, also counts two NaN values as equal.
    /// </summary>
    private bool CheckGlyphRun()
    {
        if (_glyphRun != null && _glyphRunMaxWidth.Equals(MaxWidth))
        {
            return true;
        }

        // Any Text change has already set _glyphRun to null, so returning false here leaves
        // nothing stale to draw.
        if (string.IsNullOrEmpty(Text))
        {
            return false;
        }

        if (_glyphTypeface == null)
        {
            return false;
        }

        // Build character and index maps
        var glyphIndexes = new List<ushort>();
        var advanceWidths = new List<double>();

        var i = 0;
        var text = Text;
        // Walks the UTF-16 code units and turns each valid surrogate pair into one code point,
        // because the character map is keyed by code point. Characters outside the Basic
        // Multilingual Plane therefore map to a single glyph.
        while (i < text.Length)
        {
            int codepoint;
            var c = text[i];
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                // Surrogate pair
                codepoint = char.ConvertToUtf32(text, i);
                i += 2;
            }
            else if (char.IsSurrogate(c))
            {
                // Unpaired surrogate - use replacement character
                codepoint = 0xFFFD;
                i += 1;
            }
            else
            {
                // Normal character
                codepoint = c;
                i += 1;
            }

            // Each code point adds exactly one glyph and one width, so both lists stay the same
            // length, as trimming and the GlyphRun constructor require.
            if (_glyphTypeface.CharacterToGlyphMap.TryGetValue(codepoint, out var glyphIndex))
            {
                glyphIndexes.Add(glyphIndex);
                var width = _glyphTypeface.AdvanceWidths[glyphIndex] * FontSize;
                advanceWidths.Add(width);
            }
            else
            {
                // Use glyph 0 as fallback for missing glyphs
                glyphIndexes.Add(0);
                var width = _glyphTypeface.AdvanceWidths[0] * FontSize;
                advanceWidths.Add(width);
            }
        }

        // Calculate text width
        var textWidth = advanceWidths.Sum();

        // Handle text trimming if needed
        if (TextTrimming == TextTrimming.CharacterEllipsis &&
            !double.IsNaN(MaxWidth) &&
            MaxWidth > 0 &&
            textWidth > MaxWidth &&
            _ellipsisTotalWidth > 0)
        {
            // Calculate how many characters we need to remove
            var neededWidth = textWidth + _ellipsisTotalWidth - MaxWidth;
            // Trimming runs only for CharacterEllipsis, a positive MaxWidth that the text exceeds,
            // and an available ellipsis. Glyphs are dropped from the end until their widths cover
            // the overflow plus the ellipsis. For example, widths 10,10,10,10 (40) with MaxWidth
            // 30 and an ellipsis of 6 need 16, so two glyphs go (20) and 10,10,6 remain (26).
            var removedChars = 0;
            var removedWidth = 0d;

            // Remove characters from the end until we have enough space
            for (var j = advanceWidths.Count - 1; j >= 0 && removedWidth < neededWidth; j--)
            {
                removedWidth += advanceWidths[j];
                removedChars++;
            }

            // Keep only the characters that fit
            var keepCount = glyphIndexes.Count - removedChars;
            // If removing every glyph still does not cover the overflow, keepCount is 0 and only
            // the ellipsis remains, which can still be wider than MaxWidth.
            var trimmedGlyphs = new List<ushort>();
            var trimmedWidths = new List<double>();

            // Copy kept characters
            for (var j = 0; j < keepCount; j++)
            {
                trimmedGlyphs.Add(glyphIndexes[j]);
                trimmedWidths.Add(advanceWidths[j]);
            }

            // Add ellipsis
            for (var j = 0; j < _ellipsisGlyphIndices.Length; j++)
            {
                trimmedGlyphs.Add(_ellipsisGlyphIndices[j]);
                trimmedWidths.Add(_ellipsisAdvanceWidths[j]);
            }

            glyphIndexes = trimmedGlyphs;
            advanceWidths = trimmedWidths;
        }

        // Calculate baseline
        var glyphOrigin = new Point();
        // Recorded at build time so the cache check at the top of this method matches this
        // layout's MaxWidth. PixelsPerDip comes from the element's current DPI.
        _glyphRunMaxWidth = MaxWidth;

        // Create GlyphRun with full font size
        _glyphRun = new GlyphRun(_glyphTypeface,
            0, // bidiLevel
            false, // isSideways
            FontSize, // renderingEmSize
            (float)VisualTreeHelper.GetDpi(this).PixelsPerDip, // pixelsPerDip
            glyphIndexes, // glyphIndices
            glyphOrigin, // baselineOrigin
            advanceWidths, // advanceWidths
            null, // glyphOffsets
            null, // characters
            null, // deviceFontName
            null, // clusterMap
            null, // caretStops
            null); // language

        // The pen is twice StrokeThickness because widening spreads it evenly across each glyph
        // edge; a StrokeThickness of 1 gives a 2-unit pen and 1 unit outside the glyph.
        _outline = _glyphRun.BuildGeometry()
            .GetWidenedPathGeometry(new Pen(null, StrokeThickness * 2.0));

        return true;
    }
}
