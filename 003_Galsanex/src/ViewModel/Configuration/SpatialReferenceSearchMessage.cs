/*
 * A screen-change message that opens the spatial reference search by route. Its properties carry
 * filter options in and the selection out. Query parameters from ApplyQueryAttributes are
 * URL-decoded and applied at once, and they are also kept until OnAppearing hands them to the view
 * model once. Each lifecycle override forwards its stage to the view model, which in
 * OnDisappearing can cancel and stop base handling.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using ProjNet.CoordinateSystems;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Data.Import;

namespace Galsanex.ViewModel.Configuration;

[ScreenMessage]
public class SpatialReferenceSearchMessage : ScreenChangeMessage<SpatialReferenceSearchViewModel>, IRoutableScreenRequest
{
    private NameValueCollection _query;
    
    public bool FilterGeographic { get; }

    public bool FilterProjected { get; }

    /// <summary>
    /// Defaults to true, unlike the two constructor filters, which default to false.
    /// </summary>
    public bool FilterToDataExtent { get; set; } = true;

    public string RouteName { get; } = "SpatialReferenceSearch";

    public SpatialReferenceSearchMessage(bool filterGeographic = false, bool filterProjected = false) : base(ViewContext.None)
    {
        FilterGeographic = filterGeographic;
        FilterProjected = filterProjected;
        // Marks the request as a route, which is resolved through RouteName.
        Type = ScreenRequestType.Route;
    }
    public long? SelectedSrid { get; set; }
    public string SelectedSridName { get; set; }
    public CoordinateSystem SelectedSystem { get; set; }

    public string InitialSearchText { get; set; }
    public string LastSearchText { get; set; }
    public bool LastFilterGeographic { get; set; }
    public bool LastFilterProjected { get; set; }

    public CoordinateExtent? DataExtent { get; set; }

    public bool LastFilterToDataExtent { get; set; }


    /// <summary>
    /// The URI form is reached only through Create.
    /// </summary>
    private SpatialReferenceSearchMessage(Uri uri) : base(uri)
    {
    }

    public static SpatialReferenceSearchMessage Create(Uri uri)
    {
        return new SpatialReferenceSearchMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var keyValuePair in parameters)
        {
            // Values are stored decoded; a repeated key adds a value under that key rather than
            // replacing it.
            query.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
        }

        // Kept because ViewModel may not exist yet, and the forwarding in HandleQueryParameters
        // then does nothing.
        _query = query;
        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Applied once and then cleared, so a reshow does not replay an old query.
        if (_query != null)
            ViewModel.HandleQueryParameters(_query);
        _query = null;
        // The view model runs after base.OnAppearing, while in OnAppeared it runs before the base
        // call.
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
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
            // When the view model cancels, base.OnDisappearing is skipped.
            if (cancelEventArgs.Cancel)
                return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
