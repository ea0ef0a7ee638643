/*
 * Folder actions for a database menu: navigation is synchronous, while renaming, moving and
 * deleting are asynchronous.
 */
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;

namespace Galsanex.ViewModel;

public interface IDatabaseMenuFolderHost
{
    void NavigateToFolder(MenuItem folder);

    Task RenameFolder(DatabaseMenuFolder folder);

    Task MoveFolder(DatabaseMenuFolder folder);

    Task DeleteFolder(DatabaseMenuFolder folder);
}
