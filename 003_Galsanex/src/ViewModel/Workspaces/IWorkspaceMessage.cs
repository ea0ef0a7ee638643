/*
 * Carries a request to show workspaces: the origin record, available workspaces, an optional
 * default workspace and form filters, the request type and a reshow flag. The request is shown
 * through Show.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Workspaces;

public interface IWorkspaceMessage
{
    Record? Origin { get; }
    
    ICollection<RecordType>? DefaultFormFilters { get; set; }

    WorkspaceType? DefaultWorkspace { get; set; }

    WorkspaceType[] Workspaces { get; }

    ScreenRequestType Type { get; }

    bool IsReshow { get; }

    Task Show();
}
