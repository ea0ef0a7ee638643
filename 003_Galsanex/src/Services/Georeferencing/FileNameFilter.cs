using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;

namespace Galsanex.Services.Georeferencing;

/// <summary>
/// Zip scan filter that takes a layer file and its sidecar files: every file whose name is the
/// base name followed by an extension ("map.tif", "map.tfw", "map.tif.aux.xml").
/// </summary>
public class FileNameFilter : IScanFilter
{
    private readonly string _baseName;

    public FileNameFilter(string baseName)
    {
        _baseName = baseName;
    }

    public bool IsMatch(string name)
    {
        string fileName = Path.GetFileName(name);
        return string.Equals(Path.GetFileNameWithoutExtension(fileName), _baseName, StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith(_baseName + ".", StringComparison.OrdinalIgnoreCase);
    }
}
