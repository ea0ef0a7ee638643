/*
 * Details tab of a workspace that loads the host's record details the first time it is shown.
 * OnShow waits for any load already running and returns if details are already loaded. Otherwise
 * it starts a load, tracks it while IsBusy, and then decides whether to show the Add button. This
 * tab never takes back navigation.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceDetailsViewModel : WorkspaceTabViewModel
{
    /// <summary>
    /// Holds the load started by OnShow until it finishes, unless a newer load has replaced it.
    /// </summary>
    private Task? _lazyLoadTask;
    
    public WorkspaceDetailsViewModel(IWorkspaceHost host) : base(WorkspaceType.Details, host, GetToolbarOptions(host, WorkspaceType.Details))
    {
        ShowAddButton = false;
    }

    protected override async Task OnShow(bool isReshow)
    {
        if (!Host.RecordDetails.Loaded)
        {
            // A second show during loading waits on the same task instead of starting a duplicate
            // load.
            if (_lazyLoadTask is not null && IsBusy)
            {
                Logger.LogWarning("Details tab is already loading...");
                await _lazyLoadTask;
            }

            if (Host.RecordDetails.Loaded)
            {
                Logger.LogInformation("Details tab loaded previously");
                return;
            }

            IsBusy = true;
            Logger.LogInformation("Loading record details tab for {Origin}", Host.Origin);
            var loadTask = _lazyLoadTask = Host.RecordDetails.Load(new WorkspaceDetailsMessage(Host)
            {
                Type = Host.Message?.Type == ScreenRequestType.Replace ? ScreenRequestType.Replace : ScreenRequestType.Push
            });
            await loadTask;
            
            // The field is cleared only if it still points at this call's task.
            if (_lazyLoadTask == loadTask)
                _lazyLoadTask = null;
            IsBusy = false;

            if (Host.RecordDetails.HasLinkableRecords)
            {
                // Add is shown only if at least one linkable list can add relationships and every
                // entry is a RelatedListViewModel.
                if (Host.RecordDetails.LinkableRecords.Any(l => l.CanAddRelationships)
                    && Host.RecordDetails.LinkableRecords.All(l => l is RelatedListViewModel)) // no empty lists
                {
                    ShowAddButton = true;
                }
            }
        }
    }

    public override bool CanNavigateBack() // handle each individual workspace button manually
        => false;

    public override Task OnNavigateBack(BackNavigationArgs args) => Task.CompletedTask;
}
