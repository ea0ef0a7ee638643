/*
 * Lists the actions a workspace toolbar can offer.
 */
namespace Galsanex.ViewModel.Workspaces;

public enum WorkspaceToolbarItems
{
    Search,
    Export,
    Edit,
    Delete,
    Filter,
    Layers,
    Sort,
    Columns,
    Sync,
    Import,
    ProjectEditor,
    ManageGps
}
