/*
 * Three user pickers, for a file, a directory and an output file. Every result is nullable, so
 * callers must handle null, and the params filters may be left empty.
 */
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace Galsanex.Services;

public interface IFilePickerService
{
    Task<FilePath?> PickFile(string pickerTitle, params FilePickerFilter[] filters);
    Task<DirectoryPath?> SelectDirectory(string suggestedDirectoryName);
    Task<FilePath?> SelectOutputFile(string suggestedFileName, params FilePickerFilter[] filters);
}
