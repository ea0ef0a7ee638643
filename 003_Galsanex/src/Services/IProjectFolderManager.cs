/*
 * Deletes, moves or renames a project folder by path; each call is awaited.
 */
using System.Threading.Tasks;

namespace Galsanex.Services;

public interface IProjectFolderManager
{
    Task DeleteFolder(string folderPath);

    Task MoveFolder(string oldPath, string updatedPath);

    Task RenameFolder(string oldPath, string updatedPath);
}
