using BitMiracle.LibTiff.Classic;

namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Handles registration of custom descriptors for GeoTIFF tags.
/// </summary>
internal static class GeoTiffTagRegistration
{
    /// <summary>
    /// The tag 33550 containing pixel scale coefficients.
    /// </summary>
    internal const TiffTag ModelPixelScaleTag = (TiffTag)33550;

    /// <summary>
    /// The tag 33922 containing model tie points.
    /// </summary>
    internal const TiffTag ModelTiePointTag = (TiffTag)33922;

    /// <summary>
    /// The tag 34735 containing GeoKeys.
    /// </summary>
    internal const TiffTag GeoKeyDirectoryTag = (TiffTag)34735;

    /// <summary>
    /// One lock guards both the flag and the saved parent extender, so two threads cannot each
    /// chain the extender.
    /// </summary>
    private static readonly object Lock = new();

    private static bool _registered;
    private static Tiff.TiffExtendProc? _parentExtender;

    /// <summary>
    /// Thread-safely registers GeoTIFF tags in LibTiff.Net.
    /// </summary>
    public static void EnsureRegistered()
    {
        lock (Lock)
        {
            if (_registered)
            {
                return;
            }

            // SetTagExtender returns the previous extender; keeping it lets TagExtender chain to
            // it instead of dropping another registration.
            _parentExtender = Tiff.SetTagExtender(TagExtender);
            // Set only after the extender is installed, so a repeat call never installs it twice
            // and chains to itself.
            _registered = true;
        }
    }

    /// <summary>
    /// The tag extend procedure for registering GeoTIFF extensions.
    /// </summary>
    /// <param name="tiff">The tiff handle to register extensions for (not a file path).</param>
    private static void TagExtender(Tiff tiff)
    {
        TiffFieldInfo[] tiffFields =
        [
            new(
                ModelPixelScaleTag,
                readCount: 3,
                writeCount: 3,
                type: TiffType.DOUBLE,
                bit: 65,
                okToChange: true,
                passCount: false,
                name: nameof(ModelPixelScaleTag)),
            new(
                ModelTiePointTag,
                readCount: TiffFieldInfo.Variable,
                writeCount: TiffFieldInfo.Variable,
                type: TiffType.DOUBLE,
                bit: 65,
                okToChange: true,
                passCount: true,
                name: nameof(ModelTiePointTag)),
            new(
                GeoKeyDirectoryTag,
                readCount: TiffFieldInfo.Variable,
                writeCount: TiffFieldInfo.Variable,
                type: TiffType.SHORT,
                bit: 65,
                okToChange: true,
                passCount: true,
                name: nameof(GeoKeyDirectoryTag)),
        ];

        // Merged into each Tiff handle as it opens so the GeoTIFF tags are read with the declared
        // types and counts.
        tiff.MergeFieldInfo(tiffFields, tiffFields.Length);

        // The parent runs after this merge, so any extender registered earlier still gets its tags
        // on every handle.
        _parentExtender?.Invoke(tiff);
    }
}
