namespace Galsanex.Wpf.Services;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;


using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Galsanex.Services;

internal class ThumbnailService : IThumbnailService
{
    private const int ExifOrientationID = 0x0112;

    private static readonly string[] ValidExtensions =
    [
        "bmp",
        "gif",
        "jpeg",
        "jpg",
        "png"
    ];

    private const int MaxDesktopThumbnailSize = 128;

    public bool CanCreateThumbnail(string extension)
    {
        // Accepts the extension with or without a leading dot and in any case, so ".JPG" and "jpg"
        // both match.
        var cleanExt = extension.StartsWith(".") ? extension.Substring(1) : extension;
        return ValidExtensions.Contains(cleanExt.ToLower());
    }
    public Task CreateThumbnail(string inputFilePath, Stream outputStream, int width, int height)
    {
        // Desktop views of the files list are smaller thumbnails
        width = Math.Min(width, MaxDesktopThumbnailSize);
        // Both sides are capped separately, so a 300x200 request becomes 128x128.
        height = Math.Min(height, MaxDesktopThumbnailSize);

        using var img = Image.FromFile(inputFilePath);
        try
        {
            // A bad EXIF orientation tag is logged and ignored, and the thumbnail is still drawn
            // unrotated.
            ExifRotate(img);
        }
        catch (Exception ex)
        {
            App.Logger.LogError(ex, ex.Message);
        }
        // The output always has the requested (capped) size. The image is letterboxed inside it on
        // a transparent background, so PNG keeps the empty margins clear.
        using var bitmap = new Bitmap(width, height);
        var graph = Graphics.FromImage(bitmap);
        graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Clear image with transparent background
        graph.Clear(Color.Transparent);

        // Measured after the EXIF rotation, so a rotated portrait photo is fitted by its upright
        // shape.
        var imageAspect = (float)img.Width / img.Height;
        float newWidth, newHeight;
        // Fits the side that limits the scale. A 400x200 image in 128x128 gives 128x64 drawn at y=32. A square
        // image takes the else branch and fills the box.
        if (imageAspect > (float)width / height)
        {
            newWidth = width;
            newHeight = width / imageAspect;
        }
        else
        {
            newHeight = height;
            newWidth = height * imageAspect;
        }

        graph.DrawImage(img, new Rectangle(((int)(width - newWidth) / 2), ((int)(height - newHeight) / 2), ((int)newWidth), ((int)newHeight)),
            new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);

        bitmap.Save(outputStream, ImageFormat.Png);
        return Task.CompletedTask;
    }

    /// <summary>Rotate the image as determined by the EXIF image. If there is no proper EXIF image or the EXIF image data has
    /// been stripped from the image then it is returned unchanged.</summary>
    public static void ExifRotate(Image img)
    {
        if (!img.PropertyIdList.Contains(ExifOrientationID))
            return;

        var prop = img.GetPropertyItem(ExifOrientationID);
        // The tag is read as a little-endian 16-bit value from the first two bytes.
        int val = BitConverter.ToUInt16(prop.Value, 0);
        var rotFlipType = RotateFlipType.RotateNoneFlipNone;

        if (val == 3 || val == 4)
            rotFlipType = RotateFlipType.Rotate180FlipNone;
        else if (val == 5 || val == 6)
            rotFlipType = RotateFlipType.Rotate90FlipNone;
        else if (val == 7 || val == 8)
            rotFlipType = RotateFlipType.Rotate270FlipNone;

        // The mirrored orientations 2, 4, 5 and 7 add a horizontal flip on top of the rotation
        // chosen above.
        if (val == 2 || val == 4 || val == 5 || val == 7)
            rotFlipType |= RotateFlipType.RotateNoneFlipX;

        if (rotFlipType != RotateFlipType.RotateNoneFlipNone)
            img.RotateFlip(rotFlipType);
    }
}
