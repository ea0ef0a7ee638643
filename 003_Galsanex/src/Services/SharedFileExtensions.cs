/*
 * Extension helpers that test a SharedFile against FilePickerFilter entries. The extension checks
 * use the file's FileName and the type checks use its Mime value, and each one delegates the
 * actual matching to FilePickerFilter.
 */
using DorneBex.Core.IO;

namespace Galsanex.Services;

public static class SharedFileExtensions
{
    public static bool MatchesAnyExtension(this SharedFile sharedFile, params FilePickerFilter[] filters)
    {
        return FilePickerFilter.MatchesAnyExtension(sharedFile.FileName, filters);
    }

    public static bool MatchesExtension(this SharedFile sharedFile, FilePickerFilter filter)
    {
        return filter.MatchesExtension(sharedFile.FileName);
    }

    public static bool MatchesAnyType(this SharedFile sharedFile, params FilePickerFilter[] filters)
    {
        return FilePickerFilter.MatchesAnyType(sharedFile.Mime, filters);
    }

    public static bool MatchesType(this SharedFile sharedFile, FilePickerFilter filter)
    {
        return filter.MatchesType(sharedFile.Mime);
    }
}
