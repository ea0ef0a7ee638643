using System.ComponentModel;

namespace Galsanex.ViewModel.Workspaces;

/// <summary>
/// This exists so we don't have to have ObservableMarkupObject stuff all over our modules.
/// </summary>
public interface ISelectableWorkspace : INotifyPropertyChanged
{
    /// <summary>
    /// Changes go through SetCurrentWorkspace, since there is no setter here.
    /// </summary>
    WorkspaceTypeViewModel CurrentWorkspace { get; }
    int WorkspaceCount { get; }
    /// <summary>
    /// Switches the workspace asynchronously.
    /// </summary>
    Task SetCurrentWorkspace(WorkspaceTypeViewModel workspace);
}
