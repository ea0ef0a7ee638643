using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using System.Collections.Generic;
using System.Linq;

namespace Galsanex.ViewModel.Map;

[ScreenMessage]
public class ManageReferenceLayersMessage : ScreenChangeMessage<ManageReferenceLayersViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded query between ApplyQueryAttributes and OnAppearing, then is cleared so it
    /// is applied only once.
    /// </summary>
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "ManageReferenceLayers";

    /// <inheritdoc />
    public ManageReferenceLayersMessage(ISelectableLayerMapViewModel map) : base(ViewContext.None)
    {
        // Opens as a navigation; no animation is set here, unlike the import screen.
        Type = ScreenRequestType.Navigate;
        Map = map;
    }

    /// <inheritdoc />
    public ISelectableLayerMapViewModel Map { get; }

    /// <summary>
    ///     Creates an <see cref="ManageReferenceLayersMessage"/> instance with the given URI.
    /// </summary>
    /// <param name="uri"><see cref="System.Uri"/> containing optional query parameters to be processed.</param>
    private ManageReferenceLayersMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    ///     Creates an <see cref="ManageReferenceLayersMessage"/> instance with the given URI.
    /// </summary>
    /// <param name="uri"><see cref="System.Uri"/> containing optional query parameters to be processed.</param>
    public static ManageReferenceLayersMessage Create(Uri uri)
    {
        return new ManageReferenceLayersMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Make a copy as the collection from the WebView will sometimes get disposed while this is trying to
        //  process it.
        NameValueCollection query = new();
        foreach (var param in parameters)
        {
            // Values are URL-decoded once; repeated keys are kept as multiple values.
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
        // The base appearing step runs first so ViewModel exists before the saved query is passed
        // to it.
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Fire event on view model.
        _query = null;
        // The view model's appearing event fires after the query is applied so it sees the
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
            // The view model may be absent if the screen never appeared, so the event is skipped
            // then.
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
            // The view model can veto leaving; if it does, the base step is skipped and the screen
            // stays.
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
        // Also called from ApplyQueryAttributes before the view model exists, hence the
        // null-conditional call below.
        base.HandleQueryParameters(nameValueCollection);

        // Propagate query parameters to view model.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
