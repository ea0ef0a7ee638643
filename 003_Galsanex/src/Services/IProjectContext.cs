/*
 * Begins importing the given file through this project context.
 */
using System.Threading.Tasks;
using DorneBex.Core.IO;

namespace Galsanex.Services;

public interface IProjectContext
{
    Task StartImport(FilePath filePath);
}
