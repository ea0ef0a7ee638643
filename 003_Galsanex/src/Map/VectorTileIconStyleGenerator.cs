/*
 * Renders a transparent 128x64 preview of a feature style and returns it as PNG bytes.
 * GenerateIconStyle picks the drawing from the style's target geometry: a horizontal stroked line,
 * a pentagon from CreatePolygonPath that is filled and then outlined, or a stroked circle sized by
 * the point size. A geometry matching no case leaves the bitmap blank, and it is still encoded.
 * Colors come from the style's color string through SKColor.Parse.
 */
using System;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using SkiaSharp;

namespace Galsanex.Map;

/// <summary>
/// Provides methods to generate an icon-style information using SkiaSharp.
/// </summary>
public class VectorTileIconStyleGenerator
{
    /// <summary>
    /// Generates an image to preview the given style using SkiaSharp.
    /// </summary>
    /// <param name = "style">The style to generate an icon for.</param>
    /// <returns>A byte array containing the image data.</returns>
    public static byte[] GenerateIconStyle(ReferenceLayerFeatureStyle style)
    {
        using var bitmap = new SKBitmap(128, 64, isOpaque: false); // Create bitmap with requested size
        using var canvas = new SKCanvas(bitmap);

        switch (style.TargetGeometry)
        {
            case ReferenceLayerFeatureStyle.Geometry.Line:

                using (var strokePaint = new SKPaint
                       {
                           Color = SKColor.Parse(style.Color),
                           StrokeWidth = (float)(style.StrokeWidth ?? 1),
                           Style = SKPaintStyle.Stroke
                       })
                {
                    // A null StrokeStyle passes the enum's default value, and a null effect leaves
                    // the line solid.
                    var pathEffect = VectorTileHandler.GetPathEffectForStrokeStyle(style.StrokeStyle.GetValueOrDefault());
                    if (pathEffect != null)
                    {
                        strokePaint.PathEffect = pathEffect;
                    }

                    canvas.DrawLine(new SKPoint(20, 32), new SKPoint(108, 32), strokePaint); // Draw horizontal line with stroke
                }

                break;
            case ReferenceLayerFeatureStyle.Geometry.Polygon:

                using (var strokePaint = new SKPaint
                       {
                           IsAntialias = true, StrokeWidth = 4, Style = SKPaintStyle.StrokeAndFill, Color = SKColor.Parse(VectorTileColorUtilities.GetColorWithTransparency(style.Color, style.FillOpacity ?? 0.5))
                       })
                using (var strokePen = new SKPaint
                       {
                           IsAntialias = true,
                           StrokeWidth = 4,
                           Style = SKPaintStyle.Stroke,
                           Color = SKColor.Parse(style.Color)
                       })
                {
                    var path = CreatePolygonPath();

                    // The fill is drawn before the opaque outline, so the translucent fill cannot
                    // tint the full-color edge.
                    canvas.DrawPath(path, strokePaint);
                    canvas.DrawPath(path, strokePen);
                }

                break;
            case ReferenceLayerFeatureStyle.Geometry.Point:

                using (var strokePaint = new SKPaint
                       {
                           IsAntialias = true,
                           StrokeWidth = 3f + (float)((style.PointSize ?? 1) / 10.0),
                           Style = SKPaintStyle.Stroke,
                           Color = SKColor.Parse(style.Color)
                       })
                {
                    // The radius scales the point size by the 64-pixel height over 512: a point
                    // size of 10 gives 10 * 64 * 4 / 512 = 5 pixels, with a stroke width of 3 + 10
                    // / 10 = 4.
                    canvas.DrawCircle(64, 32, (float)((style.PointSize ?? 1) * bitmap.Height * 4.0 / 512.0), strokePaint);
                }

                break;
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static SKPath CreatePolygonPath()
    {
        float width = 128;
        float height = 64;
        float centerX = width / 2;
        float centerY = height / 2;
        // With a radius of min(128, 64) / 2 - 5 = 27, the shape spans 54 pixels and keeps room for
        // half of the 4-pixel stroke.
        float radius = Math.Min(width, height) / 2 - 5; // Padding for visibility
        int sides = 5; // Pentagon shape
        var path = new SKPath();

        for (int i = 0; i < sides; i++)
        {
            // The minus pi/2 offset puts the first vertex straight up on screen, because y grows
            // downward, at (64, 5). Later vertices follow every 72 degrees.
            float angle = i * (float)(2 * Math.PI / sides) - (float)Math.PI / 2; // Adjusting angle to point upwards
            float x = centerX + radius * (float)Math.Cos(angle);
            float y = centerY + radius * (float)Math.Sin(angle);

            if (i == 0)
            {
                path.MoveTo(x, y);
            }
            else
            {
                path.LineTo(x, y);
            }
        }

        // Closing joins the fifth vertex back to the first, so the outline has no gap.
        path.Close();
        return path;
    }
}
