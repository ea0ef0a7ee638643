/*
 * Hides any workspace message that is a ScreenChangeMessage, and returns a completed task for all
 * others.
 */
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Workspaces;

public static class WorkspaceMessageExtensions
{
    public static Task TryHide(this IWorkspaceMessage msg)
    {
        return msg is ScreenChangeMessage scm
            ? scm.TryHide()
            : Task.CompletedTask;
    }
}
