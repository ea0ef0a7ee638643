/*
 * Requests and drives the screen for map rotation options. It can be built from a map, as a Show
 * request, or from a route URI through Create. Query parameters are URL-decoded, handled at once
 * and also kept until the screen appears, when they are passed to the view model once. The
 * lifecycle overrides forward each stage to the view model, which can cancel disappearing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Map;

[ScreenMessage]
public class MapRotateOptionsMessage : ScreenChangeMessage<MapRotateOptionsViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    /// <summary>
    /// Map is set only by the map constructor; a message built from a URI leaves it null.
    /// </summary>
    public IMapViewModel Map { get; }

    public string RouteName { get; } = "MapRotateOptions";

    public MapRotateOptionsMessage(IMapViewModel map) : base(ViewContext.None)
    {
        Map = map;
        Type = ScreenRequestType.Show;
    }

    private MapRotateOptionsMessage(Uri uri) : base(uri) { }

    public static MapRotateOptionsMessage Create(Uri uri) => new MapRotateOptionsMessage(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var parameter in parameters)
        {
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        // The query is kept because the view model may not exist yet when parameters arrive;
        // OnAppearing delivers it.
        _query = nameValueCollection;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
        
        // Cleared so that a later reshow does not apply the same query again.
        _query = null;
        
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is told before the base class, the reverse of the order in OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel set by the view model stops the base class from running its disappearing
            // step.
            if (cancelEventArgs.Cancel)
                return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        _ = cancelEventArgs.Cancel;
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
