/*
 * Routable request that opens the workspace host dialog for an optional origin record and a set of
 * workspace types. It is either built in code or created from a URI. Routed query parameters are
 * URL-decoded, applied to the message at once, and held until OnAppearing, when the view model
 * exists to receive them. The lifecycle overrides forward appearing, appeared, disappearing and
 * disappeared to the view model, and the view model can cancel disappearing before the base runs.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Workspaces;

[ScreenMessage]
public class WorkspaceHostDialogMessage : ScreenChangeMessage<WorkspaceHostDialogViewModel>, IWorkspaceMessage
    , IRoutableScreenRequest
{
    /// <summary>
    /// The decoded query is kept only between ApplyQueryAttributes and the next OnAppearing.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "WorkspaceHostDialog";

    public WorkspaceHostDialogMessage(Record? origin, params WorkspaceType[] workspaces) : base(ViewContext.None)
    {
        Type = ScreenRequestType.Replace;
        
        // A null or empty list falls back to a single default(WorkspaceType), so this constructor
        // never leaves Workspaces empty.
        if (workspaces is null || workspaces.Length == 0)
            workspaces = [default(WorkspaceType)];
        
        Origin = origin;
        Workspaces = workspaces;
    }

    public ScreenChangeMessage? BackMessage { get; set; }
    public ICollection<RecordType>? DefaultFormFilters { get; set; }
    public WorkspaceType? DefaultWorkspace { get; set; }
    public Record? Origin { get; }
    public WorkspaceType[] Workspaces { get; }

    private WorkspaceHostDialogMessage(Uri uri) : base(uri) { }
    
    /// <summary>
    /// Factory for route-based creation, because the URI constructor is private.
    /// </summary>
    public static WorkspaceHostDialogMessage Create(Uri uri)
    {
        return new WorkspaceHostDialogMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new NameValueCollection();

        foreach (var p in parameters)
            nvc.Add(p.Key, WebUtility.UrlDecode(p.Value));

        _query = nvc;
        HandleQueryParameters(nvc);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // After base.OnAppearing the view model is available, so the stored query is handed over
        // once and then dropped.
        if (_query is not null)
            ViewModel.HandleQueryParameters(_query);

        _query = null;
        
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Unlike appearing, the view model is told before the base on appeared.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            
            // When the view model cancels, the base disappearing step is skipped and the screen
            // stays.
            if (cancelEventArgs.Cancel)
                return;
        }
        
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // During ApplyQueryAttributes the view model may not exist yet, which is why the query is
        // replayed in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
