using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using DynamicData;

using Microsoft.Extensions.Logging;
using Galsanex.Storage.Model.Query;
namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceTodoViewModel : WorkspaceSearchViewModel
{
    public WorkspaceTodoViewModel(IWorkspaceHost host, ILogger logger)
    : base(WorkspaceType.Todo, host, logger, false, null, SortOption.Updated, false){}

    protected override void OnPreviewSearch(object? sender, PreviewSearchArgs e)
    {
        // The with expression replaces any sort, direction or completion filter already on the
        // query before the base handler sees it.
        e.Query = e.Query with { SortOption = SortOption.Updated, Descending = false, IsComplete = false, IsTask = true };
        base.OnPreviewSearch(sender, e);
    }
}
