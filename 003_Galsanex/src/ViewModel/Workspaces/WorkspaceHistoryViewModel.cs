using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Workspaces;

using Galsanex.Storage.Model.MetaData;

public class WorkspaceHistoryViewModel : WorkspaceSearchViewModel
{
    private bool _hideCompletedByDefault = false;
    public WorkspaceHistoryViewModel(IWorkspaceHost host, ILogger logger)
        : base(WorkspaceType.History, host, logger, true, defaultSortOption: SortOption.CustomDateRange)
    {
        SearchViewModel.CanSort = false;
        SearchViewModel.CanShowColumnSelector = false;
        SearchViewModel.FilterOptions.HideCompletedFilter.IsVisible = true;
    }
    
    protected override async Task OnShow(bool isReshow)
    {
        // Hide-completed is selected by default only once per view model, on a replace-type
        // message, so later user changes are not overridden on each reshow.
        if (Host.Message?.Type == ScreenRequestType.Replace // this is a view/close button message to the workspace
            && !_hideCompletedByDefault)
        {
            await SearchViewModel.FilterOptions.HideCompletedFilter.SetIsSelected(true, SelectionChangeSource.Self, SearchViewModel.FilterOptions.HideCompletedFilter);
            _hideCompletedByDefault = true;
        }
        
        await base.OnShow(isReshow);
    }

    protected override void OnPreviewSearch(object sender, PreviewSearchArgs e)
    {
        var q = e.Query;

        // Subsections are excluded only for standalone history with no origin record.
        if (Origin is null)
        {
            // Default filter is to not include history of subsections, but this is made an option
            // when looking at a standalone history:
            q = q with { ExcludeSubsections = true };
        }

        // Caps the end date at 23:00 today; e.g. a null or future end date becomes today at 23:00,
        // so future-dated entries are excluded.
        var end = DateTime.Now.Date.AddHours(23);
        
        q = q with
        {
            // We enforce our own sorting options for history, sorted descending by date:
            SortOption = SortOption.CustomDateRange,
            Descending = true
        };

        if (q.EndDate == null || q.EndDate > end)
            q = q with { EndDate = end };
        
        e.Query = q;
        
        base.OnPreviewSearch(sender, e);
    }
}
