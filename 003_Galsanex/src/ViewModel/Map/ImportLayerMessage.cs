using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using Galsanex.Model;

namespace Galsanex.ViewModel.Map;

/// <summary>
/// Registered as a screen message and routed by RouteName, so it can be built either from a map and
/// selector or from a URI.
/// </summary>
[ScreenMessage]
public class ImportLayerMessage : ScreenChangeMessage<ImportLayerViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Records what the user chose on the import screen; it stays None unless the view model sets
    /// it.
    /// </summary>
    public enum AddOfflineMapResult
    {
        None,
        Download,
        Import,
        Manage,
    }

    /// <summary>
    /// Holds the decoded query between ApplyQueryAttributes and OnAppearing, then is cleared so it
    /// is applied only once.
    /// </summary>
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "ImportLayer";

    /// <inheritdoc />
    public ImportLayerMessage(ISelectableLayerMapViewModel map, MapLayerSelectorMessage mapLayerSelectorMessage) : base(ViewContext.None)
    {
        // Opens as a navigation with a slide-up animation.
        Type = ScreenRequestType.Navigate;
        Animation = AnimationType.SlideUp;
        Map = map;
        MapLayerSelectorMessage = mapLayerSelectorMessage;
    }

    /// <inheritdoc />
    public ISelectableLayerMapViewModel Map { get; }

    /// <inheritdoc />
    public MapLayerSelectorMessage MapLayerSelectorMessage { get; }

    /// <summary>
    /// Read by whoever opened the screen after it closes; None means nothing was imported.
    /// </summary>
    public AddOfflineMapResult Result { get; set; } = AddOfflineMapResult.None;

    /// <summary>
    ///     Creates an <see cref="ImportLayerMessage"/> instance with the given URI.
    /// </summary>
    /// <param name="uri"><see cref="System.Uri"/> containing optional query parameters to be processed.</param>
    private ImportLayerMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    ///     Creates an <see cref="ImportLayerMessage"/> instance with the given URI.
    /// </summary>
    /// <param name="uri"><see cref="System.Uri"/> containing optional query parameters to be processed.</param>
    public static ImportLayerMessage Create(Uri uri)
    {
        return new ImportLayerMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Make a copy as the collection from the WebView will sometimes get disposed while this is trying to
        //  process it.
        NameValueCollection query = new();
        foreach (var param in parameters)
        {
            // Values are URL-decoded once here, and repeated keys are kept as multiple values for
            // the same name.
            query.Add(param.Key, WebUtility.UrlDecode(param.Value));
        }

        // Save the query for use in the OnAppearing step.
        _query = query;

        // Handle immediate query parameters.
        HandleQueryParameters(query);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Update components with query parameters.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // The base appearing step runs first so the ViewModel is available before the saved query
        // is passed to it.
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Fire event on view model.
        _query = null;
        // The view model's appearing event fires after the query is applied, so it sees the
        // parameters.
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Fire event on view model.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);

        // Update components after view model.
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // Fire event on view model.
        if (ViewModel is not null)
        {
            // The view model may be absent if the screen never fully appeared, so the event is
            // skipped then.
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        // Update components after view model.
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        // Fire cancelable event on view model.
        if (ViewModel is not null)
        {
            // The view model can veto leaving; when it does, the base step is skipped and the
            // screen stays.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // If canceled, don't continue.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        // Update components after view model.
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        _ = cancelEventArgs.Cancel;
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        // Runs on both paths: immediately from ApplyQueryAttributes, when the view model may not
        // exist yet, and again from OnAppearing.
        base.HandleQueryParameters(nameValueCollection);

        // Propagate query parameters to view model.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
