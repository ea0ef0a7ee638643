/*
 * Carries a request to open the reference layer settings screen and relays the screen's lifecycle
 * to its view model. It is built either from an OfflineLayerOption as an instance request with no
 * view context, or from a URI through Create. Incoming query attributes are URL-decoded into a
 * NameValueCollection and kept until OnAppearing, which passes them to the view model once and
 * then drops them.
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

[ScreenMessage]
public class ReferenceLayerSettingsMessage : ScreenChangeMessage<ReferenceLayerSettingsViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds the decoded query from ApplyQueryAttributes until the next OnAppearing hands it to the
    /// view model.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "ReferenceLayerSettings";

    public ReferenceLayerSettingsMessage(OfflineLayerOption layerOption)
        : base(ViewContext.None)
    {
        LayerOption = layerOption;
        Type = ScreenRequestType.Instance;
    }

    public OfflineLayer Layer => LayerOption.Layer;

    /// <summary>
    /// Only the public constructor sets this; a message built from a URI leaves it unset.
    /// </summary>
    public OfflineLayerOption LayerOption { get; }

    private ReferenceLayerSettingsMessage(Uri uri)
        : base(uri)
    { }

    public static ReferenceLayerSettingsMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();
        foreach (var kvp in parameters)
        {
            // Values are URL-decoded before storing, so "a%20b" arrives as "a b".
            collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // Kept as well because ViewModel may still be null when HandleQueryParameters runs below.
        _query = collection;

        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        // Cleared so that a later reshow does not apply the same query again.
        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(
        IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow)
    {
        // The view model hears of the appearance before the base class does, the reverse of
        // OnAppearing.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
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
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model sets Cancel, the base disappearing step is skipped.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
