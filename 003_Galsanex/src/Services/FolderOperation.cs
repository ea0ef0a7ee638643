/*
 * The three folder actions, Move (0), Rename and Delete, which match IProjectFolderManager's
 * methods.
 */
namespace Galsanex.Services;
public enum FolderOperation
{
    Move,
    Rename,
    Delete
}
