using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Services;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Galsanex.ViewModel.Map;

[ScreenMessage]
public class MapLayerSelectorMessage : ScreenChangeMessage<MapLayerSelectorViewModel>, IMapLayerSelectorMessage
{
    private NameValueCollection _query;

    /// <summary>
    /// The route name is fixed; a navigation URI must use this name to reach this screen.
    /// </summary>
    public string RouteName { get; } = "MapLayerSelector";

    public MapLayerSelectorMessage(ISelectableLayerMapViewModel map)
        : base(map.ViewContext)
    {
        Map = map;
        // A map-created message always requests a transition; the URI constructor leaves the base
        // default.
        Type = ScreenRequestType.Transition;
    }

    public ISelectableLayerMapViewModel Map { get; }

    IMapLayerSelectorViewModel IMapLayerSelectorMessage.ViewModel
    {
        get { return ViewModel; }
    }

    public bool HideRecordTypes { get; set; }

    /// <summary>
    /// The URI path builds a message with no Map, so Map is null on that path.
    /// </summary>
    private MapLayerSelectorMessage(Uri uri)
        : base(uri)
    {
    }

    public static MapLayerSelectorMessage Create(Uri uri)
    {
        return new MapLayerSelectorMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Decode values now
        NameValueCollection nameValueCollection = new NameValueCollection();
        foreach (KeyValuePair<string, string> item in parameters)
        {
            // Each value is URL-decoded once here; for example "a%20b" becomes "a b".
            // NameValueCollection keeps repeated keys as a list.
            nameValueCollection.Add(item.Key, System.Net.WebUtility.UrlDecode(item.Value));
        }

        // We decode the values here so we don't need to in the viewmodel
        _query = nameValueCollection;

        // Invoke legacy handler
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Invoke legacy handler
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Because we use a FormPresenter we need to let the view show before applying parameters
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // The query is cleared so a reshow does not apply the same parameters twice.
        _query = null;

        // Invoke new view model handler
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Invoke new view model handler
        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        // Invoke legacy handler
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <summary>
    /// ViewModel can be null if the screen goes away before it was created; both handlers guard
    /// this.
    /// </summary>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // Invoke new view model handler
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        // Invoke legacy handler
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        // Invoke new view model handler, stopping the routing from happening if it cancels
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                // When the view model cancels, the legacy handler is skipped, so the route stays
                // as it is.
                return;
            }
        }

        // Invoke legacy handler
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
