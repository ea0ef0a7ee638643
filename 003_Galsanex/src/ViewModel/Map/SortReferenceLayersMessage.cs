/*
 * Carries the list of offline layers to the layer-sorting screen and passes that screen's
 * lifecycle events and route query parameters on to its view model. The message is built either
 * directly from a layer list, marked as a new screen request, or through Create from a route Uri,
 * in which case Layers starts empty. Query parameters applied before the screen appears are kept
 * in _query, handed to the view model once in OnAppearing, then dropped. The lifecycle overrides
 * fix whether the view model or the base runs first, and a cancel set by the view model while
 * disappearing skips the base step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Represents a request to the <see cref="SortReferenceLayersViewModel"/> to be shown.
/// </summary>
[ScreenMessage]
public class SortReferenceLayersMessage : ScreenChangeMessage<SortReferenceLayersViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the query parameters from ApplyQueryAttributes until the next OnAppearing hands them
    /// to the view model; null means there is nothing to pass on.
    /// </summary>
    private NameValueCollection _query;

    /// <inheritdoc />
    public string RouteName { get; } = "SortReferenceLayers";

    /// <summary>
    /// Initializes a new instance of the <see cref="SortReferenceLayersMessage"/>
    /// class.
    /// </summary>
    public SortReferenceLayersMessage(List<OfflineLayerOption> layers)
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.New;
        Layers = layers;
    }

    public List<OfflineLayerOption> Layers { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="SortReferenceLayersMessage"/>
    /// class.
    /// </summary>
    private SortReferenceLayersMessage(Uri uri)
        : base(uri)
    {
        // A screen reached by route gets no layers from a caller, so the list is empty rather than
        // null.
        Layers = new List<OfflineLayerOption>();
    }

    /// <summary>
    /// Creates <see cref="SortReferenceLayersMessage"/> class.
    /// </summary>
    public static SortReferenceLayersMessage Create(Uri uri)
    {
        return new SortReferenceLayersMessage(uri);
    }

    /// <summary>
    /// Applies attributes of a url within the route to the class.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var urlQuery = new NameValueCollection();
        foreach (var param in parameters)
        {
            // Values are URL-decoded before they are stored, so a value such as "a%20b" arrives as
            // "a b".
            urlQuery.Add(param.Key, WebUtility.UrlDecode(param.Value));
        }
        _query = urlQuery;

        HandleQueryParameters(urlQuery);
    }

    protected sealed override async Task OnAppearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            // Passes the stored parameters to the view model; a view model that was already set
            // during ApplyQueryAttributes receives them a second time.
            ViewModel.HandleQueryParameters(_query);
        }
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // Unlike appearing, the view model runs before the base here, and the same order is used
        // for the disappear steps.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(
                    IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            // The view model can stop the screen from leaving by setting Cancel, in which case the
            // base disappearing step is skipped.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow,
            cancelEventArgs)
            .ConfigureAwait(false);
        if (cancelEventArgs.Cancel)
        {
            return;
        }
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
