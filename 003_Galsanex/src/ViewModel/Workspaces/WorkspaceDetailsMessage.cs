/*
 * Push request for a record details screen that carries the workspace host it came from.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceDetailsMessage : RecordDetailsScreenMessage
{
    /// <summary>
    /// host.Origin must be set, because its Record becomes the details target.
    /// </summary>
    public WorkspaceDetailsMessage(IWorkspaceHost host) : base(host.Origin!.Record)
    {
        Host = host;
        Type = ScreenRequestType.Push;
    }

    public IWorkspaceHost Host { get; }
}
