/*
 * Calendar workspace that searches with date-range sorting and has no Sort button. While a single
 * day is open, back navigation closes that day instead of leaving the workspace.
 */
namespace Galsanex.ViewModel.Workspaces;

using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;

public class WorkspaceCalendarViewModel : WorkspaceSearchViewModel
{
    public WorkspaceCalendarViewModel(IWorkspaceHost host, ILogger logger)
        : base(WorkspaceType.Calendar, host, logger, true, defaultSortOption: SortOption.CustomDateRange)
    {
        // Sorting is fixed to the custom date range, so offering Sort would have no effect.
        ToolbarItems.Remove(WorkspaceToolbarItems.Sort);
    }

    private bool _isDayVisible;
    public bool IsDayVisible
    {
        get => _isDayVisible;
        set => SetProperty(ref _isDayVisible, value);
    }
    
    public override bool CanNavigateBack() => IsDayVisible;

    public override Task OnNavigateBack(BackNavigationArgs args)
    {
        if (IsDayVisible)
        {
            // Marking the args handled keeps the back press from going further.
            args.Handled = true;
            IsDayVisible = false;
        }
        
        return Task.CompletedTask;
    }
}
