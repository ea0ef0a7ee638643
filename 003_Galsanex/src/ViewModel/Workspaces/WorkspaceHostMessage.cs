using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Workspaces;

/// <summary>
/// Message for showing the workspace host screen.
/// </summary>
[ScreenMessage]
public class WorkspaceHostMessage : ScreenChangeMessage<WorkspaceHostViewModel>, IWorkspaceMessage, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "WorkspaceHost";

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspaceHostMessage"/> class.
    /// </summary>
    /// <param name="origin">The origin record of the workspace.</param>
    /// <param name="workspaces">The workspaces to show.</param>
    public WorkspaceHostMessage(Record origin, params WorkspaceType[] workspaces)
        : base(ViewContext.None)
    {
        // An empty or null list becomes a single default WorkspaceType value. This way Workspaces
        // is never empty for the view model.
        if (workspaces is null || workspaces.Length == 0)
        {
            workspaces = new WorkspaceType[1];
        }

        Origin = origin;
        Workspaces = workspaces;
    }

    /// <summary>
    /// Gets or sets the set of record types whose navigation points are selectable in the form view,
    /// overriding the per-workspace UI configuration.
    /// </summary>
    public ICollection<RecordType>? DefaultFormFilters { get; set; }

    /// <summary>
    /// Gets or sets the workspace type to show on first appearance.
    /// When set, the workspace opens directly to this workspace instead of the default.
    /// </summary>
    public WorkspaceType? DefaultWorkspace { get; set; }

    /// <summary>
    /// Gets the origin record of the workspace.
    /// </summary>
    public Record Origin { get; }

    /// <summary>
    /// Gets the workspaces to show.
    /// </summary>
    public WorkspaceType[] Workspaces { get; }

    /// <summary>
    /// Used for routed navigation. Origin and Workspaces are not set on this path, and the route's
    /// query parameters arrive later through ApplyQueryAttributes.
    /// </summary>
    private WorkspaceHostMessage(Uri uri)
        : base(uri)
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="WorkspaceHostMessage"/> class from a URI.
    /// </summary>
    /// <param name="uri">The URI to create the message from.</param>
    /// <returns>The created message.</returns>
    public static WorkspaceHostMessage Create(Uri uri) => new WorkspaceHostMessage(uri);

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded before they are stored. A key repeated in the parameters gains a
        // second value in the collection rather than replacing the first.
        var nvc = new NameValueCollection();

        foreach (var item in parameters)
        {
            nvc.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        // The query is kept because ViewModel may not exist yet when the route parameters arrive.
        // It is applied again in OnAppearing.
        _query = nvc;

        HandleQueryParameters(nvc);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // The query is applied after base.OnAppearing so that ViewModel is attached. Clearing it
        // afterwards stops a reshow from applying the same parameters again.
        if (_query is not null)
        {
            // Only apply on first appearance.
            ViewModel!.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // ViewModel can be null if the screen is torn down before a view model is attached.
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // When the view model cancels, the base disappearing step is skipped, so the screen
            // stays shown.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
