/*
 * Collects the messages GDAL reports through a native error callback and keeps them in order as
 * level-and-text pairs, dropping known noise. Callers push HandleError as GDAL's handler and read
 * Errors once the GDAL work is done.
 */
using System.Runtime.InteropServices;
using OSGeo.GDAL;

namespace Galsanex.Wpf.Services.GDAL;

public record GdalError(CPLErr Level, string Message);

public class GDalErrorHandler
{
    public void HandleError(int errClass, int errorNo, IntPtr msg)
    {
        var errorMsg = Marshal.PtrToStringAnsi(msg)!;
        var level = (CPLErr)errClass;
        // Any message containing one of these fragments is dropped, whatever its level, because
        // the match is a case-sensitive substring test.
        if (_ignoredErrors.Any(x => errorMsg.Contains(x)))
        {
            return;
        }

        Errors.Add(new GdalError(level, errorMsg));
    }

    private readonly string[] _ignoredErrors =
    [
        "2050",
        "Cannot find min and max zoom_level",
        "Non closed ring detected",
        "received an unexpected geometry",
        "All polygons will be contained in a multipolygon",
        "invalid winding order",
        "Point outside of projection domain",
        "geometry column 'attachments' of type 'JSON' ignored",
        "Field format 'JSON' not supported",
        "successfully parsed"
    ];

    public List<GdalError> Errors = [];
}
