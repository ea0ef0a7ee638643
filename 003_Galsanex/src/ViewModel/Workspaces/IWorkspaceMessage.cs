using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.Mvvm;

namespace Galsanex.ViewModel.Workspaces;

/// <summary>
/// Request to show a workspace screen. Show runs it asynchronously.
/// </summary>
public interface IWorkspaceMessage
{
    /// <summary>
    /// Null when there is no origin record.
    /// </summary>
    Record? Origin { get; }
    
    ICollection<RecordType>? DefaultFormFilters { get; set; }

    WorkspaceType? DefaultWorkspace { get; set; }

    WorkspaceType[] Workspaces { get; }

    ScreenRequestType Type { get; }

    /// <summary>
    /// Reports whether this request shows a screen again.
    /// </summary>
    bool IsReshow { get; }

    Task Show();
}
