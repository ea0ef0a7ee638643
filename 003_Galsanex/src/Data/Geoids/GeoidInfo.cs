using System.Diagnostics;
using System.IO;
using DorneBex.Gis; using Galsanex.ViewModel;

namespace Galsanex.Data.Geoids;

/// <summary>
/// The debugger shows only the geoid's name, rather than every bounds field.
/// </summary>
[DebuggerDisplay("{" + nameof(Name) + "}")]
public struct GeoidInfo
{
    public string Name { get; set; }

    public string? Format { get; set; }

    public string? LocalFilePath { get; set; }

    public string? Url { get; set; }

    /// <summary>
    /// The latitude and longitude limits together describe the area the geoid model covers.
    /// </summary>
    public double LatitudeMin { get; set; }

    public double LatitudeMax { get; set; }

    public double LongitudeMin { get; set; }

    public double LongitudeMax { get; set; }

    /// <summary>
    /// The size of the file that contains the data.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// The file name without its path.
    /// </summary>
    public string FileName
    {
        // A local path wins over the URL; when both are null, the Uri constructor throws.
        get =>
            Path.GetFileName(LocalFilePath ?? new System.Uri(this.Url).AbsolutePath);
    }

    /// <summary>
    /// The file name without its path nor extension.
    /// </summary>
    public string FileNameWithoutExtension
    {
        // Same fallback as FileName: a URL such as one ending in "/grids/a.gtx" gives "a".
        get =>
            Path.GetFileNameWithoutExtension(LocalFilePath ?? new System.Uri(this.Url).AbsolutePath);
    }
}
